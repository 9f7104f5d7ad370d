/*
 * Holds the editor window's playback, preview, frame-stepping and window-sizing state, and runs
 * update checks. Startup and the menu command both go through one check routine that works with
 * the shared UpdateCoordinator instance. The routine marks the coordinator as checking, asks
 * UpdateService for a result, and then resets, marks available or marks failed. The update dialog
 * is shown only when a newer version exists, and the window's update controls are refreshed once
 * the coordinator is no longer busy.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Graphics.Imaging;
using Windows.System;
using Windows.Storage.Streams;
using Microsoft.UI.Windowing;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.Popups;
using Windows.Media.Core;
using Windows.Media.Playback;
using AudioVideoEditor.Models;
using AudioVideoEditor.Services;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Graphics;
using System.Runtime.InteropServices;

namespace AudioVideoEditor
{
    public sealed partial class MainWindow : Window
    {
        private VideoInfo? _currentVideo;
        private string? _currentProjectFilePath;
        private bool _hasUnsavedChanges = false;
        private VLCVideoPlayer? _vlcPlayer;
        private Windows.Media.Playback.MediaPlayer? _mediaPlayer;
        private DispatcherTimer? _positionUpdateTimer;
        private bool _isSeekingTimeline = false;
        private WriteableBitmap? _videoFrame;
        private bool _isDialogOpen = false;
        /// <summary>
        /// Counts frame errors that happen in a row, to be compared with MAX_CONSECUTIVE_ERRORS.
        /// </summary>
        private int _consecutiveFrameErrors = 0;
        private const int MAX_CONSECUTIVE_ERRORS = 10;
        private bool _isMuted = false;
        private float[]? _waveformData = null;

        // Scrubbing throttle timer
        private DispatcherTimer? _scrubbingThrottleTimer;
        /// <summary>
        /// Records whether playback was running when scrubbing began, so that state can be restored
        /// afterwards.
        /// </summary>
        private bool _wasPlayingBeforeScrubbing = false;
        private bool _isPreviewPlaying = false;

        /// <summary>
        /// Guard flag for changes to the trim controls that the code makes itself.
        /// </summary>
        private bool _isUpdatingTrimUI = false;

        // Fast-exit flag: set when the window is closing.
        private volatile bool _isClosing = false;

        // Preview mode state
        private bool _isPreviewMode = false;
        private bool _previewWasMuted = false;
        private bool _previewAudioSilenced = false;
        private bool _previewBlackBoxActive = false;
        private bool _previewSeeking = false; // Flag to prevent recursive seeking
        private AudioVideoEditor.Services.FFmpegExporter.PreviewSession? _currentPreviewSession;

        // Constants for frame-by-frame stepping
        private const int FRAME_STEP_INTERVAL_MS = 100; // Interval for continuous stepping (100ms)
        /// <summary>
        /// With the 100 ms step interval, holding a step button for 300 ms starts continuous
        /// stepping, which then moves about ten steps per second.
        /// </summary>
        private const int LONG_PRESS_DELAY_MS = 300; // Delay before long press starts

        // Timer for continuous frame stepping when button is held
        private DispatcherTimer? _continuousFrameStepTimer;
        private DispatcherTimer? _longPressDetectionTimer;
        /// <summary>
        /// Sign of the current frame-step direction; zero means no step is active.
        /// </summary>
        private int _frameStepDirection = 0;
        private bool _isPointerPressed = false;
        private bool _wasLongPress = false;
        
        // Timeline Debounce
        private DispatcherTimer? _timelineResizeDebounceTimer;

        // Window subclassing to enforce minimum size
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "CallWindowProc")]
        private static extern IntPtr CallWindowProc(IntPtr lpPrevWndFunc, IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Minimum client size used to answer the WM_GETMINMAXINFO window message.
        /// </summary>
        private const int MIN_WINDOW_WIDTH = 1280;
        private const int MIN_WINDOW_HEIGHT = 720;
        private const uint WM_GETMINMAXINFO = 0x0024;
        /// <summary>
        /// Index passed to SetWindowLongPtr to replace the window procedure.
        /// </summary>
        private const int GWLP_WNDPROC = -4;
        private WinProc? _newWndProc;

        internal Task TriggerStartupUpdateCheckAsync()
        {
            // An automatic check shows no dialog when the check fails or the app is up to date,
            // and it honours a version the user chose to skip.
            return CheckUpdatesAsync(userInitiated: false);
        }

        private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            await CheckUpdatesAsync(userInitiated: true);
        }

        private async Task CheckUpdatesAsync(bool userInitiated)
        {
            if (_isClosing)
            {
                return;
            }

            // A result that is already pending, such as an update in progress, is shown again
            // rather than starting a new check.
            var coordinator = UpdateCoordinator.Instance;
            if (coordinator.IsBusy && coordinator.CurrentResult != null)
            {
                await ShowUpdateDialogAsync(coordinator.CurrentResult);
                return;
            }

            // A check already in flight makes later calls return at once, so two checks never
            // overlap.
            if (coordinator.State == UpdateWorkflowState.Checking)
            {
                return;
            }

            try
            {
                // The coordinator enters the checking state before the UI refresh, so the controls
                // show the check as running.
                coordinator.SetChecking();
                RefreshUpdateUiState();

                var result = await UpdateService.CheckForUpdatesAsync();
                // A null result counts as "could not check", not as an error, and the coordinator
                // is reset.
                if (result == null)
                {
                    coordinator.Reset();
                    if (userInitiated)
                    {
                        await ShowMessageDialog("Update Check", "Unable to check for updates right now. Please try again later.");
                    }
                    return;
                }

                if (!result.IsUpdateAvailable)
                {
                    coordinator.Reset();
                    if (userInitiated)
                    {
                        await ShowMessageDialog("You're up to date", $"Version {result.CurrentVersion} is the latest available.");
                    }
                    return;
                }

                // The skip preference applies only to automatic checks. A manual check shows the
                // dialog even for a version the user skipped.
                if (!userInitiated && UpdatePreference.ShouldSkipUpdate(result.LatestVersion))
                {
                    coordinator.Reset();
                    return;
                }

                coordinator.SetUpdateAvailable(result);
                await ShowUpdateDialogAsync(result);
            }
            catch (Exception ex)
            {
                // A failure is recorded on the coordinator, but the message box appears only for a
                // manual check.
                coordinator.SetFailed(ex.Message);
                if (userInitiated)
                {
                    await ShowMessageDialog("Update Check Failed", ex.Message);
                }
            }
            finally
            {
                // The UI is refreshed after the check only in the failed, available or idle state,
                // and only while no update work is busy.
                if (!coordinator.IsBusy &&
                    (coordinator.State == UpdateWorkflowState.Failed ||
                     coordinator.State == UpdateWorkflowState.UpdateAvailable ||
                     coordinator.State == UpdateWorkflowState.Idle))
                {
                    if (!coordinator.IsBusy)
                    {
                        RefreshUpdateUiState();
                    }
                }
            }
        }
    }
}
