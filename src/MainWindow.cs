/*
 * Drives playback navigation and trim input for the editor window. Frame stepping runs on a
 * VLC-based player: a short press steps one frame, and a held press starts a long-press timer that
 * switches to a repeating step timer, with _frameStepDirection, _isPointerPressed and
 * _wasLongPress shared between the pointer, click and timer handlers. One-second stepping,
 * rewinding and seeking from the timeline go through a MediaPlayer, or through VLC when one
 * exists. Trim start and stop can be typed as 1-based frame numbers or as times; both are stored
 * in _trimStartTime and _trimStopTime. Closing the window sets _isClosing, stops timers, releases
 * both players and ends the process.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Media.Core;
using Windows.Media.Playback;

using AudioVideoEditor.Models;
using AudioVideoEditor.Services;

using WinRT.Interop;

namespace AudioVideoEditor
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// The slider value is read as milliseconds. The VLC-based player takes priority, and
        /// MediaPlayer is used only when no VLC player exists.
        /// </summary>
        private void SeekToTimelinePosition()
        {
            // Because _currentPosition is updated together with the seek, the one-second step
            // buttons begin from the position picked on the timeline.
            var newPosition = TimeSpan.FromMilliseconds(TimelineSlider.Value);

            if (_vlcPlayer != null)
            {
                _vlcPlayer.Seek(newPosition);
                _currentPosition = newPosition;
                return;
            }

            if (_mediaPlayer?.PlaybackSession != null)
            {
                _mediaPlayer.PlaybackSession.Position = newPosition;
                _currentPosition = newPosition;
            }
        }

        /// <summary>
        /// Each tick moves one frame in the held direction. It stops the timer itself once the
        /// direction is cleared or the video or player is gone, and returns early during shutdown
        /// so no step runs against released players.
        /// </summary>
        private void ContinuousFrameStepTimer_Tick(object sender, object e)
        {
            if (_isClosing)
            {
                return;
            }

            if (_frameStepDirection == 0 || _currentVideo == null || _vlcPlayer == null)
            {
                StopContinuousFrameStepping();
                return;
            }

            if (_frameStepDirection < 0)
            {
                StepPreviousFrameInternal();
            }
            else if (_frameStepDirection > 0)
            {
                StepNextFrameInternal();
            }
        }

        /// <summary>
        /// Saves the direction before starting the timer, so the first tick already knows which way
        /// to step; a timer that is already running is left as it is.
        /// </summary>
        private void StartContinuousFrameStepping(int direction)
        {
            _frameStepDirection = direction;
            if (_continuousFrameStepTimer != null && !_continuousFrameStepTimer.IsEnabled)
            {
                _continuousFrameStepTimer.Start();
            }
        }

        /// <summary>
        /// Resetting the direction to 0 also stops a tick that is already queued, because
        /// ContinuousFrameStepTimer_Tick treats 0 as a signal to stop.
        /// </summary>
        private void StopContinuousFrameStepping()
        {
            _frameStepDirection = 0;
            if (_continuousFrameStepTimer != null && _continuousFrameStepTimer.IsEnabled)
            {
                _continuousFrameStepTimer.Stop();
            }
        }

        /// <summary>
        /// Starts from the slider value in milliseconds rather than the player position, so rapid
        /// steps build on each other even before a seek finishes.
        /// </summary>
        private void StepPreviousFrameInternal()
        {
            if (_currentVideo == null || _vlcPlayer == null) return;
            var currentTime = TimelineSlider != null ? TimeSpan.FromMilliseconds(TimelineSlider.Value) : TimeSpan.Zero;
            // One frame lasts 1/FrameRate seconds, which is 40 ms at 25 fps.
            var frameDuration = TimeSpan.FromSeconds(1.0 / _currentVideo.FrameRate);
            var newTime = currentTime - frameDuration;
            // When a step would pass zero, stepping stops and the position stays where it is, so
            // the first frame is never overshot.
            if (newTime < TimeSpan.Zero)
            {
                newTime = TimeSpan.Zero;
                StopContinuousFrameStepping();
                return;
            }
            if (TimelineSlider != null)
            {
                // The handler is detached while the slider is moved in code, so the slider's own
                // ValueChanged logic does not also seek; SeekToPosition then does the single seek.
                TimelineSlider.ValueChanged -= TimelineSlider_ValueChanged;
                TimelineSlider.Value = newTime.TotalMilliseconds;
                TimelineSlider.ValueChanged += TimelineSlider_ValueChanged;
            }
            SeekToPosition(newTime);
        }

        /// <summary>
        /// Mirrors StepPreviousFrameInternal: it adds one frame and stops at the video's Duration.
        /// </summary>
        private void StepNextFrameInternal()
        {
            if (_currentVideo == null || _vlcPlayer == null) return;
            var currentTime = TimelineSlider != null ? TimeSpan.FromMilliseconds(TimelineSlider.Value) : TimeSpan.Zero;
            var frameDuration = TimeSpan.FromSeconds(1.0 / _currentVideo.FrameRate);
            var newTime = currentTime + frameDuration;
            // A step that would pass the end stops stepping and leaves the position unchanged.
            if (newTime > _currentVideo.Duration)
            {
                newTime = _currentVideo.Duration;
                StopContinuousFrameStepping();
                return;
            }
            if (TimelineSlider != null)
            {
                TimelineSlider.ValueChanged -= TimelineSlider_ValueChanged;
                TimelineSlider.Value = newTime.TotalMilliseconds;
                TimelineSlider.ValueChanged += TimelineSlider_ValueChanged;
            }
            SeekToPosition(newTime);
        }

        /// <summary>
        /// A Click that follows a long press only clears _wasLongPress, so the repeated stepping is
        /// not followed by one extra frame.
        /// </summary>
        private void PreviousFrame_Click(object sender, RoutedEventArgs e)
        {
            if (_wasLongPress)
            {
                _wasLongPress = false;
                return;
            }

            if (_currentVideo == null || _vlcPlayer == null) return;
            // Playback is paused first, so the single step lands on a still frame, and the
            // play/pause button is then updated to match.
            if (_vlcPlayer.IsPlaying && !_vlcPlayer.IsPaused)
            {
                _vlcPlayer.Pause();
            }
            StepPreviousFrameInternal();
            UpdatePlayPauseButton();
        }

        /// <summary>
        /// Fires once after the press delay and stops itself. Repeating steps start only if the
        /// button is still held and no release or cancel has cleared the direction.
        /// </summary>
        private void LongPressDetectionTimer_Tick(object sender, object e)
        {
            if (_isClosing)
            {
                return;
            }

            _longPressDetectionTimer?.Stop();
            if (_isPointerPressed && _frameStepDirection != 0)
            {
                _wasLongPress = true;
                _continuousFrameStepTimer?.Start();
            }
        }

        /// <summary>
        /// Captures the pointer so the release still reaches this button when the pointer moves off
        /// it, pauses playback, and starts the long-press timer; a quick release stops that timer
        /// before it fires.
        /// </summary>
        private void PreviousFrameButton_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            _isPointerPressed = true;
            _wasLongPress = false;
            _frameStepDirection = -1;
            if (sender is Microsoft.UI.Xaml.Controls.Button b)
                b.CapturePointer(e.Pointer);
            if (_vlcPlayer != null && _vlcPlayer.IsPlaying && !_vlcPlayer.IsPaused)
            {
                _vlcPlayer.Pause();
            }
            _longPressDetectionTimer?.Start();
        }

        /// <summary>
        /// Stops both timers and clears the direction. _wasLongPress stays set so the following
        /// Click can skip its step.
        /// </summary>
        private void PreviousFrameButton_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            _isPointerPressed = false;
            _longPressDetectionTimer?.Stop();
            StopContinuousFrameStepping();
            if (sender is Microsoft.UI.Xaml.Controls.Button b)
                b.ReleasePointerCaptures();
            UpdatePlayPauseButton();
        }

        /// <summary>
        /// A cancel does not produce a Click, so _wasLongPress is cleared here as well, or it would
        /// swallow the next normal click.
        /// </summary>
        private void PreviousFrameButton_PointerCanceled(object sender, PointerRoutedEventArgs e)
        {
            _isPointerPressed = false;
            _wasLongPress = false;
            _longPressDetectionTimer?.Stop();
            StopContinuousFrameStepping();
            if (sender is Microsoft.UI.Xaml.Controls.Button b)
                b.ReleasePointerCaptures();
        }

        /// <summary>
        /// Forward twin of PreviousFrame_Click; it skips once after a long press and otherwise
        /// pauses and steps one frame.
        /// </summary>
        private void NextFrame_Click(object sender, RoutedEventArgs e)
        {
            if (_wasLongPress)
            {
                _wasLongPress = false;
                return;
            }

            if (_currentVideo == null || _vlcPlayer == null) return;
            if (_vlcPlayer.IsPlaying && !_vlcPlayer.IsPaused)
            {
                _vlcPlayer.Pause();
            }
            StepNextFrameInternal();
            UpdatePlayPauseButton();
        }

        /// <summary>
        /// Same as the previous-frame press, with direction +1.
        /// </summary>
        private void NextFrameButton_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            _isPointerPressed = true;
            _wasLongPress = false;
            _frameStepDirection = 1;
            if (sender is Microsoft.UI.Xaml.Controls.Button b)
                b.CapturePointer(e.Pointer);
            if (_vlcPlayer != null && _vlcPlayer.IsPlaying && !_vlcPlayer.IsPaused)
            {
                _vlcPlayer.Pause();
            }
            _longPressDetectionTimer?.Start();
        }

        /// <summary>
        /// Same as the previous-frame release; _wasLongPress is kept for the Click that follows.
        /// </summary>
        private void NextFrameButton_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            _isPointerPressed = false;
            _longPressDetectionTimer?.Stop();
            StopContinuousFrameStepping();
            if (sender is Microsoft.UI.Xaml.Controls.Button b)
                b.ReleasePointerCaptures();
            UpdatePlayPauseButton();
        }

        /// <summary>
        /// Same as the previous-frame cancel, clearing every press flag.
        /// </summary>
        private void NextFrameButton_PointerCanceled(object sender, PointerRoutedEventArgs e)
        {
            _isPointerPressed = false;
            _wasLongPress = false;
            _longPressDetectionTimer?.Stop();
            StopContinuousFrameStepping();
            if (sender is Microsoft.UI.Xaml.Controls.Button b)
                b.ReleasePointerCaptures();
        }

        /// <summary>
        /// Works only with MediaPlayer: it moves one second back from _currentPosition and clamps
        /// at zero, so from 0.4 s it goes to 0.
        /// </summary>
        private void StepBackward_Click(object sender, RoutedEventArgs e)
        {
            if (_mediaPlayer != null)
            {
                var newPosition = _currentPosition - TimeSpan.FromSeconds(1);
                if (newPosition < TimeSpan.Zero)
                    newPosition = TimeSpan.Zero;
                _mediaPlayer.PlaybackSession.Position = newPosition;
                _currentPosition = newPosition;
            }
        }

        /// <summary>
        /// Resets both the MediaPlayer position and _currentPosition to zero, keeping the later
        /// one-second steps in line.
        /// </summary>
        private void Rewind_Click(object sender, RoutedEventArgs e)
        {
            if (_mediaPlayer != null)
            {
                _mediaPlayer.PlaybackSession.Position = TimeSpan.Zero;
                _currentPosition = TimeSpan.Zero;
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (_mediaPlayer != null)
            {
                var newPosition = _currentPosition + TimeSpan.FromSeconds(1);
                // The clamp to NaturalDuration applies only when the duration is known (not zero);
                // otherwise the position can move past the end unchecked.
                if (_mediaPlayer.PlaybackSession.NaturalDuration != TimeSpan.Zero &&
                    newPosition > _mediaPlayer.PlaybackSession.NaturalDuration)
                {
                    newPosition = _mediaPlayer.PlaybackSession.NaturalDuration;
                }
                _mediaPlayer.PlaybackSession.Position = newPosition;
                _currentPosition = newPosition;
            }
        }

        private void Fullscreen_Click(object sender, RoutedEventArgs e)
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
            // The AppWindow is found through the window handle and its WindowId, because the
            // presenter is changed on AppWindow.
            var appWindow = AppWindow.GetFromWindowId(windowId);

            // Overlapped switches to full screen, and any other presenter kind switches back to
            // Overlapped.
            if (appWindow.Presenter.Kind == AppWindowPresenterKind.Overlapped)
            {
                appWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
            }
            else
            {
                appWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
            }
        }
        /// <summary>
        /// Hours come from TotalHours, so they can go above 23: 1:02:03.456 is shown as
        /// "01:02:03.456", and 25 hours as "25:…".
        /// </summary>
        private string FormatTimeSpan(TimeSpan time)
        {
            return $"{(int)time.TotalHours:D2}:{time.Minutes:D2}:{time.Seconds:D2}.{time.Milliseconds:D3}";
        }

        /// <summary>
        /// Any frame number below 1 is treated as frame 1 and maps to zero. With no video or a
        /// frame rate of 0 or less, the result is zero.
        /// </summary>
        private TimeSpan FrameNumberToTime(int frameNumber)
        {
            if (_currentVideo == null || _currentVideo.FrameRate <= 0)
                return TimeSpan.Zero;
            
            // Frame 1 corresponds to 0:00, so subtract 1
            var frameZeroIndexed = frameNumber - 1;
            if (frameZeroIndexed < 0) frameZeroIndexed = 0;
            
            // At 30 fps, frame 31 gives 30 / 30 = 1.0 s, the inverse of TimeToFrameNumber.
            return TimeSpan.FromSeconds(frameZeroIndexed / _currentVideo.FrameRate);
        }

        /// <summary>
        /// Rounds to the nearest frame, so at 30 fps 1.0 s gives round(30) + 1 = 31, and 1.02 s
        /// gives round(30.6) + 1 = 32. With no usable frame rate the result is 1.
        /// </summary>
        private int TimeToFrameNumber(TimeSpan time)
        {
            if (_currentVideo == null || _currentVideo.FrameRate <= 0)
                return 1;
            
            var frame = (int)Math.Round(time.TotalSeconds * _currentVideo.FrameRate) + 1;  // Convert to 1-indexed
            return Math.Max(1, frame);  // Ensure minimum of 1
        }

        /// <summary>
        /// Empty or whitespace text does nothing at all. Input that does not parse, or is below 1,
        /// leaves _trimStartTime unchanged and still calls UpdateTrimUI without marking the project
        /// modified.
        /// </summary>
        private void TrimStartFrameTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_currentVideo == null)
                return;

            if (sender is TextBox textBox && !string.IsNullOrWhiteSpace(textBox.Text))
            {
                try
                {
                    if (int.TryParse(textBox.Text, out int frameNum) && frameNum >= 1)
                    {
                        // The frame number is stored only as a time; it is not checked against the
                        // duration here, since the range is validated only when a selection is
                        // added.
                        var time = FrameNumberToTime(frameNum);
                        _trimStartTime = time;
                        UpdateTrimUI();
                        MarkProjectAsModified();
                    }
                    else
                    {
                        UpdateTrimUI();
                    }
                }
                catch (Exception)
                {
                    UpdateTrimUI();
                }
            }
        }

        /// <summary>
        /// Follows the same rules as the start-frame box, writing _trimStopTime.
        /// </summary>
        private void TrimStopFrameTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_currentVideo == null)
                return;

            if (sender is TextBox textBox && !string.IsNullOrWhiteSpace(textBox.Text))
            {
                try
                {
                    if (int.TryParse(textBox.Text, out int frameNum) && frameNum >= 1)
                    {
                        var time = FrameNumberToTime(frameNum);
                        _trimStopTime = time;
                        UpdateTrimUI();
                        MarkProjectAsModified();
                    }
                    else
                    {
                        UpdateTrimUI();
                    }
                }
                catch (Exception)
                {
                    UpdateTrimUI();
                }
            }
        }

        /// <summary>
        /// Accepts any TimeSpan.TryParse format, such as "00:01:05.5" for 1 min 5.5 s; a bare
        /// number such as "5" is read as days. Start before stop and the duration limit are not
        /// checked here.
        /// </summary>
        private void TrimStartTimeTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_currentVideo == null)
                return;

            if (sender is TextBox textBox && !string.IsNullOrWhiteSpace(textBox.Text))
            {
                try
                {
                    if (TimeSpan.TryParse(textBox.Text, out TimeSpan time))
                    {
                        _trimStartTime = time;
                        UpdateTrimUI();
                        MarkProjectAsModified();
                    }
                    else
                    {
                        UpdateTrimUI();
                    }
                }
                catch (Exception)
                {
                    UpdateTrimUI();
                }
            }
        }

        /// <summary>
        /// Follows the same rules as the start-time box, writing _trimStopTime.
        /// </summary>
        private void TrimStopTimeTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_currentVideo == null)
                return;

            if (sender is TextBox textBox && !string.IsNullOrWhiteSpace(textBox.Text))
            {
                try
                {
                    if (TimeSpan.TryParse(textBox.Text, out TimeSpan time))
                    {
                        _trimStopTime = time;
                        UpdateTrimUI();
                        MarkProjectAsModified();
                    }
                    else
                    {
                        UpdateTrimUI();
                    }
                }
                catch (Exception)
                {
                    UpdateTrimUI();
                }
            }
        }

        /// <summary>
        /// Enter applies the value through the same LostFocus handlers, a segment row's time box
        /// through SegmentTimeTextBox_LostFocus. Passing null args works
        /// because those handlers never read e.
        /// </summary>
        private void TrimTextBox_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                if (sender is TextBox textBox)
                {
                    // Marking the key handled keeps Enter from being processed further by the box
                    // or its parents.
                    e.Handled = true;
                    // Trigger LostFocus to apply the value
                    if (textBox == TrimStartFrameTextBox)
                        TrimStartFrameTextBox_LostFocus(sender, null!);
                    else if (textBox == TrimStopFrameTextBox)
                        TrimStopFrameTextBox_LostFocus(sender, null!);
                    else if (textBox == TrimStartTimeTextBox)
                        TrimStartTimeTextBox_LostFocus(sender, null!);
                    else if (textBox == TrimStopTimeTextBox)
                        TrimStopTimeTextBox_LostFocus(sender, null!);
                    else if (textBox.Tag is TrimSegment)
                        SegmentTimeTextBox_LostFocus(sender, null!);
                }
            }
        }
        /// <summary>
        /// Sets _isClosing first, so timer ticks that still run return at once. It then stops the
        /// timers, detaches the player events before stopping and disposing, and clears the visuals
        /// and the segment list. Each stage has its own try so a failure does not skip the others,
        /// and the finally always calls Environment.Exit(0), even when cleanup throws.
        /// </summary>
        private void MainWindow_Closed(object sender, WindowEventArgs args)
        {
            try
            {
                _isClosing = true;
                _isSeekingTimeline = false;
                _pendingSeekPosition = TimeSpan.Zero;

                StopAllTimers();

                if (_vlcPlayer != null)
                {
                    try
                    {
                        // The events are detached before Stop and Dispose, so no VLC callbacks
                        // reach handlers on a window that is being torn down.
                        _vlcPlayer.FrameReady -= VlcPlayer_FrameReady;
                        _vlcPlayer.PositionChanged -= VlcPlayer_PositionChanged;
                        _vlcPlayer.PlaybackEnded -= VlcPlayer_PlaybackEnded;
                        _vlcPlayer.ErrorOccurred -= VlcPlayer_ErrorOccurred;
                        _vlcPlayer.MediaPaused -= VlcPlayer_MediaPaused;
                        _vlcPlayer.MediaStopped -= VlcPlayer_MediaStopped;
                        _vlcPlayer.MediaPlaying -= VlcPlayer_MediaPlaying;

                        if (_vlcPlayer.IsPlaying)
                        {
                            _vlcPlayer.Stop();
                        }

                        _vlcPlayer.Dispose();
                        _vlcPlayer = null;
                    }
                    catch (Exception)
                    {
                        // The field is cleared even when cleanup throws, so later code sees no
                        // player.
                        _vlcPlayer = null;
                    }
                }

                if (_mediaPlayer != null)
                {
                    try
                    {
                        _mediaPlayer.MediaOpened -= MediaPlayer_MediaOpened;
                        _mediaPlayer.MediaFailed -= MediaPlayer_MediaFailed;

                        if (_mediaPlayer.PlaybackSession != null)
                        {
                            _mediaPlayer.PlaybackSession.PlaybackStateChanged -= PlaybackSession_PlaybackStateChanged;
                        }

                        // The MediaPlayer is paused and its Source cleared before Dispose, and the
                        // PlaybackSession handler is detached only when a session exists.
                        _mediaPlayer.Pause();
                        _mediaPlayer.Source = null;
                        _mediaPlayer.Dispose();
                        _mediaPlayer = null;
                    }
                    catch (Exception)
                    {
                        _mediaPlayer = null;
                    }
                }

                try
                {
                    if (VideoPreviewImage != null)
                    {
                        VideoPreviewImage.Source = null;
                    }

                    if (TimelineCanvas != null)
                    {
                        TimelineCanvas.Children.Clear();
                    }

                    _videoFrame = null;
                }
                catch (Exception)
                {
                }

                try
                {
                    if (BatchSegmentsListView != null)
                    {
                        BatchSegmentsListView.ItemsSource = null;
                    }
                    _batchSegments.Clear();
                }
                catch (Exception)
                {
                }

                StopPreviewMode();
            }
            catch (Exception)
            {
            }
            finally
            {
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Each timer is stopped, its Tick handler detached and its field set to null, each in its
        /// own try, so one failure does not leave later timers running. Once nulled, the ?. and
        /// null checks elsewhere make Start and Stop calls no-ops.
        /// </summary>
        private void StopAllTimers()
        {
            try
            {
                if (_positionUpdateTimer != null)
                {
                    try
                    {
                        _positionUpdateTimer.Stop();
                        _positionUpdateTimer.Tick -= PositionUpdateTimer_Tick;
                        _positionUpdateTimer = null;
                    }
                    catch (Exception) { }
                }

                if (_scrubbingThrottleTimer != null)
                {
                    try
                    {
                        _scrubbingThrottleTimer.Stop();
                        _scrubbingThrottleTimer.Tick -= ScrubbingThrottleTimer_Tick;
                        _scrubbingThrottleTimer = null;
                    }
                    catch (Exception) { }
                }

                if (_continuousFrameStepTimer != null)
                {
                    try
                    {
                        _continuousFrameStepTimer.Stop();
                        _continuousFrameStepTimer.Tick -= ContinuousFrameStepTimer_Tick;
                        _continuousFrameStepTimer = null;
                    }
                    catch (Exception) { }
                }

                if (_longPressDetectionTimer != null)
                {
                    try
                    {
                        _longPressDetectionTimer.Stop();
                        _longPressDetectionTimer.Tick -= LongPressDetectionTimer_Tick;
                        _longPressDetectionTimer = null;
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Strips every non-digit rather than rejecting the change, so "12a3" becomes "123". The
        /// caret is clamped to the new length. Setting Text raises this event again, but the
        /// cleaned text then matches and nothing more happens.
        /// </summary>
        private void FrameToTextBox_TextChanging(TextBox sender, TextBoxTextChangingEventArgs args)
        {
            // Allow only digits in frame text boxes
            if (!string.IsNullOrEmpty(sender.Text))
            {
                if (!System.Text.RegularExpressions.Regex.IsMatch(sender.Text, @"^\d*$"))
                {
                    var selectionStart = sender.SelectionStart;
                    sender.Text = System.Text.RegularExpressions.Regex.Replace(sender.Text, @"[^\d]", "");
                    sender.SelectionStart = Math.Min(selectionStart, sender.Text.Length);
                }
            }
        }

        /// <summary>
        /// Same digit filter as FrameToTextBox_TextChanging.
        /// </summary>
        private void FrameFromTextBox_TextChanging(TextBox sender, TextBoxTextChangingEventArgs args)
        {
            // Allow only digits in frame text boxes
            if (!string.IsNullOrEmpty(sender.Text))
            {
                if (!System.Text.RegularExpressions.Regex.IsMatch(sender.Text, @"^\d*$"))
                {
                    var selectionStart = sender.SelectionStart;
                    sender.Text = System.Text.RegularExpressions.Regex.Replace(sender.Text, @"[^\d]", "");
                    sender.SelectionStart = Math.Min(selectionStart, sender.Text.Length);
                }
            }
        }
        /// <summary>
        /// The VLC path mutes by setting volume 0 and restores _volumeBeforeMute, and it does this
        /// only when the media has audio. The MediaPlayer path uses IsMuted. Both save the volume
        /// in _volumeBeforeMute when muting.
        /// </summary>
        private void ToggleSound_Click(object sender, RoutedEventArgs e)
        {
            // Toggle mute state
            _isMuted = !_isMuted;
            
            // _isMuted flips even when there is no player or no audio, so the icon always follows
            // the flag. On VLC without audio the volume is left untouched.
            if (_vlcPlayer != null && _vlcPlayer.HasAudio)
            {
                if (_isMuted)
                {
                    _volumeBeforeMute = _vlcPlayer.GetVolume();
                    _vlcPlayer.SetVolume(0f);
                }
                else
                {
                    // Restore to previous volume
                    _vlcPlayer.SetVolume((float)_volumeBeforeMute);
                }
            }
            
            if (_mediaPlayer != null)
            {
                if (_isMuted)
                {
                    _volumeBeforeMute = _mediaPlayer.Volume;
                    _mediaPlayer.IsMuted = true;
                }
                else
                {
                    _mediaPlayer.IsMuted = false;
                }
            }
            
            // Update sound icon based on mute state
            UpdateSoundIcon();
        }

        /// <summary>
        /// Calls from other threads are re-queued onto the window's DispatcherQueue, because the
        /// glyph may be set only on the UI thread. If SoundIcon does not exist yet, nothing is
        /// done.
        /// </summary>
        private void UpdateSoundIcon()
        {
            if (!DispatcherQueue.HasThreadAccess)
            {
                DispatcherQueue.TryEnqueue(() => UpdateSoundIcon());
                return;
            }

            if (SoundIcon == null)
            {
                return;
            }

            try
            {
                // VolumeOn icon: E767, VolumeMute icon: E74F
                SoundIcon.Glyph = _isMuted ? "\uE74F" : "\uE767";
            }
            catch (Exception)
            {
            }
        }
    }
}
