/*
 * Code-behind for the preferences view, which App registers under PreferencesViewModel through
 * ViewModelAttribute.
 */
using System.Windows.Controls;
using SoftwareUpdater.ViewModel;

namespace SoftwareUpdater.View
{
    [ViewModel(typeof(PreferencesViewModel))]
    public partial class PreferencesView : UserControl
    {
        public PreferencesView()
        {
            InitializeComponent();
        }
    }
}
