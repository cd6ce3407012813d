/*
 * Attribute that records a view model type, exposed as ViewModelType.
 */
using System;
using SoftwareUpdater.ViewModel;

namespace SoftwareUpdater.View
{
    public class ViewModelAttribute : Attribute
    {
        public Type ViewModelType { get; }

        public ViewModelAttribute(Type type)
        {
            ViewModelType = type;   
        }
    }
}
