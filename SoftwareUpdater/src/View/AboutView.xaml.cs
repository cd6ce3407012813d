/*
 * Code-behind for the About view, registered by App under AboutViewModel via ViewModelAttribute.
 */
using System.Windows.Controls;
using SoftwareUpdater.ViewModel;

namespace SoftwareUpdater.View
{
    [ViewModel(typeof(AboutViewModel))]
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
