/*
 * Starts the WPF application: it hooks every unhandled-exception source, shows a splash window,
 * makes sure a persistent installation GUID exists and starts telemetry. In release builds it then
 * checks the update feed with Squirrel; if a new release is installed it restarts and skips the
 * rest. Otherwise it builds an Autofac container of networking, services, operations, views keyed
 * by view-model type and view models. It then shows the main window and the EULA modal, and shuts
 * down if the EULA is still not accepted. Every unhandled exception ends in one handler that
 * reports, logs, warns the user and exits.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using Autofac;
using DeviceManagement;
using DeviceManagement.Detection;
using Networking;
using Networking.DownloadManager;
using NuGet.Versioning;
using Operations;
using Services;
using Squirrel;
using SoftwareUpdater.View;
using SoftwareUpdater.ViewModel;
using SoftwareUpdater.ViewModel.Services;
using Logging;

namespace SoftwareUpdater
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Instrumentation key passed to TelemetryClient at startup.
        /// </summary>
        private const string AppInsightsKey = "YOUR-APPINSIGHTS-INSTRUMENTATION-KEY";
        /// <summary>
        /// Update feed used when Loc.UpdateUrl is blank or cannot be parsed as a Uri.
        /// </summary>
        private static readonly Uri DefaultAppUpdateUrl = new Uri("https://download.dorleren.example/omt/softwareupdatetool/pc");

        /// <summary>
        /// The handlers are attached in the constructor so they are in place before OnStartup runs.
        /// </summary>
        public App()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            var version = SemanticVersion.Parse(AppVersion.Value);
            var splashScreen = new SplashWindow
            {
                StatusMessage = "Version " + AppVersion.Value,
            };
            splashScreen.Show();

            var settings = Core.Settings.AppSettings.Get();
            // The GUID is generated once and saved, so later launches reuse it, while sessionId
            // below is new on every launch.
            if (settings.InstallationGuid == Guid.Empty)
            {
                settings.InstallationGuid = Guid.NewGuid();
                settings.Save();
            }

            var sessionId = Guid.NewGuid();
            Log.Information($"Installation: {settings.InstallationGuid} Session: {sessionId}");

            var analytics = new TelemetryClient(settings.InstallationGuid, sessionId, AppVersion.Value, AppInsightsKey);
            // Analytics must be initialized before TrackEvent here and before TrackException in
            // ProcessUnhandledException.
            AnalyticsApi.Analytics.Initialize(analytics);

            AnalyticsApi.Analytics.TrackEvent(
                "AppLaunched",
                new
                {
                    CurrentCulture = System.Globalization.CultureInfo.CurrentCulture.Name,
                    CurrentCultureName = System.Globalization.CultureInfo.CurrentCulture.EnglishName,
                });

            // The task starts already completed with false, so when the RunUpdates call is
            // compiled out the await yields false and startup goes on.
            var updatesTask = Task.FromResult(false);
            RunUpdates(splashScreen, ref updatesTask);
            // True only when a new release was installed and a restart was requested.
            if (await updatesTask)
            {
                // Update available, downloaded, and exiting to be applied
                return;
            }

            var builder = new ContainerBuilder();

            var networkingModule = await NetworkingModule.GetInstance(
                settings.InstallationGuid,
                Guid.NewGuid(),
                "SoftwareUpdater",
                new Version($"{version.Major}.{version.Minor}.{version.Patch}.0"),
                "SoftwareUpdater");
            builder.RegisterModule(networkingModule);

            builder.RegisterType<SubscriptionService>()
                .As<ISubscriptionService>()
                .SingleInstance();

            builder.RegisterType<DeviceService>()
                .As<IDeviceService>()
                .SingleInstance();

            builder.RegisterType<NavigationService>()
                .As<INavigationService>()
                .WithParameter(new TypedParameter(typeof(Application), this))
                .SingleInstance();

            // Without SingleInstance, Autofac's default lifetime gives each resolve a new
            // DownloadManager.
            builder.RegisterType<DownloadManager>()
                .As<IDownloadManager>();

            var ephemerisAssembly = typeof(Operations.Ephemeris.EphemerisUpdateOperation).Assembly;
            builder.RegisterAssemblyTypes(ephemerisAssembly)
                .AssignableTo<OperationBase>();

            var swUpdateAssembly = typeof(Core.Operations.SoftwareUpdateOperation).Assembly;
            builder.RegisterAssemblyTypes(swUpdateAssembly)
                .AssignableTo<OperationBase>();

            var viewAssembly = typeof(MainWindow).Assembly;

            // Each view tagged with ViewModelAttribute is registered as a UserControl keyed by its
            // view-model type, e.g. AboutView under typeof(AboutViewModel).
            builder.RegisterAssemblyTypes(viewAssembly)
                .Where(i => i.GetCustomAttribute<ViewModelAttribute>() != null)
                .As(i => new KeyedService(i.GetCustomAttribute<ViewModelAttribute>().ViewModelType, typeof(System.Windows.Controls.UserControl)));

            var viewModelAssembly = typeof(MainWindowViewModel).Assembly;
            builder.RegisterAssemblyTypes(viewModelAssembly)
                .AssignableTo<ViewModelBase>();

            // If the scan above also registered this type, this later registration becomes the
            // default, so its single-instance lifetime applies.
            builder.RegisterType<MainWindowViewModel>().SingleInstance();
            // The same MainWindow instance serves both as itself and as IWindowEventProvider.
            builder.RegisterType<MainWindow>().AsSelf().As<IWindowEventProvider>().SingleInstance();

            var appMetaData = new ApplicationMetadata(AppVersion.Value);
            builder.RegisterInstance(appMetaData).As<IApplicationMetadata>();

            // All registrations must come before Build.
            var container = builder.Build();

            MainWindow = container.Resolve<MainWindow>();
            MainWindow.Show();
            splashScreen.Close();

            if (!settings.HasAcceptedEULA)
            {
                container.Resolve<INavigationService>().ShowModal<AcceptEulaViewModel>();
            }

            // Settings are fetched again so an acceptance recorded while the EULA modal was open
            // is seen; otherwise the app exits.
            settings = Core.Settings.AppSettings.Get();
            if (!settings.HasAcceptedEULA)
            {
                Shutdown();
            }
        }

        /// <summary>
        /// Calls to this method are kept only when the RELEASE symbol is defined, and such methods
        /// must return void, hence the ref parameter.
        /// </summary>
        [Conditional("RELEASE")]
        private static void RunUpdates(SplashWindow sw, ref Task<bool> updatesTask)
        {
            updatesTask = RunUpdatesAsync(sw);
        }

        /// <summary>
        /// Returns true only when a release was installed and a restart started; any failure is
        /// logged and false lets the current version run.
        /// </summary>
        private static async Task<bool> RunUpdatesAsync(SplashWindow splashScreen)
        {
            var updateUrl = DefaultAppUpdateUrl;
            try
            {
                // A malformed override throws inside this try and the default feed is kept.
                if (!string.IsNullOrWhiteSpace(Loc.UpdateUrl))
                {
                    updateUrl = new Uri(Loc.UpdateUrl);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Defaulting to "+DefaultAppUpdateUrl.AbsoluteUri);
            }
            
            try
            {
                ReleaseEntry? release = null;

                using (var mgr = new UpdateManager(updateUrl.AbsoluteUri))
                {
                    Log.Information("Checking for updates at "+updateUrl.AbsoluteUri);
                    var updateInfo = await mgr.CheckForUpdate();
                    
                    // Differing SHA1 values between the local and the latest feed release mean
                    // there is a package to install.
                    if (updateInfo.LatestLocalReleaseEntry.SHA1 != updateInfo.FutureReleaseEntry.SHA1)
                    {
                        Log.Information($"Updating to {updateInfo.FutureReleaseEntry.Version}");
                        splashScreen.StatusMessage = $"Updating to {updateInfo.FutureReleaseEntry.Version}";
                        // Download progress is reported through the splash window.
                        release = await mgr.UpdateApp(splashScreen.Progress);

                        // Forces the bar to 100 once the update finishes.
                        splashScreen.Progress(100);
                    }
                    else
                    {
                        Log.Information("Up to date.");
                    }
                }

                if (release is not null)
                {
                    // A short pause lets the completed progress show before the splash closes.
                    await Task.Delay(500);
                    splashScreen.Close();
                    UpdateManager.RestartApp();
                    return true;
                }
            }
            catch (Exception e)
            {
                // Network or feed failures end here, and startup continues without updating.
                Log.Error(e, "Failed update check at: "+updateUrl.AbsoluteUri);
            }

            return false;
        }

        private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ProcessUnhandledException((Exception)e.ExceptionObject, "AppDomain.CurrentDomain.UnhandledException");
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            ProcessUnhandledException(e.Exception, "DispatcherUnhandledException");
        }

        private void TaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            ProcessUnhandledException(e.Exception, "TaskScheduler.UnobservedTaskException");
        }

        /// <summary>
        /// Reporting is wrapped in a try with an empty catch so that a failure in telemetry,
        /// logging or the message box cannot stop Shutdown(-1).
        /// </summary>
        private void ProcessUnhandledException(Exception exception, string source)
        {
            try
            {
                AnalyticsApi.Analytics.TrackException(exception);
                Log.Fatal(exception, source);
                MessageBox.Show("The Dorleren Software Update Tool has encountered an unexpected error and must close.");
            }
            catch
            {

            }

            Shutdown(-1);
        }
    }
}
