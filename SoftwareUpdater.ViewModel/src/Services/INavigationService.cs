namespace SoftwareUpdater.ViewModel.Services
{
    public interface INavigationService
    {
        /// <summary>
        /// Shows the view-model's view as a modal dialog and returns the dialog's result.
        /// </summary>
        bool? ShowModal<TViewModel>() where TViewModel : DialogViewModelBase;
    }
}
