using System;
using System.Windows;
using System.Windows.Interop;
using DeviceManagement.Detection;
using SoftwareUpdater.ViewModel;

namespace SoftwareUpdater.View
{
    /// <summary>
    /// The main window. It reports the system's device-change notices to the device watcher, and
    /// takes its view-model lazily: the view-model's device service needs this window first.
    /// </summary>
    public partial class MainWindow : Window, IWindowEventProvider
    {
        private const int WM_DEVICECHANGE = 0x0219;

        public MainWindow(Lazy<MainWindowViewModel> viewModel)
        {
            InitializeComponent();
            Loaded += async (_, _) =>
            {
                DataContext = viewModel.Value;
                await viewModel.Value.StartAsync();
            };
        }

        public event Action DeviceChanged;

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                DeviceChanged?.Invoke();
            }

            return IntPtr.Zero;
        }
    }
}
