using AudioVideoEditor.Services;
using AudioVideoEditor.Views;
using Microsoft.Graphics.Canvas;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace AudioVideoEditor
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : Application
    {
        private Window? _window;

        public App()
        {
            this.RequestedTheme = ApplicationTheme.Dark;
            this.InitializeComponent();
            // Runs before OnLaunched, so the media libraries are set up before any window
            // exists.
            ConfigureFFmpeg();
        }

        private void ConfigureFFmpeg()
        {
            try
            {
                string baseDir = AppContext.BaseDirectory;

                // Searched in this order, and the first folder holding any av*.dll wins.
                var possiblePaths = new[]
                {
                    Path.Combine(baseDir, "FFmpeg"),
                    Path.Combine(baseDir, "FFmpeg", "bin"),
                    baseDir
                };

                string ffmpegRoot = null;
                foreach (var path in possiblePaths)
                {
                    if (Directory.Exists(path) && Directory.GetFiles(path, "av*.dll").Length > 0)
                    {
                        ffmpegRoot = path;
                        break;
                    }
                }

                // If no folder matches, Initialize is never called and startup carries on without
                // it.
                if (ffmpegRoot != null)
                {
                    AudioVideoEditor.Services.FFmpegHelper.Initialize(ffmpegRoot);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Invoked when the application is launched.
        /// </summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override async void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            try
            {
                // The splash and licence windows close before the next window exists; the event
                // loop is kept alive across those hand-overs until the main window is up.
                DispatcherShutdownMode = DispatcherShutdownMode.OnExplicitShutdown;

                // Ensure application defaults are initialized
                AudioVideoEditor.Services.AppSettingsStore.EnsureDefaults();

                // Register file association for .vedproj
                AudioVideoEditor.Services.FileAssociationHelper.Register();

                // Show splash screen first and wait for it to finish
                var splashTcs = new TaskCompletionSource<bool>();
                var splashWindow = new AudioVideoEditor.Views.SplashWindow();
                // TrySetResult is used so that a second Closed event cannot throw.
                splashWindow.Closed += (s, e) => splashTcs.TrySetResult(true);
                splashWindow.Activate();
                // The splash window's own timer is expected to close it; startup waits here until
                // it does.
                splashWindow.StartTimer();

                // Licence and main-window work only begin after the splash has closed.
                await splashTcs.Task;

                // ----------------- LICENSE CHECK BEFORE MAINWINDOW -----------------
                if (!AudioVideoEditor.Services.LicenseHelpers.IsActivated())
                {
                    var licenseTcs = new TaskCompletionSource<bool>();
                    var licWin = new AudioVideoEditor.Views.LicenseWindow();
                    // The window's Activated flag is read at close time, so it holds whatever the
                    // licence window set before closing.
                    licWin.Closed += (s, e) => licenseTcs.TrySetResult(licWin.Activated);
                    licWin.Activate();
                    bool activated = await licenseTcs.Task;
                    if (!activated)
                    {
                        // Ends the app when the licence window closes without activation; no main
                        // window is created.
                        Microsoft.UI.Xaml.Application.Current.Exit();
                        return;
                    }
                }
                else
                {
                    // Load license from file
                    string licensePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ExampleVendor", "AV OTF", "license.avotf");
                    // When IsActivated is true, the licence file is expected under
                    // CommonApplicationData. A missing file throws here and is rethrown below.
                    string payload = System.IO.File.ReadAllText(licensePath);
                    // This fills FeatureManager before MainWindow is created. On the other path,
                    // the licence window is expected to have done the same.
                    AudioVideoEditor.Services.LicenseHelpers.InitializeFeaturesFromPayload(payload, out _);
                }

                // Then show main window
                _window = new MainWindow();
                _window.Activate();
                DispatcherShutdownMode = DispatcherShutdownMode.OnLastWindowClose;

                // HOOK: Update UI controls based on licensed features
                if (_window is MainWindow mainWin && AudioVideoEditor.Services.FeatureManager.IsInitialized)
                {
                    // Runs only when FeatureManager was initialized; otherwise the main window
                    // keeps its default control state.
                    mainWin.UpdateUIForLicensedFeatures();
                    mainWin.PrintFeatureVerificationReport();

                    // Check for updates automatically on startup
                    await mainWin.TriggerStartupUpdateCheckAsync();
                }
                // AFTER MainWindow activation:
                if (_window is MainWindow mw)
                {
                    // Skip(1) drops the executable path. Only the first existing argument ending
                    // in .vedproj (any case) is opened.
                    var fileArg = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(a => a.EndsWith(".vedproj", StringComparison.OrdinalIgnoreCase) && File.Exists(a));
                    if (fileArg != null)
                        await mw.LoadProjectFromPath(fileArg);
                }
            }
            catch (Exception)
            {
                // Rethrowing from an async void handler sends the exception to the dispatcher,
                // where it ends the app unless it is handled there.
                throw;
            }
        }
    }
}
