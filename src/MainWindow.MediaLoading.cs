/*
 * Loads media into the editor, sets up the main window, and keeps controls in step with licensing
 * and update state. The constructor sizes the window and wires its timers and pointer handlers.
 * OpenMedia_Click leads to CreateNewProjectForMedia, which resets the project, then to
 * LoadVideoFile, which probes the file and calls LoadVideoFileAsync; that call ends in
 * OnVideoLoaded, which sets up the timeline slider, its tick labels and the waveform.
 * _currentVideo is shared by all of these and by the codec probes in PreviewInfo_Click, which run
 * on the thread pool and write their results back through DispatcherQueue. _previewScale is
 * recomputed from the preview image size and video size, and sticker drawing uses it.
 */
using AudioVideoEditor.Models;
using AudioVideoEditor.Services;
using AudioVideoEditor.Views;
using Microsoft.Graphics.Canvas;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace AudioVideoEditor
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>Refreshes the Check for Updates button and progress ring based on UpdateCoordinator state.</summary>
        internal void RefreshUpdateUiState()
        {
            // Once the window is closing, no control is touched.
            if (_isClosing) return;
            try
            {
                var busy = UpdateCoordinator.Instance.IsBusy;
                if (CheckUpdatesButton != null)
                {
                    // Busy alone does not disable the button: during Downloading or Installing it
                    // stays enabled. It is disabled only when busy is true and the state is
                    // neither of those two.
                    CheckUpdatesButton.IsEnabled = !busy ||
                        UpdateCoordinator.Instance.State == UpdateWorkflowState.Downloading ||
                        UpdateCoordinator.Instance.State == UpdateWorkflowState.Installing;
                    CheckUpdatesButton.Label = busy ? "Updating…" : "Check for Updates";
                    CheckUpdatesButton.Icon = new SymbolIcon(busy ? Symbol.Sync : Symbol.Refresh);
                }
                if (UpdateProgressRing != null) UpdateProgressRing.IsActive = busy;
                if (UpdateProgressContainer != null) UpdateProgressContainer.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // Failures are only written to debug output, and the controls keep whatever state
                // they had.
                System.Diagnostics.Debug.WriteLine($"[UPDATE_ERROR] RefreshUpdateUiState failed: {ex.Message}");
            }
        }

        /// <summary>Subscribes to UpdateCoordinator so the update button stays disabled during any update work (check, download, or install).</summary>
        private void InitUpdateCoordinatorListener()
        {
            // The refresh is queued on this window's DispatcherQueue, so controls are updated on
            // the UI thread whichever thread raises StateChanged.
            UpdateCoordinator.Instance.StateChanged += (_, _) =>
            {
                // This checks for closing before queuing; RefreshUpdateUiState checks again when
                // the queued call runs.
                if (_isClosing) return;
                DispatcherQueue.TryEnqueue(RefreshUpdateUiState);
            };
        }

        /// <summary>
        /// Each license check asks FeatureManager by feature name on every call, so a change takes
        /// effect the next time UpdateUIForLicensedFeatures runs.
        /// </summary>
        private bool IsTrimLicensed()
        {
            return FeatureManager.IsFeatureEnabled("trim");
        }

        private bool IsSegmentsLicensed()
        {
            return FeatureManager.IsFeatureEnabled("segments");
        }

        private bool IsScreenshotLicensed()
        {
            return FeatureManager.IsFeatureEnabled("screenshot");
        }
        
        private bool IsRedactionLicensed()
        {
            return FeatureManager.IsFeatureEnabled("redaction_mode");
        }

        private bool IsExhibitStickerLicensed()
        {
            return FeatureManager.IsFeatureEnabled("exhibit_sticker");
        }

        private bool IsPlaybackModeLicensed()
        {
            // Any value above zero counts as licensed; zero or less, including the 0 passed as the
            // fallback, leaves it off.
            return FeatureManager.GetNumericFeature("playback_speed", 0) > 0;
        }

        internal void UpdateUIForLicensedFeatures()
        {
            // Each control is null-checked before use. Any exception ends the method silently,
            // which can leave later controls in their previous state.
            try
            {
                bool trimLicensed = IsTrimLicensed();
                if (TrimStartTimeTextBox != null)
                    TrimStartTimeTextBox.IsEnabled = trimLicensed;
                if (TrimStopTimeTextBox != null)
                    TrimStopTimeTextBox.IsEnabled = trimLicensed;
                if (PreviewSelection != null)
                    PreviewSelection.IsEnabled = trimLicensed;

                bool segmentsLicensed = IsSegmentsLicensed();
                if (TrimStartFrameTextBox != null)
                    TrimStartFrameTextBox.IsEnabled = segmentsLicensed;
                if (TrimStopFrameTextBox != null)
                    TrimStopFrameTextBox.IsEnabled = segmentsLicensed;
                if (AddSelection != null)
                    AddSelection.IsEnabled = segmentsLicensed;
                // Set Start and Set Stop serve both trimming and segment editing, so either
                // license enables them.
                if (SetStartButton != null)
                    SetStartButton.IsEnabled = trimLicensed || segmentsLicensed;
                if (SetStopButton != null)
                    SetStopButton.IsEnabled = trimLicensed || segmentsLicensed;

                if (BatchSegmentsExpander != null)
                    BatchSegmentsExpander.IsEnabled = segmentsLicensed;
                if (BatchSegmentsListView != null)
                    BatchSegmentsListView.IsEnabled = segmentsLicensed;

                bool screenshotLicensed = IsScreenshotLicensed();
                if (FrameFromTextBox != null)
                    FrameFromTextBox.IsEnabled = screenshotLicensed;
                if (FrameToTextBox != null)
                    FrameToTextBox.IsEnabled = screenshotLicensed;
                if (SaveJPEGsButton != null)
                    SaveJPEGsButton.IsEnabled = screenshotLicensed;

                // Segment ids are positive and -1 means nothing is being edited. The panel is
                // therefore refreshed for the selected segment only while one is being edited, and
                // otherwise for no segment.
                UpdateExportPanelContext(_currentlyEditingSegmentId > 0 ? GetSelectedSegment() : null);
            }
            catch (Exception)
            {
            }
        }


        internal void PrintFeatureVerificationReport()
        {
            // The whole report is produced by FeatureVerificationHelper.VerifyFeatures.
            FeatureVerificationHelper.VerifyFeatures();
        }

        private async void PreviewInfo_Click(object sender, RoutedEventArgs e)
        {
            // With no video loaded, this shows an error and opens no window.
            if (_currentVideo == null)
            {
                await ShowMessageDialog("Error", "No video is currently loaded.");
                return;
            }

            // The open window is shown the probed codecs as they arrive.
            PreviewInformationWindow? preview = null;
            try
            {
                // A second click cancels and disposes the earlier source. Its token only stops a
                // queued task from starting, because the probe does not check the token once it is
                // running.
                if (_audioCapabilityCts != null)
                {
                    _audioCapabilityCts.Cancel();
                    _audioCapabilityCts.Dispose();
                }
                _audioCapabilityCts = new CancellationTokenSource();
                var token = _audioCapabilityCts.Token;
                // The codec is reset before detection starts, so the dialog shows a placeholder
                // until the background result arrives; a failed probe puts the old value back.
                var audioCodecBefore = _currentVideo.AudioCodec;
                _currentVideo.AudioCodec = "Unknown";
                ShowAudioCodecLoadingAnimation(true);
                // The audio probe runs FFmpegHelper.AnalyzeVideo on a thread-pool thread, and
                // every UI change goes back through DispatcherQueue.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // An empty codec string becomes null, then "Unknown", and after ToUpper it
                        // shows as "UNKNOWN"; a probed "aac" shows as "AAC".
                        string? detectedAudioCodec = NullIfEmpty(FFmpegHelper.AnalyzeVideo(_currentVideo.FilePath).AudioCodec);
                        DispatcherQueue?.TryEnqueue(() =>
                        {
                            try
                            {
                                ShowAudioCodecLoadingAnimation(false);
                                _currentVideo.AudioCodec = (detectedAudioCodec ?? "Unknown").ToUpper();
                                AudioCodec.Text = _currentVideo.AudioCodec;
                                // The lambda captures the variable preview, not its value. A
                                // callback that runs after the window is assigned below refreshes
                                // it, and an earlier one skips the refresh.
                                preview?.Refresh();
                            }
                            catch (Exception)
                            {
                            }
                        });
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception)
                    {
                        // If the probe throws, the codec saved before the reset is put back and
                        // the placeholder text is cleared.
                        DispatcherQueue?.TryEnqueue(() =>
                        {
                            _currentVideo.AudioCodec = audioCodecBefore;
                            ShowAudioCodecLoadingAnimation(false);
                            preview?.Refresh();
                        });
                    }
                }, token);
                // Both branches set the extension guess first. Only media of at least one second
                // is then probed in the background for its real video codec.
                if (_currentVideo.Duration.TotalSeconds < 1.0)
                {
                    string videoCodec = InferCodecFromFileExtension(_currentVideo.FilePath);
                    // For example, "clip.webm" gives "VP9", and an unlisted extension gives null
                    // and so "UNKNOWN".
                    _currentVideo.VideoCodec = videoCodec?.ToUpper() ?? "UNKNOWN";
                }
                else
                {
                    string videoCodec = InferCodecFromFileExtension(_currentVideo.FilePath);
                    _currentVideo.VideoCodec = videoCodec?.ToUpper() ?? "UNKNOWN";
                    // The video probe follows the same pattern as the audio probe, but if it fails
                    // the extension guess is simply kept.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            string? detectedVideoCodec = NullIfEmpty(FFmpegHelper.AnalyzeVideo(_currentVideo.FilePath).VideoCodec);
                            DispatcherQueue?.TryEnqueue(() =>
                            {
                                try
                                {
                                    _currentVideo.VideoCodec = (detectedVideoCodec ?? "Unknown").ToUpper();
                                    VideoCodec.Text = _currentVideo.VideoCodec;
                                    preview?.Refresh();
                                }
                                catch (Exception)
                                {
                                }
                            });
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        catch (Exception)
                        {
                        }
                    }, token);
                }
            }
            catch (Exception)
            {
            }
            // The dialog opens right away with whatever values are present. The background tasks
            // update _currentVideo, the codec text blocks and the open dialog as they finish.
            preview = new PreviewInformationWindow(_currentVideo);
            // The dialog is hosted in the XamlRoot of the preview image.
            await preview.ShowAsync(VideoPreviewImage.XamlRoot);
        }

        private void ShowAudioCodecLoadingAnimation(bool show)
        {
            // While detecting, the text block shows a placeholder. Afterwards it shows the model's
            // codec, or an empty string when no video is loaded.
            if (AudioCodec != null)
                AudioCodec.Text = show ? "Detecting…" : _currentVideo?.AudioCodec ?? string.Empty;
        }

        /// <summary>
        /// With this, "" and null are both treated as "not detected" by the ?? fallbacks above.
        /// </summary>
        private static string? NullIfEmpty(string? text) => string.IsNullOrEmpty(text) ? null : text;

        /// <summary>
        /// The usual video codec of a container, as a first guess until the file is probed; null
        /// when the extension says nothing.
        /// </summary>
        private static string? InferCodecFromFileExtension(string path)
        {
            // Path.GetExtension keeps the leading dot and returns an empty string when the path
            // has none. Lower-casing makes ".MP4" match ".mp4".
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".mp4": case ".m4v": case ".mov": case ".mkv": case ".3gp": return "h264";
                case ".webm": return "vp9";
                case ".avi": return "mpeg4";
                case ".wmv": return "wmv2";
                case ".mpg": case ".mpeg": case ".ts": return "mpeg2video";
                case ".flv": return "flv1";
                default: return null;
            }
        }

        /// <summary>
        /// _previewScale is the uniform fit scale from video pixels to preview pixels. For example,
        /// a 1920x1080 video in a 960x720 image gives ratioX 0.5 and ratioY 0.667, so the scale is
        /// 0.5.
        /// </summary>
        private void VideoPreviewImage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                // Zero video dimensions keep the previous scale and avoid dividing by zero.
                if (VideoPreviewImage != null && _currentVideo != null && _currentVideo.Width > 0 && _currentVideo.Height > 0)
                {
                    double ratioX = VideoPreviewImage.ActualWidth / _currentVideo.Width;
                    double ratioY = VideoPreviewImage.ActualHeight / _currentVideo.Height;
                    _previewScale = (float)Math.Min(ratioX, ratioY);
                }
                // Stickers are drawn in video coordinates scaled by _previewScale, so they are
                // redrawn whenever the preview size changes.
                InvalidateStickerCanvas();
            }
            catch (Exception)
            {
            }
        }

        private void ExhibitStickerCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A redraw is requested whenever the canvas itself is resized.
            ExhibitStickerCanvas?.Invalidate();
        }

        /// <summary>
        /// Recomputes _previewScale from the laid-out image size. It does nothing while the image
        /// has no size yet, which happens before the first layout pass.
        /// </summary>
        private void EnsureStickerCanvasSize()
        {
            try
            {
                if (VideoPreviewImage == null)
                {
                    return;
                }

                double imageWidth = VideoPreviewImage.ActualWidth;
                double imageHeight = VideoPreviewImage.ActualHeight;
                if (imageWidth <= 0 || imageHeight <= 0)
                {
                    return;
                }

                // Without a video, or with zero video dimensions, the previous scale is kept.
                if (_currentVideo != null && _currentVideo.Width > 0 && _currentVideo.Height > 0)
                {
                    double ratioX = imageWidth / _currentVideo.Width;
                    double ratioY = imageHeight / _currentVideo.Height;
                    _previewScale = (float)Math.Min(ratioX, ratioY);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The scale is refreshed before the redraw is requested, so the new sticker settings are
        /// drawn at the current preview size.
        /// </summary>
        private void ApplyExhibitStickerSettings()
        {
            try
            {
                EnsureStickerCanvasSize();
                if (GetSelectedSegment() == null)
                {
                    // With no selected segment, the preview sticker id goes to 0. Segment ids come
                    // from _nextSegmentId, which starts at 1, so 0 never matches a segment.
                    _currentPreviewSegmentStickerId = 0;
                }
                InvalidateStickerCanvas();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The segment must be non-null; a null here throws, the catch swallows it, and no redraw
        /// is requested.
        /// </summary>
        private void ApplySegmentExhibitStickerSettings(TrimSegment segment)
        {
            try
            {
                EnsureStickerCanvasSize();
                _currentPreviewSegmentStickerId = segment.Id;
                InvalidateStickerCanvas();
            }
            catch (Exception)
            {
            }
        }

        private void InvalidateStickerCanvas()
        {
            if (ExhibitStickerCanvas == null)
            {
                return;
            }
            try
            {
                ExhibitStickerCanvas.Invalidate();
                // After the immediate invalidation, a second one is queued at low priority. It
                // runs after higher-priority work already on the dispatcher, so the canvas also
                // redraws with the state that work leaves.
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                {
                    // By the time this runs the canvas can be gone, so it is null-checked and any
                    // exception is ignored.
                    try { ExhibitStickerCanvas?.Invalidate(); } catch { }
                });
            }
            catch (Exception)
            {
            }
        }

        private void ClearPreviewDisplay()
        {
            // Each step has its own try, so a failing player or image does not stop the rest of
            // the reset.
            try
            {
                try
                {
                    if (_vlcPlayer != null)
                    {
                        try { _vlcPlayer.Stop(); } catch { }
                    }
                }
                catch { }

                try
                {
                    if (_mediaPlayer != null)
                    {
                        // The media player is paused and its source cleared, but the player object
                        // is kept here rather than disposed.
                        _mediaPlayer.Pause();
                        try { _mediaPlayer.Source = null; } catch { }
                    }
                }
                catch { }
                try
                {
                    _videoFrame = null;
                }
                catch { }
                if (VideoPreviewImage != null)
                {
                    try
                    {
                        VideoPreviewImage.Source = null;
                    }
                    catch { }
                    VideoPreviewImage.Visibility = Visibility.Collapsed;
                    try
                    {
                        // A layout pass is forced so the collapsed image takes effect before the
                        // placeholder is shown.
                        VideoPreviewImage.UpdateLayout();
                    }
                    catch { }
                }
                if (PlaceholderText != null)
                {
                    PlaceholderText.Text = "🎬 Video Preview Area";
                    PlaceholderText.Visibility = Visibility.Visible;
                }
                if (BlackBoxOverlay != null)
                {
                    BlackBoxOverlay.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception)
            {
            }
        }

        // True while an export runs.
        private bool _isEncoding;
        // Cancels the codec detection of an earlier PreviewInfo_Click.
        private CancellationTokenSource? _audioCapabilityCts;
        private TimeSpan _currentPosition = TimeSpan.Zero;
        private TimeSpan _trimStartTime = TimeSpan.Zero;
        private TimeSpan _trimStopTime = TimeSpan.Zero;
        private ObservableCollection<TrimSegment> _batchSegments = new ObservableCollection<TrimSegment>();
        /// <summary>
        /// -1 means no segment is being edited; see the check in UpdateUIForLicensedFeatures.
        /// </summary>
        private int _currentlyEditingSegmentId = -1;
        private ExportSettings _exportSettings = new ExportSettings();
        /// <summary>
        /// Reset to 1 by CreateNewProjectForMedia whenever new media starts a fresh project.
        /// </summary>
        private int _nextSegmentId = 1;
        /// <summary>
        /// Starts as "Untitled Project"; LoadVideoFile renames any project whose name still starts
        /// with that text after the loaded file.
        /// </summary>
        private ProjectSettings _currentProject = ProjectManager.CreateNewProject("Untitled Project");
        private double _volumeBeforeMute = 1.0;
        private double _playbackSpeed = 1.0;
        private TimeSpan _pendingSeekPosition = TimeSpan.Zero;
        private TimeSpan _previewStopTime = TimeSpan.Zero;
        private double _previewVolume = 1.0;
        private int _currentPreviewSegmentStickerId = -1;
        private int _shownPreviewStickerSegmentId = -1;
        /// <summary>
        /// Video-to-preview pixel scale; it stays 1 until an image size and video size are both
        /// known.
        /// </summary>
        private float _previewScale = 1.0f;
        private IntPtr _oldWndProc = IntPtr.Zero;

        public MainWindow()
        {
            try
            {
                this.InitializeComponent();
                ExhibitSticker.PreloadAssets();
                // Content is drawn into the title bar area, and AppTitleBar is registered as the
                // drag region.
                this.ExtendsContentIntoTitleBar = true;
                SetTitleBar(AppTitleBar);
                var appWindow = this.AppWindow;
                if (appWindow.TitleBar != null)
                {
                    appWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
                }
                var displayArea = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary);
                // 1920x1080 is used only when no display area is found. Otherwise the window takes
                // 70% of the work area, but no less than the minimum size. For example, a
                // 2560x1400 work area gives 1792x980.
                int targetWidth = 1920;
                int targetHeight = 1080;
                if (displayArea != null)
                {
                    var workArea = displayArea.WorkArea;
                    targetWidth = (int)(workArea.Width * 0.7);
                    targetHeight = (int)(workArea.Height * 0.7);
                    targetWidth = Math.Max(targetWidth, MIN_WINDOW_WIDTH);
                    targetHeight = Math.Max(targetHeight, MIN_WINDOW_HEIGHT);
                }
                appWindow.Resize(new Windows.Graphics.SizeInt32(targetWidth, targetHeight));
                if (appWindow.Presenter is OverlappedPresenter overlappedPresenter)
                {
                    overlappedPresenter.IsMinimizable = true;
                    overlappedPresenter.IsMaximizable = true;
                    overlappedPresenter.IsResizable = true;
                }
                var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
                SubclassWindow(hwnd);
                // The window is centered using the same target size passed to Resize.
                CenterWindow(appWindow, targetWidth, targetHeight);
                InitializeData();
                // The timers are created here and started elsewhere. Scrubbing is throttled to 50
                // ms, and the frame-step and long-press intervals come from constants.
                _scrubbingThrottleTimer = new DispatcherTimer();
                _scrubbingThrottleTimer.Interval = TimeSpan.FromMilliseconds(50);
                _scrubbingThrottleTimer.Tick += ScrubbingThrottleTimer_Tick;
                _continuousFrameStepTimer = new DispatcherTimer();
                _continuousFrameStepTimer.Interval = TimeSpan.FromMilliseconds(FRAME_STEP_INTERVAL_MS);
                _continuousFrameStepTimer.Tick += ContinuousFrameStepTimer_Tick;
                _longPressDetectionTimer = new DispatcherTimer();
                _longPressDetectionTimer.Interval = TimeSpan.FromMilliseconds(LONG_PRESS_DELAY_MS);
                _longPressDetectionTimer.Tick += LongPressDetectionTimer_Tick;
                if (TimelineSlider != null)
                {
                    // Handlers attached by name are removed first, so each runs once. AddHandler
                    // with handledEventsToo set to true then delivers pointer events even after
                    // the slider marks them handled.
                    TimelineSlider.PointerPressed -= TimelineSlider_PointerPressed;
                    TimelineSlider.PointerReleased -= TimelineSlider_PointerReleased;
                    TimelineSlider.AddHandler(UIElement.PointerPressedEvent,
                        new PointerEventHandler(TimelineSlider_PointerPressed), true);
                    TimelineSlider.AddHandler(UIElement.PointerReleasedEvent,
                        new PointerEventHandler(TimelineSlider_PointerReleased), true);
                }
                if (PreviousFrameButton != null)
                {
                    PreviousFrameButton.AddHandler(UIElement.PointerPressedEvent,
                        new PointerEventHandler(PreviousFrameButton_PointerPressed), true);
                    PreviousFrameButton.AddHandler(UIElement.PointerReleasedEvent,
                        new PointerEventHandler(PreviousFrameButton_PointerReleased), true);
                    // Cancel and capture loss share one handler with the canceled case, so a press
                    // that ends without a release is handled the same way.
                    PreviousFrameButton.AddHandler(UIElement.PointerCanceledEvent,
                        new PointerEventHandler(PreviousFrameButton_PointerCanceled), true);
                    PreviousFrameButton.AddHandler(UIElement.PointerCaptureLostEvent,
                        new PointerEventHandler(PreviousFrameButton_PointerCanceled), true);
                }
                if (NextFrameButton != null)
                {
                    NextFrameButton.AddHandler(UIElement.PointerPressedEvent,
                        new PointerEventHandler(NextFrameButton_PointerPressed), true);
                    NextFrameButton.AddHandler(UIElement.PointerReleasedEvent,
                        new PointerEventHandler(NextFrameButton_PointerReleased), true);
                    NextFrameButton.AddHandler(UIElement.PointerCanceledEvent,
                        new PointerEventHandler(NextFrameButton_PointerCanceled), true);
                    NextFrameButton.AddHandler(UIElement.PointerCaptureLostEvent,
                        new PointerEventHandler(NextFrameButton_PointerCanceled), true);
                }
                this.Closed += MainWindow_Closed;
                InitUpdateCoordinatorListener();
                UpdateProjectNameDisplay();
                if (VideoPreviewImage != null)
                {
                    VideoPreviewImage.SizeChanged += VideoPreviewImage_SizeChanged;
                }
            }
            catch (Exception initEx)
            {
                System.Diagnostics.Debug.WriteLine($"[INIT_ERROR] MainWindow initialization failed: {initEx.Message}");
                System.Diagnostics.Debug.WriteLine($"[INIT_ERROR] Stack trace: {initEx.StackTrace}");
                System.Diagnostics.Debug.WriteLine($"[INIT_ERROR] Inner exception: {initEx.InnerException?.Message}");
                // The error dialog is shown only when the window already has content for a
                // XamlRoot. It is not awaited, and the exception is rethrown to the caller either
                // way.
                try
                {
                    var errorDialog = new ContentDialog
                    {
                        Title = "Initialization Error",
                        Content = $"Failed to initialize the application:\n\n{initEx.Message}\n\nPlease check the debug output for details.",
                        CloseButtonText = "Exit"
                    };
                    if (this.Content != null)
                    {
                        errorDialog.XamlRoot = this.Content.XamlRoot;
                        _ = errorDialog.ShowAsync();
                    }
                }
                catch { }
                throw;
            }
        }

        private void InitializeData()
        {
            try
            {
                var resources = Microsoft.UI.Xaml.Application.Current.Resources;
                // The value is discarded; this only reads the resource dictionary, and a missing
                // key is absorbed by the catch.
                _ = resources["FontSizeHeader"];
            }
            catch (Exception)
            {
            }
            UpdateBatchSegmentsUI();  // Initialize batch segments UI
        }

        private async void OpenMedia_Click(object sender, RoutedEventArgs e)
        {
            // The user first confirms leaving the current media, and then, if an export is
            // running, confirms again before the picker opens.
            if (!await ConfirmNewMediaAsync(sender, e))
                return;
            if (_isEncoding)
            {
                var result = await ShowConfirmationDialog(
                    "Export in Progress",
                    "A video is currently being processed. Do you want to open a different video? This will cancel the current export.",
                    "Yes, Open New Video", "No, Keep Current");
                if (!result) return;
            }
            var openPicker = new Windows.Storage.Pickers.FileOpenPicker();
            openPicker.ViewMode = Windows.Storage.Pickers.PickerViewMode.List;
            openPicker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary;
            // "*" lets the picker accept any file type; files that cannot be probed are rejected
            // later by LoadVideoFile.
            openPicker.FileTypeFilter.Add("*");
            // Desktop WinUI apps must give the picker their window handle before showing it.
            WinRT.Interop.InitializeWithWindow.Initialize(openPicker, WinRT.Interop.WindowNative.GetWindowHandle(this));
            try
            {
                var file = await openPicker.PickSingleFileAsync();
                // Choosing the file that is already loaded keeps its project. Other media resets
                // the project before loading, so it never inherits segments or trim points from
                // the previous file.
                if (file != null && file.Path != _currentVideo?.FilePath)
                {
                    CreateNewProjectForMedia(file.Name);
                    await LoadVideoFile(file);
                }
            }
            catch (Exception ex)
            {
                await ShowMessageDialog("Error", "Failed to load media file: " + ex.Message);
            }
        }

        /// <summary>
        /// Every piece of per-media state is reset here: trims, segments, export settings, playback
        /// position, seek state and waveform. The frame range boxes go back to 1 through 10, and
        /// the project-dependent UI is refreshed.
        /// </summary>
        private void CreateNewProjectForMedia(string videoFileName)
        {
            var videoName = Path.GetFileNameWithoutExtension(videoFileName);
            _currentProject = ProjectManager.CreateNewProject(videoName);
            _hasUnsavedChanges = false;
            _trimStartTime = TimeSpan.Zero;
            _trimStopTime = TimeSpan.Zero;
            _batchSegments.Clear();
            _exportSettings = new ExportSettings();
            _currentPosition = TimeSpan.Zero;
            _nextSegmentId = 1;
            _currentlyEditingSegmentId = -1;
            // A new project has no file yet, so the next save asks for one.
            _currentProjectFilePath = null;
            _waveformData = null;
            _isSeekingTimeline = false;
            _pendingSeekPosition = TimeSpan.Zero;
            // A throttle tick still pending from the old file is stopped so it cannot seek the new
            // one.
            if (_scrubbingThrottleTimer != null && _scrubbingThrottleTimer.IsEnabled)
            {
                _scrubbingThrottleTimer.Stop();
            }
            FrameFromTextBox.Text = "1";
            FrameToTextBox.Text = "10";
            UpdateProjectNameDisplay();
            SyncExhibitStickerUI();
            UpdateExportPanelContext(null);
            SyncExportFormatUI();
        }

        private async Task LoadVideoFile(StorageFile file)
        {
            try
            {
                // Loading the file that is already shown does nothing.
                if (_currentVideo != null && _currentVideo.FilePath == file.Path)
                {
                    return;
                }
                // Zero-byte files are rejected before probing. When File.Exists is false for the
                // path, this check is skipped.
                if (File.Exists(file.Path) && new FileInfo(file.Path).Length == 0)
                {
                    await ShowMessageDialog("Error", "The selected file is empty.");
                    return;
                }
                VideoAnalysisResult? video = null;
                try
                {
                    // Without FFmpeg the file is not probed here; LoadVideoFileAsync then falls
                    // back to the file's own properties and the audio-only player.
                    if (FFmpegHelper.IsInitialized)
                        video = await Task.Run(() => FFmpegHelper.AnalyzeVideo(file.Path));
                }
                catch (Exception ex)
                {
                    await ShowMessageDialog("Error", $"Failed to get video information: {ex.Message}");
                    return;
                }
                // When FFmpeg is available, a null result means the probe failed. Without FFmpeg,
                // null is expected and loading continues.
                if (video == null && FFmpegHelper.IsInitialized)
                {
                    await ShowMessageDialog("Error", "Failed to get video information. The file may be corrupted or have no video stream.");
                    return;
                }
                // Media under 0.1 s is rejected, except .ogv files, which pass even with a short
                // or zero probed duration. FileType includes the leading dot.
                if (video != null && video.Duration.TotalSeconds < 0.1)
                {
                    if (file.FileType?.ToLowerInvariant() != ".ogv")
                    {
                        await ShowMessageDialog("Error", "The video file appears to be too short or corrupted.");
                        return;
                    }
                }
                _waveformData = null;
                // Analysis, player, _currentVideo, info texts, and then OnVideoLoaded
                // (timeline and waveform), once per load.
                await LoadVideoFileAsync(file);
                // The project takes the file's name only if it still has a default "Untitled
                // Project" name, so a name the user set is kept.
                if (_currentProject.ProjectName == "Untitled Project" || _currentProject.ProjectName.StartsWith("Untitled Project"))
                {
                    var videoName = Path.GetFileNameWithoutExtension(file.Name);
                    _currentProject.ProjectName = videoName;
                    UpdateProjectNameDisplay();
                }

                try
                {
                    var totalFrames = _currentVideo?.TotalFrames ?? 0;
                    if (totalFrames > 0 && TrimStopFrameTextBox != null)
                    {
                        TrimStopFrameTextBox.Text = totalFrames.ToString();
                        // The stop time is the start of the last frame. For example, 300 frames at
                        // 30 fps gives 299 / 30 = 9.967 s, while the frame box shows 300.
                        _trimStopTime = TimeSpan.FromSeconds((totalFrames - 1) / _currentVideo!.FrameRate);
                        TrimStopTimeTextBox.Text = FormatTimeSpan(_trimStopTime);
                        _currentPosition = TimeSpan.Zero;
                        UpdateTimeDisplay(_currentPosition);
                        // Both branches move the playhead and time display back to zero after
                        // loading.
                        SeekToPosition(_currentPosition);
                    }
                    else
                    {
                        _currentPosition = TimeSpan.Zero;
                        UpdateTimeDisplay(_currentPosition);
                        SeekToPosition(_currentPosition);
                    }
                }
                catch (Exception)
                {
                    try
                    {
                        UpdateTimeDisplay(TimeSpan.Zero);
                        SeekToPosition(TimeSpan.Zero);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure both players are released, _currentVideo is cleared, the welcome
                // overlay returns, the slider is reset to 0–100 and the trim values are zeroed.
                // Errors during this cleanup are ignored, so the message dialog still appears.
                try
                {
                    if (_vlcPlayer != null)
                    {
                        _vlcPlayer.Stop();
                        _vlcPlayer = null;
                    }
                    if (_mediaPlayer != null)
                    {
                        _mediaPlayer.Dispose();
                        _mediaPlayer = null;
                    }
                    _currentVideo = null;
                    VideoPreviewImage.Source = null;
                    VideoPreviewImage.Visibility = Visibility.Collapsed;
                    PlaceholderText.Visibility = Visibility.Visible;
                    WelcomeOverlay.Visibility = Visibility.Visible;
                    TimelineSlider.Maximum = 100;
                    TimelineSlider.Value = 0;
                    _trimStartTime = TimeSpan.Zero;
                    _trimStopTime = TimeSpan.Zero;
                    TrimStartTimeTextBox.Text = "00:00:00:000";
                    TrimStopTimeTextBox.Text = "00:00:00:000";
                    BatchSegmentsListView.ItemsSource = null;
                }
                catch
                {
                }
                await ShowMessageDialog("Error", $"Failed to load video: {ex.Message}\n\nPlease try a different video file.");
            }
        }

        private void OnVideoLoaded()
        {
            // The welcome overlay is hidden first, then the frame range is checked before the
            // timeline, waveform and playback rate are set for the new media.
            if (WelcomeOverlay != null)
                WelcomeOverlay.Visibility = Visibility.Collapsed;
            ValidateFrameRange();
            InitializeTimelineSlider();
            LoadAndDisplayWaveformAsync();
            if (PlaybackSpeedComboBox?.SelectedItem is ComboBoxItem selectedSpeedItem)
            {
                string? speedTag = selectedSpeedItem.Tag as string;
                // The tag is parsed with the invariant culture, so a tag such as "1.5" reads the
                // same in every locale.
                if (speedTag != null && double.TryParse(speedTag, NumberStyles.Float, CultureInfo.InvariantCulture, out double speed))
                {
                    // The VLC player takes priority; MediaPlayer gets the rate only when no VLC
                    // player exists.
                    if (_vlcPlayer != null)
                        _vlcPlayer.SetPlaybackRate((float)speed);
                    else if (_mediaPlayer != null)
                        _mediaPlayer.PlaybackSession.PlaybackRate = speed;
                }
            }
            UpdateTrimUI();
            UpdateBatchSegmentsUI();
        }

        private void InitializeTimelineSlider()
        {
            if (_currentVideo == null || TimelineSlider == null)
                return;

            try
            {
                // ValueChanged is detached while the range and value are reset, so these
                // assignments do not trigger seeks. The finally block reattaches it even if a step
                // throws, and the earlier -= keeps it from being attached twice.
                TimelineSlider.ValueChanged -= TimelineSlider_ValueChanged;

                TimelineSlider.Minimum = 0;
                TimelineSlider.Maximum = _currentVideo.Duration.TotalMilliseconds;
                // One step is one frame in milliseconds; at 30 fps that is 33.3 ms.
                TimelineSlider.StepFrequency = 1000.0 / _currentVideo.FrameRate;
                TimelineSlider.Value = 0;
                // The chosen interval is in seconds, and the slider works in milliseconds, hence
                // the factor of 1000.
                int tickInterval = CalculateOptimalTickInterval(_currentVideo.Duration);
                double tickFrequencyMs = tickInterval * 1000.0;
                TimelineSlider.TickFrequency = tickFrequencyMs;
                UpdateTimeDisplay(TimeSpan.Zero);
                GenerateTimelineTickLabels();
            }
            finally
            {
                TimelineSlider.ValueChanged += TimelineSlider_ValueChanged;
            }
        }

        /// <summary>
        /// The duration is rounded up to whole seconds. Each candidate interval in turn gives ticks
        /// = seconds / interval + 1 (integer division), and the first candidate giving 15 or fewer
        /// ticks is returned. For example, 100 s gives 101, 51 and 21 ticks for 1, 2 and 5, then 11
        /// for 10, so 10 is returned; 3 s gives 4 ticks at 1 and returns 1.
        /// </summary>
        private int CalculateOptimalTickInterval(TimeSpan duration)
        {
            int totalSeconds = (int)Math.Ceiling(duration.TotalSeconds);
            int[] preferredIntervals = { 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600, 7200, 10800, 21600, 43200 };
            foreach (int interval in preferredIntervals)
            {
                int ticks = (totalSeconds / interval) + 1;
                if (ticks >= 5 && ticks <= 15)
                {
                    return interval;
                }
                if (ticks < 5)
                {
                    return interval;
                }
            }
            // This is reached only when even 43200 s gives more than 15 ticks, which means 648000
            // s or longer.
            return preferredIntervals[preferredIntervals.Length - 1];
        }

        /// <summary>
        /// Integer division drops remainders. For example, 90 gives "1min" and 5400 gives "1hr".
        /// </summary>
        private string FormatTickInterval(int seconds)
        {
            if (seconds < 60)
            {
                return $"{seconds}s";
            }
            else if (seconds < 3600)
            {
                return $"{seconds / 60}min";
            }
            else
            {
                return $"{seconds / 3600}hr";
            }
        }

        private void GenerateTimelineTickLabels()
        {
            if (TimelineCanvas == null || _currentVideo == null)
                return;

            try
            {
                // The 120 ms opacity transition makes the dimming and restoring during resizes
                // fade rather than jump.
                TimelineCanvas.OpacityTransition = new Microsoft.UI.Xaml.ScalarTransition
                {
                    Duration = TimeSpan.FromMilliseconds(120)
                };
                // The debounce timer and the canvas handlers are created once and reused across
                // loads.
                if (_timelineResizeDebounceTimer == null)
                {
                    // This handler is attached only on the first call, together with the timer, so
                    // later loads do not stack duplicate handlers.
                    TimelineCanvas.Loaded += (s, e) => 
                    {
                        RenderTimelineLabels();
                        RenderTimelineTicks();
                    };
                    _timelineResizeDebounceTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(150)
                    };
                    // Each tick stops the timer, so labels, ticks and the waveform are redrawn
                    // once per burst of resizes, 150 ms after the last size change.
                    _timelineResizeDebounceTimer.Tick += (_, _) =>
                    {
                        _timelineResizeDebounceTimer.Stop();
                        // When there is no video or no width, the redraw is skipped, but opacity
                        // is still restored below.
                        if (_currentVideo != null && TimelineCanvas.ActualWidth > 0)
                        {
                            RenderTimelineLabels();
                            RenderTimelineTicks();
                            if (_waveformData != null)
                            {
                                RenderWaveform(_waveformData);
                            }
                        }
                        TimelineCanvas.Opacity = 1.0;
                    };
                    TimelineCanvas.SizeChanged += (s, e) => 
                    {
                        // During a resize the canvas is dimmed to 0.1 and the debounce timer is
                        // restarted, so the redraw waits until resizing pauses.
                        TimelineCanvas.Opacity = 0.1;
                        _timelineResizeDebounceTimer.Stop();
                        _timelineResizeDebounceTimer.Start();
                    };
                }
                // A canvas that is already laid out is drawn now; otherwise its Loaded or
                // SizeChanged handler draws it once it has a width.
                if (TimelineCanvas.ActualWidth > 0)
                {
                    RenderTimelineLabels();
                    RenderTimelineTicks();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[TIMELINE_ERROR] Failed to generate timeline tick labels: {ex.Message}");
            }

        }
    }
}
