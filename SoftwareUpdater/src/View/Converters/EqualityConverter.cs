/*
 * Maps one or several bound values to TrueValue or FalseValue, depending on whether they equal a
 * comparison value. That value is CompareTo when it has a local value, and otherwise the
 * ConverterParameter. CompareTo is a dependency property, so it can be a binding target.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace SoftwareUpdater.View.Converters
{
    internal sealed class EqualityConverter : Freezable, IValueConverter, IMultiValueConverter
    {
        public object FalseValue { get; set; } = false;
        public object TrueValue { get; set; } = true;

        public static readonly DependencyProperty CompareToProperty = DependencyProperty.Register(nameof(CompareTo), typeof(object), typeof(EqualityConverter));

        public object CompareTo
        {
            get { return GetValue(CompareToProperty); }
            set { SetValue(CompareToProperty, value); }
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            // ReadLocalValue is checked instead of the current value, so a CompareTo explicitly
            // set to null still replaces the parameter.
            if (ReadLocalValue(CompareToProperty) != DependencyProperty.UnsetValue)
            {
                parameter = CompareTo;
            }

            // object.Equals compares types too: a value of 3 (int) with a parameter of "3"
            // (string) gives FalseValue.
            if (!Equals(value, parameter))
            {
                return FalseValue;
            }
            return TrueValue;
        }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            if (ReadLocalValue(CompareToProperty) != DependencyProperty.UnsetValue)
            {
                parameter = CompareTo;
            }

            // A null array gives FalseValue. An empty array gives TrueValue, because All is true
            // for no elements.
            if (values is null || !values.All(i => Equals(i, parameter)))
            {
                return FalseValue;
            }
            return TrueValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Freezable calls this to create new instances of the class.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new EqualityConverter();
        }
    }
}
