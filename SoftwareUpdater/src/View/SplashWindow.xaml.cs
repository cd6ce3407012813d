/*
 * Splash window with a write-only status text and a progress callback that moves its progress bar.
 */
using System;
using SoftwareUpdater.ViewModel;
using System.Windows;

namespace SoftwareUpdater.View
{
    /// <summary>
    /// SplashWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            // Invoke runs the update on the UI thread and waits for it, so Progress can be called
            // from background threads.
            Progress = i => Application.Current.Dispatcher.Invoke(() => ProgressBar.Value = i);
            InitializeComponent();
        }

        public string StatusMessage { set { TextBlock.Text = value; } }
        public Action<int> Progress { get; }
    }
}
