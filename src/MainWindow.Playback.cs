namespace AudioVideoEditor;

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Media.Editing;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT.Interop;
using LibVLCSharp.Shared;
using AudioVideoEditor.Services;
using AudioVideoEditor.Models;
using System.Linq;
using Windows.Media.Playback;
using Windows.Media.Effects;
using Windows.Media.Core;
using System.Globalization;
using Windows.Graphics.Imaging;
using Windows.System;

public sealed partial class MainWindow : Window
{
    // Waveform rendering method - displays audio amplitude envelope
    private void RenderWaveform(float[] waveformData)
    {
        if (TimelineCanvas == null || waveformData == null || waveformData.Length == 0)
            return;

        try
        {
            // Clear existing waveform (any rectangles in waveform area, excluding timeline endpoints)
            var waveformRects = TimelineCanvas.Children
                .Where(child => 
                {
                    var top = Microsoft.UI.Xaml.Controls.Canvas.GetTop(child);
                    // Only children whose top lies in [20, 80) are removed. This is the
                    // 60-pixel band starting at 20 that the bars below are drawn into, so
                    // other timeline elements stay in place.
                    return top >= 20 && top < 80; // Waveform display area only
                })
                .ToList();
            foreach (var rect in waveformRects)
            {
                TimelineCanvas.Children.Remove(rect);
            }

            // Hide placeholder
            if (WaveformPlaceholder != null)
            {
                WaveformPlaceholder.Visibility = Visibility.Collapsed;
            }

            // Get timeline dimensions
            double canvasWidth = TimelineCanvas.ActualWidth > 0 ? TimelineCanvas.ActualWidth : 800;
            double waveformHeight = 60; // Height of waveform display area
            double centerY = 20 + (waveformHeight / 2); // Center line of waveform

            // Each sample gets an equal slice of the width. 400 samples on an 800-pixel canvas
            // gives 2 pixels per bar, drawn 1 pixel wide with a 1-pixel gap. With more samples
            // than pixels, bars overlap at width 1.
            double barSpacing = canvasWidth / waveformData.Length;

            // Render each sample as a vertical bar
            for (int i = 0; i < waveformData.Length; i++)
            {
                // Waveform values are normalized 0.0 to 1.0
                // Scale to reasonable height (90% of available space, centered)
                double amplitude = waveformData[i];
                // An amplitude of 1.0 gives 60 / 2 × 0.9 = 27 pixels, centred on y = 50, so it
                // spans 36.5–63.5 and stays inside the band. Values above 1 would be drawn
                // past the band.
                double barHeight = amplitude * (waveformHeight / 2) * 0.9;

                // Ensure minimum visible height
                if (barHeight < 1) barHeight = 1;

                // Create vertical bar rectangle (centered vertically)
                var waveformRect = new Microsoft.UI.Xaml.Shapes.Rectangle
                {
                    Width = Math.Max(1, barSpacing - 1), // 1-pixel gap between bars
                    Height = barHeight,
                    Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(180, 50, 150, 250)), // Semi-transparent blue
                    RadiusX = 1,
                    RadiusY = 1
                };

                // Position bar horizontally based on sample index
                // Position vertically centered (barHeight/2 below centerY, barHeight/2 above centerY)
                double xPosition = i * barSpacing;
                // A bar taller than the band would have its top above 20 and would escape the
                // next clear.
                double yPosition = centerY - (barHeight / 2);

                Microsoft.UI.Xaml.Controls.Canvas.SetLeft(waveformRect, xPosition);
                Microsoft.UI.Xaml.Controls.Canvas.SetTop(waveformRect, yPosition);

                TimelineCanvas.Children.Add(waveformRect);
            }
        }
        catch (Exception)
        {
            // Waveform rendering is non-critical - show the placeholder again
            if (WaveformPlaceholder != null)
            {
                // If drawing fails partway, the bars already added stay on the canvas with the
                // placeholder shown over them.
                WaveformPlaceholder.Visibility = Visibility.Visible;
            }
        }
    }

    // Validate frame range and enable/disable save button
    private bool ValidateFrameRange()
    {
        // Enable button if license allows it, but disable if validation fails
        SaveJPEGsButton.IsEnabled = IsScreenshotLicensed();

        // Each early exit disables the button. The first line enables it from the license
        // state only, and the checks that follow can only turn it off.
        if (_vlcPlayer == null)
        {
            SaveJPEGsButton.IsEnabled = false;
            return false;
        }

        if (!int.TryParse(FrameFromTextBox.Text, out int fromFrame) || fromFrame < 1)
        {
            SaveJPEGsButton.IsEnabled = false;
            return false;
        }

        if (!int.TryParse(FrameToTextBox.Text, out int toFrame) || toFrame < 1)
        {
            SaveJPEGsButton.IsEnabled = false;
            return false;
        }

        if (fromFrame > toFrame)
        {
            SaveJPEGsButton.IsEnabled = false;
            return false;
        }

        // Check against total frames
        double totalDuration = _vlcPlayer.Duration.TotalSeconds;
        double frameRate = _vlcPlayer.FrameRate;
        double totalFrames = totalDuration * frameRate;

        // totalFrames is not whole. For 10.5 s at 24 fps it is 252.0, so 252 passes and 253
        // fails; a fractional total lets the last partial frame through.
        if (toFrame > totalFrames)
        {
            SaveJPEGsButton.IsEnabled = false;
            return false;
        }

        // Check frame count
        int frameCount = toFrame - fromFrame + 1;
        // Ranges over 1000 frames return true but leave IsEnabled as set above, so the click
        // handler can show its own dialog for the limit.
        if (frameCount > 1000)
        {
            // Keep button disabled but allow validation to proceed
            // Dialog will be shown on button click
            return true;
        }

        // frameCount is always at least 1 here because fromFrame ≤ toFrame, so this branch
        // always runs once the limit check has passed.
        if (frameCount >= 1)
        {
            // Only enable if license allows it - double-check license status
            SaveJPEGsButton.IsEnabled = IsScreenshotLicensed();
            SaveJPEGsButton.Content = $"Save JPEGs ({frameCount} frames)";
        }
        return true;
    }

    private async Task ShowMessageDialog(string title, string message)
    {
        try
        {
            // Ensure we're on the UI thread
            if (!DispatcherQueue.HasThreadAccess)
            {
                await DispatcherQueue.EnqueueAsync(async () => 
                {
                    await ShowMessageDialogInternal(title, message);
                });
                return;
            }

            await ShowMessageDialogInternal(title, message);
        }
        catch (Exception)
        {
            // Silently ignore dialog errors - don't crash the app
        }
    }

    private async Task ShowMessageDialogInternal(string title, string message)
    {
        // Without a XamlRoot, for example while the window is closing, the message is dropped.
        if (Content?.XamlRoot == null)
            return;

        try
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = message,
                CloseButtonText = "OK",
                XamlRoot = Content.XamlRoot
            };
            await dialog.ShowAsync();
        }
        catch (Exception)
        {
            // Silently ignore dialog errors - don't crash the app
        }
    }

    /// <summary>
    /// Centers the window on the screen.
    /// </summary>
    /// <param name="appWindow">The AppWindow to center.</param>
    /// <param name="width">The width of the window.</param>
    /// <param name="height">The height of the window.</param>
    private void CenterWindow(Microsoft.UI.Windowing.AppWindow appWindow, int width, int height)
    {
        // Get the display area that contains the window
        var displayArea = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(
            appWindow.Id, 
            Microsoft.UI.Windowing.DisplayAreaFallback.Primary);

        // With DisplayAreaFallback.Primary a display area is normally found, but a null result
        // leaves the window where it is.
        if (displayArea != null)
        {
            // Use WorkArea to avoid taskbar overlap
            var workArea = displayArea.WorkArea;

            // Calculate center position
            int x = workArea.X + (workArea.Width - width) / 2;
            int y = workArea.Y + (workArea.Height - height) / 2;

            appWindow.Move(new PointInt32(x, y));
        }
    }

    // Window procedure subclassing for minimum size constraints
    private void SubclassWindow(nint hWnd)
    {
        _newWndProc = new WinProc(NewWindowProc);
        // GWLP_WNDPROC swaps the window procedure. The delegate is kept
        // in a field because native code holds only a function pointer to it; if the delegate
        // were collected, the next message would call freed memory.
        _oldWndProc = SetWindowLongPtr(hWnd, GWLP_WNDPROC, Marshal.GetFunctionPointerForDelegate(_newWndProc));
    }

    private nint NewWindowProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == WM_GETMINMAXINFO)
        {
            // lParam points to a native MINMAXINFO owned by the caller. It is copied out,
            // edited, and written back in place; the edit has no effect until StructureToPtr
            // runs.
            var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
            // Enforce minimum window size
            mmi.ptMinTrackSize.x = MIN_WINDOW_WIDTH;
            mmi.ptMinTrackSize.y = MIN_WINDOW_HEIGHT;
            // The third argument lets the marshaller free the old contents first. MINMAXINFO
            // holds only integer points, so nothing is released here.
            Marshal.StructureToPtr(mmi, lParam, true);
        }

        // Every message, including WM_GETMINMAXINFO after it has been edited, still goes on to
        // the previous procedure, so default sizing and all other handling stay in place.
        return CallWindowProc(_oldWndProc, hWnd, msg, wParam, lParam);
    }

    // Event handlers for the VLC player
    private void VlcPlayer_FrameReady(object? sender, VideoFrameEventArgs e)
    {
        if (_isClosing)
            return;

        try
        {
            // Validate frame data
            if (e.FrameData == null || e.FrameData.Length == 0)
            {
                _consecutiveFrameErrors++;
                return;
            }

            // The frame must be tightly packed BGRA, 4 bytes per pixel with no row padding.
            // For 1920×1080 that is 8,294,400 bytes; any other length is skipped rather than
            // written as a garbled image.
            int expectedBufferSize = e.Width * e.Height * 4; // BGRA = 4 bytes per pixel
            if (e.FrameData.Length != expectedBufferSize)
            {
                _consecutiveFrameErrors++;
                return;
            }

            // Create or update WriteableBitmap when the frame size changes
            if (_videoFrame == null || 
                _videoFrame.PixelWidth != e.Width || 
                _videoFrame.PixelHeight != e.Height)
            {
                // The bitmap is reallocated only when the size changes, so frames of the same
                // size reuse one pixel buffer.
                _videoFrame = new WriteableBitmap(e.Width, e.Height);
            }

            // Write pixel data to WriteableBitmap with error handling
            try
            {
                // Use PixelBuffer.AsStream() for proper format handling
                using (var stream = _videoFrame.PixelBuffer.AsStream())
                {
                    // Each frame overwrites the whole buffer from offset 0. The length check
                    // above guarantees the write exactly fills a bitmap of this size.
                    stream.Position = 0;
                    stream.Write(e.FrameData, 0, e.FrameData.Length);
                }

                // Invalidate to trigger re-rendering
                _videoFrame.Invalidate();
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // A failed write counts as an error but does not stop playback here. Only the
                // outer handlers compare the count against MAX_CONSECUTIVE_ERRORS.
                _consecutiveFrameErrors++;
                // Don't recreate WriteableBitmap - just skip frame to avoid crash
                return;
            }
            catch
            {
                _consecutiveFrameErrors++;
                return;
            }

            // Update preview image source
            if (VideoPreviewImage != null && VideoPreviewImage.Source != _videoFrame)
            {
                VideoPreviewImage.Source = _videoFrame;
            }

            // The counter tracks errors in a row, so any good frame resets it. Stopping
            // therefore needs MAX_CONSECUTIVE_ERRORS failures with no success between them.
            _consecutiveFrameErrors = 0; // Reset error counter on success

        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // COM errors are usually unrecoverable - stop playback
            _consecutiveFrameErrors++;
            // The bitmap is dropped so the next good frame builds a new one through the size
            // check above.
            _videoFrame = null; // Clear corrupted frame

            if (_consecutiveFrameErrors >= MAX_CONSECUTIVE_ERRORS)
            {
                _vlcPlayer?.Stop();
            }
        }
        catch
        {
            _consecutiveFrameErrors++;
            if (_consecutiveFrameErrors >= MAX_CONSECUTIVE_ERRORS)
            {
                _vlcPlayer?.Stop();
            }
        }
    }

    private void VlcPlayer_PositionChanged(object? sender, TimeSpan position)
    {
        if (_isClosing)
            return;

        // Update position tracking
        _currentPosition = position;

        // Check if we're in a segment
        TrimSegment? currentSegment = null;
        foreach (var segment in _batchSegments)
        {
            // The range is half-open: a position equal to StopTime belongs to no segment. The
            // first matching segment wins when segments overlap.
            if (position >= segment.StartTime && position < segment.StopTime)
            {
                currentSegment = segment;
                break;
            }
        }

        // Handle preview mode switching and looping
        if (_isPreviewMode)
        {
            HandlePreviewPosition(currentSegment, position);
        }

        // Handle preview mode stopping - precisely match VLC completion behavior
        if (_isPreviewPlaying && _currentVideo != null)
        {
            // FrameRate must be non-zero here; a zero rate would make the frame duration
            // infinite and the tick arithmetic would fail.
            TimeSpan frameDuration = TimeSpan.FromSeconds(1.0 / _currentVideo.FrameRate);
            // The stop fires two frames early because position reports come in steps. At 25
            // fps a frame is 40 ms, so a stop time of 10.000 s triggers at 9.920 s, and the
            // seek below then lands exactly on the boundary.
            TimeSpan previewStopThreshold = _previewStopTime - TimeSpan.FromTicks(frameDuration.Ticks * 2);

            if (position >= previewStopThreshold)
            {
                // This is a 1-based display frame. At 25 fps a stop time of 10.000 s gives
                // round(250) + 1 = 251, which matches the counter shown during normal
                // playback.
                int stopFrame = (int)Math.Round(_previewStopTime.TotalSeconds * _currentVideo.FrameRate) + 1;

                // The flag is cleared before the delayed seek so that later position reports
                // in the delay window don't schedule a second pause and seek.
                _isPreviewPlaying = false;

                if (_vlcPlayer != null)
                {
                    _vlcPlayer.Pause();

                    // Wait for pause to take effect
                    _ = Task.Delay(FRAME_STEP_INTERVAL_MS).ContinueWith(_ =>
                    {
                        base.DispatcherQueue.TryEnqueue(() =>
                        {
                            if (_vlcPlayer != null && _currentVideo != null)
                            {
                                // Seek to exact boundary
                                _vlcPlayer.Seek(_previewStopTime);
                                _currentPosition = _previewStopTime;

                                // Update UI to show exact stop frame and time
                                if (TimelineSlider != null)
                                {
                                    // The handler is detached around the programmatic set so
                                    // the Value change isn't handled as user input. If an
                                    // exception happened between these lines, the handler
                                    // would stay detached.
                                    TimelineSlider.ValueChanged -= TimelineSlider_ValueChanged;
                                    TimelineSlider.Value = _previewStopTime.TotalMilliseconds;
                                    TimelineSlider.ValueChanged += TimelineSlider_ValueChanged;
                                }
                                UpdateTimeDisplay(_previewStopTime);
                                if (CurrentTimeText != null)
                                {
                                    CurrentTimeText.Text = FormatTimeSpan(_previewStopTime);
                                }
                                if (CurrentFrameText != null)
                                {
                                    CurrentFrameText.Text = $"Frame: {stopFrame}";
                                }
                            }
                            UpdatePlayPauseButton();
                        });
                    });
                }
                // Returning here skips the slider and frame update below, so the stale
                // pre-pause position doesn't overwrite the exact stop frame set by the delayed
                // block.
                return; // Stop further position handling
            }
        }

        // Update timeline slider and time display
        if (TimelineSlider != null && !_isSeekingTimeline && _currentVideo != null)
        {
            TimelineSlider.ValueChanged -= TimelineSlider_ValueChanged;
            TimelineSlider.Value = position.TotalMilliseconds;
            TimelineSlider.ValueChanged += TimelineSlider_ValueChanged;
            UpdateTimeDisplay(position);
        }

        if (CurrentTimeText != null)
        {
            CurrentTimeText.Text = FormatTimeSpan(position);
        }
        if (CurrentFrameText != null && _currentVideo != null)
        {
            // Frame numbers are 1-based for display: position 0 is frame 1. At 30 fps, 2.5 s
            // gives round(75) + 1 = 76. The same formula is used on every path that shows a
            // frame, so they all agree.
            double frame = Math.Round(position.TotalSeconds * _currentVideo.FrameRate);
            int displayFrame = (int)frame + 1; // Match preview frame counter
            CurrentFrameText.Text = $"Frame: {displayFrame}";
        }
    }

    private void VlcPlayer_PlaybackEnded(object? sender, EventArgs e)
    {
        if (_isClosing)
            return;

        base.DispatcherQueue.TryEnqueue(() =>
        {
            if (!_isClosing)
            {
                StopPreviewMode();
                UpdatePlayPauseButton();
            }
        });
    }

    private void VlcPlayer_MediaPlaying(object? sender, EventArgs e)
    {
        if (_isClosing)
            return;

        base.DispatcherQueue.TryEnqueue(() =>
        {
            if (_isClosing)
                return;

            if (PlayPauseIcon != null)
            {
                PlayPauseIcon.Glyph = "\uE769"; // Pause
            }
            // Button enabled state managed by UpdatePlayPauseButton() and playback state
        });
    }

    private void VlcPlayer_MediaPaused(object? sender, EventArgs e)
    {
        if (_isClosing)
            return;

        base.DispatcherQueue.TryEnqueue(() =>
        {
            if (_isClosing)
                return;

            if (PlayPauseIcon != null)
            {
                PlayPauseIcon.Glyph = "\uE768"; // Play
            }
            // Button enabled state managed by UpdatePlayPauseButton() and playback state
        });
    }

    private void VlcPlayer_MediaStopped(object? sender, EventArgs e)
    {
        if (_isClosing)
            return;

        base.DispatcherQueue.TryEnqueue(() =>
        {
            if (_isClosing)
                return;

            if (PlayPauseIcon != null)
            {
                PlayPauseIcon.Glyph = "\uE768"; // Play
            }
        });
    }

    /// <summary>
    /// The dialog guard only keeps dialogs from stacking. Stop still runs for every reported
    /// error.
    /// </summary>
    private async void VlcPlayer_ErrorOccurred(object? sender, string errorMessage)
    {
        // Stop playback on error
        if (_vlcPlayer != null)
        {
            _vlcPlayer.Stop();
        }

        // Prevent multiple error dialogs from queuing up rapidly
        if (!_isDialogOpen)
        {
            _isDialogOpen = true;
            try
            {
                await ShowMessageDialog("Playback Error", 
                    $"FFmpeg playback has encountered errors and was stopped.\n\n" +
                    $"This may be due to:\n" +
                    $"• Unsupported video codec\n" +
                    $"• Corrupted video file\n" +
                    $"• FFmpeg DLL compatibility issue\n\n" +
                    $"Try using a different video file or check the debug output for details.");
            }
            finally
            {
                _isDialogOpen = false;
            }
        }
    }

    // Media player event handlers (kept for playback controls)
    private void MediaPlayer_MediaOpened(Windows.Media.Playback.MediaPlayer sender, object args)
    {
        base.DispatcherQueue.TryEnqueue(() =>
        {
            _positionUpdateTimer?.Start();
        });
    }

    private void MediaPlayer_MediaFailed(Windows.Media.Playback.MediaPlayer sender, MediaPlayerFailedEventArgs args)
    {
        base.DispatcherQueue.TryEnqueue(async () =>
        {
            await ShowMessageDialog("Playback Error", $"Failed to play media: {args.ErrorMessage}");
        });
    }

    private void PlaybackSession_PlaybackStateChanged(MediaPlaybackSession sender, object args)
    {
        base.DispatcherQueue.TryEnqueue(() =>
        {
            UpdatePlayPauseButton();
        });
    }

    private void PlaybackSession_PositionChanged(MediaPlaybackSession sender, object args)
    {
        // Position is updated via the timer, so we don't need to do anything here
    }

    private void PositionUpdateTimer_Tick(object? sender, object e)
    {
        if (_isClosing)
            return;

        if (_mediaPlayer?.PlaybackSession != null && !_isSeekingTimeline)
        {
            var position = _mediaPlayer.PlaybackSession.Position;
            _currentPosition = position;

            // Update timeline slider and time display
            if (TimelineSlider != null && _currentVideo != null)
            {
                TimelineSlider.Value = position.TotalMilliseconds;
            }

            if (CurrentTimeText != null)
            {
                CurrentTimeText.Text = FormatTimeSpan(position);
            }

            // Update frame number based on current position
            if (CurrentFrameText != null && _currentVideo != null && _currentVideo.FrameRate > 0)
            {
                double currentFrame = Math.Round(position.TotalSeconds * _currentVideo.FrameRate);
                int displayFrame = (int)currentFrame + 1; // Match preview's display (frame 0 = display frame 1)
                CurrentFrameText.Text = $"Frame: {displayFrame}";
            }
        }
    }

    private void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        if (_vlcPlayer != null)
        {
            // VLC playback controls
            ExhibitStickerCanvas.Invalidate();

        // The volume (silent while muted) and the chosen speed are applied again before every
        // play or pause, so a rate left over from an earlier mode is overwritten.
        _vlcPlayer.SetVolume(_isMuted ? 0f : 1.0f);
        _vlcPlayer.SetPlaybackRate((float)_playbackSpeed);

            if (_vlcPlayer.IsPlaying)
            {
                // IsPlaying stays true while paused, so IsPaused decides whether this click
                // resumes or pauses.
                if (_vlcPlayer.IsPaused)
                {
                    _vlcPlayer.Resume();
                }
                else
                {
                    // Preview mode ends before pausing so preview looping doesn't start
                    // playback again.
                    StopPreviewMode();
                    _vlcPlayer.Pause();
                }
            }
            else
            {
                _vlcPlayer.Play();
            }

            // The glyph is updated after a short delay because the player's state may not show
            // the new command right away.
            _ = Task.Delay(FRAME_STEP_INTERVAL_MS).ContinueWith(_ =>
            {
                base.DispatcherQueue.TryEnqueue(() =>
                {
                    UpdatePlayPauseButton();
                });
            });
        }
        else if (_mediaPlayer != null)
        {
            // MediaPlayer playback controls (fallback)
            if (_mediaPlayer.PlaybackSession.PlaybackState == Windows.Media.Playback.MediaPlaybackState.Playing)
            {
                _mediaPlayer.Pause();
            }
            else
            {
                _mediaPlayer.Play();
            }
            UpdatePlayPauseButton();
        }
    }

    private void UpdatePlayPauseButton()
    {
        if (_isClosing)
            return;

        // Ensure we're on the UI thread
        if (!base.DispatcherQueue.HasThreadAccess)
        {
            base.DispatcherQueue.TryEnqueue(() =>
            {
                UpdatePlayPauseButton();
            });
            return;
        }

        if (PlayPauseIcon == null)
            return;

        // Batch all playback state checks together to minimize component-to-UI transitions
        // Queue a single task that checks all states and updates button
        try
        {
            // Always queue the check to minimize UI component transitions
            _ = Task.Delay(50).ContinueWith(_ => 
            {
                if (_isClosing)
                    return;

                base.DispatcherQueue.TryEnqueue(() =>
                {
                    if (_isClosing)
                        return;

                    try
                    {
                        if (_vlcPlayer != null)
                        {
                            // Batch state checks and button updates in single operation
                            bool isPlaying = _vlcPlayer.IsPlaying && !_vlcPlayer.IsPaused;
                            var newGlyph = isPlaying ? "\uE769" : "\uE768";

                            // Single update operation
                            if (PlayPauseIcon.Glyph != newGlyph)
                            {
                                PlayPauseIcon.Glyph = newGlyph;
                            }
                        }
                        else if (_mediaPlayer?.PlaybackSession != null)
                        {
                            // MediaPlayer state update
                            bool isPlaying = _mediaPlayer.PlaybackSession.PlaybackState == Windows.Media.Playback.MediaPlaybackState.Playing;
                            var newGlyph = isPlaying ? "\uE769" : "\uE768";

                            if (PlayPauseIcon.Glyph != newGlyph)
                            {
                                PlayPauseIcon.Glyph = newGlyph;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Silently ignore UI update errors
                    }
                });
            });
        }
        catch (Exception)
        {
            // Silently ignore scheduling errors
        }
    }

    private void PlaybackSpeed_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (PlaybackSpeedComboBox?.SelectedItem is ComboBoxItem item && 
            item.Tag is string speedString &&
            double.TryParse(speedString, System.Globalization.NumberStyles.Float, 
                System.Globalization.CultureInfo.InvariantCulture, out double newSpeed))
        {
            _playbackSpeed = newSpeed;

            // In preview mode the new speed is only stored. It is applied on the next
            // PlayPause_Click.
            if (_vlcPlayer != null && !_isPreviewMode)
            {
                _vlcPlayer.SetPlaybackRate((float)newSpeed);
            }
            else if (_vlcPlayer == null && _mediaPlayer != null)
            {
                _mediaPlayer.PlaybackSession.PlaybackRate = newSpeed;
            }
        }
    }

    /// <summary>
    /// Update time display and seek the video preview to the slider position.
    /// </summary>
    private void UpdateCurrentTimeAndSeekTheVideoPreview()
    {
        if (_isClosing || _currentVideo == null || TimelineSlider == null)
            return;

        try
        {
            var position = TimeSpan.FromMilliseconds(TimelineSlider.Value);
            UpdateTimeDisplay(position);

            if (CurrentTimeText != null)
            {
                CurrentTimeText.Text = FormatTimeSpan(position);
            }

            if (CurrentFrameText != null)
            {
                double currentFrame = Math.Round(position.TotalSeconds * _currentVideo.FrameRate);
                int displayFrame = (int)currentFrame + 1; // Match preview's display (frame 0 = display frame 1)
                CurrentFrameText.Text = $"Frame: {displayFrame}";
            }

            if (_vlcPlayer != null)
            {
                // Use FFmpeg player seek
                long milliseconds = (long)position.TotalMilliseconds;
                // The position is truncated to whole milliseconds. _currentPosition keeps the
                // untruncated value.
                _vlcPlayer.SeekToTimeMs(milliseconds);
                _currentPosition = position;
            }
        }
        catch (Exception)
        {
            // Silently ignore time display update errors
        }
    }

    private void TimelineSlider_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_isClosing)
            return;

        _isSeekingTimeline = true;
        _wasPlayingBeforeScrubbing = false;

        if (_vlcPlayer != null)
        {
            // Capture playing state BEFORE pausing
            _wasPlayingBeforeScrubbing = _vlcPlayer.IsPlaying && !_vlcPlayer.IsPaused;

            // Pause playback during scrubbing to prevent lag when releasing
            if (_wasPlayingBeforeScrubbing)
            {
                _vlcPlayer.Pause();
            }
        }
        else if (_mediaPlayer != null)
        {
            _wasPlayingBeforeScrubbing = _mediaPlayer.PlaybackSession.PlaybackState == Windows.Media.Playback.MediaPlaybackState.Playing;
            if (_wasPlayingBeforeScrubbing)
            {
                _mediaPlayer.Pause();
            }
        }

        // Update preview when user starts dragging
        UpdateCurrentTimeAndSeekTheVideoPreview();
    }

    private void TimelineSlider_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_isClosing)
            return;

        // Handle case where user drags into slider already pressed
        // Check if left button is pressed
        if (e.GetCurrentPoint(TimelineSlider).Properties.IsLeftButtonPressed && !_isSeekingTimeline)
        {
            _isSeekingTimeline = true;
            _wasPlayingBeforeScrubbing = false;

            if (_vlcPlayer != null)
            {
                // Capture playing state BEFORE pausing
                _wasPlayingBeforeScrubbing = _vlcPlayer.IsPlaying && !_vlcPlayer.IsPaused;

                // Pause playback during scrubbing
                if (_wasPlayingBeforeScrubbing)
                {
                    _vlcPlayer.Pause();
                }
            }
            else if (_mediaPlayer != null)
            {
                _wasPlayingBeforeScrubbing = _mediaPlayer.PlaybackSession.PlaybackState == Windows.Media.Playback.MediaPlaybackState.Playing;
                if (_wasPlayingBeforeScrubbing)
                {
                    _mediaPlayer.Pause();
                }
            }
        }
    }

    private void TimelineSlider_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_isClosing)
            return;

        _isSeekingTimeline = false;

        // Stop throttle timer when scrubbing completes
        if (_scrubbingThrottleTimer != null && _scrubbingThrottleTimer.IsEnabled)
        {
            _scrubbingThrottleTimer.Stop();
        }

        // Ensure final position is seeked when scrubbing completes
        if (_currentVideo != null && TimelineSlider != null)
        {
            var position = TimeSpan.FromMilliseconds(TimelineSlider.Value);
            // A full seek on release makes the final frame match the slider even if the
            // throttle's pending position was never flushed. The audio-only player is
            // seeked here too, once the scrub or click ends.
            SeekToPosition(position);
            if (_vlcPlayer == null)
                SeekToTimelinePosition();
        }

        // Clear pending seek position
        _pendingSeekPosition = TimeSpan.Zero;

        // Resume playback if it was playing before scrubbing
        if (_wasPlayingBeforeScrubbing)
        {
            if (_vlcPlayer != null)
            {
                _vlcPlayer.Resume();
            }
            else if (_mediaPlayer != null)
            {
                _mediaPlayer.Play();
            }
            UpdatePlayPauseButton();
        }

        // The flag is cleared after use so a later release without a matching press can't
        // resume playback.
        _wasPlayingBeforeScrubbing = false;
    }

    private void TimelineSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_isClosing)
            return;

        if (_currentVideo == null)
            return;

        var position = TimeSpan.FromMilliseconds(e.NewValue);

        // If slider value changed externally during playback, ignore it (don't cause lag)
        // Only handle seeking when user is actually scrubbing
        if (_isSeekingTimeline)
        {
            // Update time display immediately for smooth UI feedback using complete position data
            UpdateTimeDisplay(position);

            if (CurrentTimeText != null)
            {
                CurrentTimeText.Text = FormatTimeSpan(position);
            }

            if (CurrentFrameText != null)
            {
                double frame = Math.Round(position.TotalSeconds * _currentVideo.FrameRate);
                int displayFrame = (int)frame + 1; // Match preview frame counter
                CurrentFrameText.Text = $"Frame: {displayFrame}";
            }

            // Track pending seek position for throttling
            // The throttle timer will handle periodic updates if needed
            _pendingSeekPosition = position;

            // Only seek immediately when the throttle timer is not yet running
            // Subsequent value changes are tracked in pending position and throttled
            if (_scrubbingThrottleTimer != null && !_scrubbingThrottleTimer.IsEnabled)
            {
                // Start throttle timer and do initial seek immediately
                _scrubbingThrottleTimer.Start();
                SeekToPositionDuringScrubbingInternal(position);
            }
            // Otherwise, just update UI (position stored in pending) - throttle timer will handle seeking
        }
        // Note: We don't seek when value changes externally (during playback)
        // This prevents timeline slider updates from causing playback lag
    }

    /// <summary>
    /// Throttle timer tick handler - fires periodically during scrubbing to update frame if needed.
    /// This provides smooth scrubbing without overwhelming the player with seek operations.
    /// </summary>
    private void ScrubbingThrottleTimer_Tick(object? sender, object e)
    {
        if (_isClosing)
            return;

        // Only seek if we have a pending position update that hasn't been processed
        if (_pendingSeekPosition != TimeSpan.Zero && _vlcPlayer != null && _currentVideo != null)
        {
            SeekToPositionDuringScrubbingInternal(_pendingSeekPosition);
            // The pending value is cleared after seeking so an idle tick doesn't repeat the
            // same seek.
            _pendingSeekPosition = TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Lightweight seek method for FFmpeg player during scrubbing.
    /// Seeks directly without issuing play/pause commands to prevent lag.
    /// </summary>
    private void SeekToPositionDuringScrubbingInternal(TimeSpan position)
    {
        if (_isClosing || _vlcPlayer == null || _currentVideo == null)
            return;

        try
        {
            // FFmpeg player - seek by milliseconds directly
            long milliseconds = (long)position.TotalMilliseconds;
            _vlcPlayer.SeekToTimeMs(milliseconds);
            _currentPosition = position;
        }
        catch (Exception)
        {
            // Silently ignore seek errors during scrubbing
        }
    }

    private void SeekToPosition(TimeSpan position)
    {
        if (_isClosing || _currentVideo == null || _vlcPlayer == null)
            return;

        try
        {
            // FFmpeg player - seek by milliseconds directly
            long milliseconds = (long)position.TotalMilliseconds;
            _vlcPlayer.SeekToTimeMs(milliseconds);
            _currentPosition = position;

            // Update displays with complete position data
            UpdateTimeDisplay(position);

            if (CurrentTimeText != null)
            {
                CurrentTimeText.Text = FormatTimeSpan(position);
            }

            if (CurrentFrameText != null)
            {
                double currentFrame = Math.Round(position.TotalSeconds * _currentVideo.FrameRate);
                int displayFrame = (int)currentFrame + 1; // Match preview's display (frame 0 = display frame 1)
                CurrentFrameText.Text = $"Frame: {displayFrame}";
            }
        }
        catch (Exception)
        {
            // Silently ignore seek errors
        }
    }
}
