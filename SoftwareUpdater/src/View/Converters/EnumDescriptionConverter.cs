/*
 * Turns an enum value into display text for one-way WPF bindings, using the member's
 * DescriptionAttribute text or else the member name.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Data;

namespace SoftwareUpdater.View.Converters
{
    internal class EnumDescriptionConverter : IValueConverter
    {
        private static readonly ConcurrentDictionary<Enum, string> Descriptions = new();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Results are cached per value in a static dictionary shared by every instance. A
            // value with no matching field, such as an undefined number, falls back to ToString. A
            // null or non-enum value throws.
            return Descriptions.GetOrAdd((Enum)value, i => i.GetType().GetField(i.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? i.ToString());
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
