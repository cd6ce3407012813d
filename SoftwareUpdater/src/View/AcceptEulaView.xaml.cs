/*
 * Code-behind for the EULA view, registered by App under AcceptEulaViewModel through
 * ViewModelAttribute.
 */
using System.Windows.Controls;
using SoftwareUpdater.ViewModel;

namespace SoftwareUpdater.View
{
    [ViewModel(typeof(AcceptEulaViewModel))]
    public partial class AcceptEulaView : UserControl
    {
        public AcceptEulaView()
        {
            InitializeComponent();
        }
    }
}
