/*
 * Opens media files and project files for the editor window and loads them into playback. Opening
 * media asks about unsaved changes, picks a video file through a picker tied to this window's
 * handle, then runs LoadVideoFileAsync inside a loading modal. That load sizes a VLC-based player
 * from an FFmpeg analysis and falls back to a Windows MediaPlayer in audio-only mode when VLC
 * cannot open the file. The two players, the position timer, _currentVideo and _hasUnsavedChanges
 * are shared window state, and a successful load leaves only one of the two players set. Projects
 * are opened through a picker or a path, and both routes end in LoadProject inside the same kind
 * of modal.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using AudioVideoEditor.Services;
using Microsoft.UI.Input;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Foundation;
using System.Threading.Tasks;
using WinRT.Interop;
using Windows.Media.Core;
using Windows.Media.Playback;
using System.IO;
using Windows.Storage.Search;
using AudioVideoEditor.Models;
using System.Text.Json;
using Windows.System;
using Microsoft.UI.Xaml.Data;
using System.Drawing;
using Windows.Media.Editing;


namespace AudioVideoEditor;

public sealed partial class MainWindow : Window
{
    // ============================================
    // Open media file
    // ============================================
    private async void OpenVideo_Click(object sender, RoutedEventArgs e)
    {
        // False comes back for Cancel, for a dismissed dialog and for Save First, so no picker is
        // shown in any of those cases.
        if (!await ConfirmNewMediaAsync(sender, e))
            return;

        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        var hwnd = WindowNative.GetWindowHandle(this);
        // A desktop app must give the picker its owner window handle before showing it, or the
        // picker cannot appear.
        InitializeWithWindow.Initialize(picker, hwnd);

        picker.ViewMode = Windows.Storage.Pickers.PickerViewMode.List;
        // Only these five extensions can be picked; other media types reach LoadVideoFileAsync
        // only through other callers.
        picker.FileTypeFilter.Add(".mp4");
        picker.FileTypeFilter.Add(".avi");
        picker.FileTypeFilter.Add(".mov");
        picker.FileTypeFilter.Add(".mkv");
        picker.FileTypeFilter.Add(".wmv");

        // PickSingleFileAsync returns null when the user closes the picker, and then nothing is
        // loaded.
        Windows.Storage.StorageFile file = await picker.PickSingleFileAsync();
        if (file != null)
        {
            await ShowLoadingModal("Loading Media", $"Opening {file.Name}...", async () =>
                await LoadVideoFileAsync(file));

            // Newly opened media counts as an unsaved new project, so the next Open asks before
            // replacing it.
            _hasUnsavedChanges = true;
        }
    }

    /// <summary>
    /// With unsaved changes, asks before new media replaces the project. Save First saves and
    /// returns false, so the user chooses Open again.
    /// </summary>
    private async Task<bool> ConfirmNewMediaAsync(object sender, RoutedEventArgs e)
    {
        // With no unsaved changes the method returns true at once and shows no dialog.
        if (_hasUnsavedChanges)
        {
            var dialog = new ContentDialog
            {
                Title = "Unsaved Changes",
                Content = "You have unsaved changes. Opening new media will create a new project.\n\nDo you want to continue?",
                PrimaryButtonText = "Continue",
                SecondaryButtonText = "Save First",
                CloseButtonText = "Cancel",
                XamlRoot = this.Content.XamlRoot
            };

            var result = await dialog.ShowAsync();

            if (result == ContentDialogResult.Secondary)
            {
                // The save handler is called directly, and false follows right after it, so the
                // user has to choose Open again once saving is done.
                SaveProject_Click(sender, e);
                return false;
            }
            else if (result != ContentDialogResult.Primary)
            {
                // This covers Cancel and any other way the dialog closes without Continue.
                return false;
            }
        }
        return true;
    }

    private async void OpenProject_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the media dialog, this one offers no Save First; only Continue goes on to the
        // picker.
        if (_hasUnsavedChanges)
        {
            var dialog = new ContentDialog
            {
                Title = "Unsaved Changes",
                Content = "You have unsaved changes. Do you want to continue?",
                PrimaryButtonText = "Continue",
                CloseButtonText = "Cancel",
                XamlRoot = this.Content.XamlRoot
            };

            var result = await dialog.ShowAsync();

            if (result != ContentDialogResult.Primary)
            {
                // User cancelled
                return;
            }
        }

        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        var hwnd = WindowNative.GetWindowHandle(this);
        InitializeWithWindow.Initialize(picker, hwnd);

        picker.ViewMode = Windows.Storage.Pickers.PickerViewMode.List;
        picker.FileTypeFilter.Add(".vedproj");
        picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary;

        Windows.Storage.StorageFile file = await picker.PickSingleFileAsync();
        if (file != null)
        {
            // LoadProject runs inside the loading modal, the same way media loads do.
            await ShowLoadingModal("Loading Project", $"Opening {file.Name}...", async () =>
                await LoadProject(file));
        }
    }


    // ============================================
    // Open project and load it
    // ============================================
    public async Task OpenProjectByPathAsync(string path)
    {
        // No unsaved-changes prompt is shown here. A missing or inaccessible path makes
        // GetFileFromPathAsync throw, and that error, or any other that reaches this catch, ends
        // in a dialog naming the path.
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(path);
            await ShowLoadingModal("Loading Project", $"Opening {Path.GetFileName(path)}...", async () =>
                await LoadProject(file));
        }
        catch (Exception ex)
        {
            await ShowMessageDialog("Error", $"Could not open project file:\n{path}\n\n{ex.Message}");
        }
    }

    // ============================================
    // Load Video File with Video Rotation
    // ============================================
    public async Task LoadVideoFileAsync(Windows.Storage.StorageFile file)
    {
        try
        {
            // A placeholder text and the preview controls are null-checked before every use
            // throughout this method.
            if (PlaceholderText != null)
            {
                PlaceholderText.Text = "Loading video...";
                PlaceholderText.Visibility = Visibility.Visible;
            }

            // The analysis from the VLC attempt is kept, so the fallback re-analyzes only when
            // that attempt never ran or threw before it was set.
            VideoAnalysisResult? analysis = null;
            bool vlcSucceeded = false;

            // Try VLC player first (replaces FFmpeg direct video output)
            if (FFmpegHelper.IsInitialized)
            {
                // Try to open with VLC - it handles all FFmpeg operations internally
                try
                {
                    // Get video dimensions for buffer allocation
                    analysis = await Task.Run(() => FFmpegHelper.AnalyzeVideo(file.Path));

                    // Initialize VLC player if not already done
                    if (_vlcPlayer == null)
                    {
                        // The player is created once and reused on later loads, so its handlers
                        // are attached only here and are never added twice.
                        _vlcPlayer = new VLCVideoPlayer(DispatcherQueue);
                        // Wire up events
                        _vlcPlayer.FrameReady += VlcPlayer_FrameReady;
                        _vlcPlayer.PositionChanged += VlcPlayer_PositionChanged;
                        _vlcPlayer.PlaybackEnded += VlcPlayer_PlaybackEnded;
                        _vlcPlayer.ErrorOccurred += VlcPlayer_ErrorOccurred;
                        _vlcPlayer.MediaPlaying += VlcPlayer_MediaPlaying;
                        _vlcPlayer.MediaPaused += VlcPlayer_MediaPaused;
                        _vlcPlayer.MediaStopped += VlcPlayer_MediaStopped;
                    }

                    // A zero or negative size falls back to a 1920x1080 frame buffer; for example
                    // Width 0 gives w = 1920, while _currentVideo still stores the 0.
                    int w = analysis.Width > 0 ? analysis.Width : 1920;
                    int h = analysis.Height > 0 ? analysis.Height : 1080;

                    // When Open returns false, vlcSucceeded stays false and the fallback path
                    // below takes over.
                    if (_vlcPlayer.Open(file.Path, w, h, analysis.Rotation))
                    {
                        vlcSucceeded = true;

                        // An audio-only player left from an earlier file would play on and its
                        // timer would keep moving the slider.
                        _positionUpdateTimer?.Stop();
                        // Disposing and clearing the fallback player leaves VLC as the only player
                        // for this file.
                        _mediaPlayer?.Dispose();
                        _mediaPlayer = null;

                        // Make VideoPreviewImage visible (it will show our VLC frames)
                        if (VideoPreviewImage != null)
                            VideoPreviewImage.Visibility = Visibility.Visible;

                        if (PlaceholderText != null)
                            PlaceholderText.Visibility = Visibility.Collapsed;

                        // Enable auto-play for immediate frame update
                        _vlcPlayer.AutoPlayForSeek = true;

                        // Start playback to ensure frames flow
                        _vlcPlayer.Play();
                    }
                }
                catch (Exception)
                {
                    // Any exception, from either the analysis or Open, sends control to the
                    // fallback, and an analysis set before the throw is reused there.
                    vlcSucceeded = false;
                }
            }

            // Fallback: analyze the file if FFmpeg/VLC failed
            if (!vlcSucceeded)
            {
                // A VLC player whose Open failed would take every control from the fallback.
                _vlcPlayer?.Dispose();
                // Clearing the field here also means the next load builds a new VLC player and
                // wires up fresh handlers.
                _vlcPlayer = null;

                if (analysis == null)
                {
                    // When FFmpeg is not initialized, this second try is skipped and the shell
                    // video properties are used instead.
                    if (FFmpegHelper.IsInitialized)
                    {
                        try
                        {
                            analysis = await Task.Run(() => FFmpegHelper.AnalyzeVideo(file.Path));
                        }
                        catch
                        {
                            analysis = null;
                        }
                    }

                    if (analysis == null)
                    {
                        // The shell properties give no frame rate, so 30 fps is assumed and the
                        // codecs are reported as unknown.
                        var vp = await file.Properties.GetVideoPropertiesAsync();
                        analysis = new VideoAnalysisResult
                        {
                            Width = (int)vp.Width,
                            Height = (int)vp.Height,
                            Duration = vp.Duration,
                            FrameRate = 30, // Assume 30fps if we can't determine
                            VideoCodec = "unknown",
                            AudioCodec = "unknown"
                        };
                        // The frame count is duration times 30, cut down to a whole number; 10.5 s
                        // gives 315 frames.
                        analysis.TotalFrames = (int)(analysis.Duration.TotalSeconds * analysis.FrameRate);
                    }
                }

                // Fall back to MediaPlayer (audio only)
                if (_mediaPlayer == null)
                {
                    // The player and its timer are created together only when no MediaPlayer
                    // exists, and both are reused for later fallback loads.
                    _mediaPlayer = new MediaPlayer();
                    _mediaPlayer.MediaOpened += MediaPlayer_MediaOpened;
                    _mediaPlayer.MediaFailed += MediaPlayer_MediaFailed;
                    _mediaPlayer.PlaybackSession.PlaybackStateChanged += PlaybackSession_PlaybackStateChanged;
                    // Moves the slider and the time texts while the fallback plays.
                    _positionUpdateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                    _positionUpdateTimer.Tick += PositionUpdateTimer_Tick;
                }

                // Setting Source starts the open, and its result arrives later through MediaOpened
                // or MediaFailed.
                var source = MediaSource.CreateFromStorageFile(file);
                _mediaPlayer.Source = source;

                // The image used for VLC frames is hidden, because this player draws no frames
                // here.
                if (VideoPreviewImage != null)
                    VideoPreviewImage.Visibility = Visibility.Collapsed;

                // Show message that only audio playback is available
                if (PlaceholderText != null)
                {
                    PlaceholderText.Text = "🎵 Audio Only Mode\n(Windows.Media fallback)";
                    PlaceholderText.Visibility = Visibility.Visible;
                }
            }

            // Store video info
            _currentVideo = new VideoInfo
            {
                FilePath = file.Path,
                Duration = analysis.Duration,
                Width = analysis.Width,
                Height = analysis.Height,
                // Media with no frame rate (audio only) is stepped at an assumed 30 fps.
                FrameRate = analysis.FrameRate > 0 ? analysis.FrameRate : 30,
                TotalFrames = analysis.TotalFrames,
                HasAudio = analysis.HasAudio,
                VideoCodec = analysis.VideoCodec,
                AudioCodec = analysis.AudioCodec,
                IsVariableFrameRate = analysis.IsVariableFrameRate,
                Rotation = analysis.Rotation
            };

            // Apply visual rotation
            if (VideoPreviewImage != null)
            {
                // Rotating about the relative centre (0.5, 0.5) turns the image in place; with the
                // default origin, a 90 degree turn would swing it around its top-left corner.
                VideoPreviewImage.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
                VideoPreviewImage.RenderTransform = new Microsoft.UI.Xaml.Media.RotateTransform
                {
                    Angle = _currentVideo.Rotation
                };
            }

            // Update UI
            if (TimelineSlider != null)
                TimelineSlider.Maximum = _currentVideo.Duration.TotalSeconds;
            // The FPS text is rounded, so a stored rate of 29.97 shows as FPS: 30.
            if (FpsText != null)
                FpsText.Text = $"FPS: {Math.Round(_currentVideo.FrameRate)}";
            if (VideoDurationText != null)
                VideoDurationText.Text = $"Duration: {FormatTimeSpan(_currentVideo.Duration)}";
            // The label is VFR only when the analysis reported a variable frame rate; the shell
            // fallback never reports one.
            if (FramerateTypeText != null)
                FramerateTypeText.Text = _currentVideo.IsVariableFrameRate ? "VFR" : "CFR";

            // This runs only after _currentVideo and the timeline maximum are set, so whatever it
            // does can rely on both.
            OnVideoLoaded();
        }
        catch (Exception ex)
        {
            // If an error is thrown before _currentVideo is assigned, the previous value is kept,
            // and the error is shown both in the placeholder and in a dialog.
            if (PlaceholderText != null)
            {
                PlaceholderText.Text = $"❌ Failed to load video\n{ex.Message}";
                PlaceholderText.Visibility = Visibility.Visible;
            }
            await ShowMessageDialog("Error", $"Failed to load video: {ex.Message}");
        }
    }
}
