using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AudioVideoEditor.Models;
using AudioVideoEditor.Services;
using LibVLCSharp.Shared;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.Appointments;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.Search;
using Windows.Foundation;
using Windows.Management.Deployment;
using Windows.Media;
using Windows.Media.Core;
using Windows.Networking;
using Windows.Networking.BackgroundTransfer;
using Windows.System;
using Windows.UI;
using Windows.UI.Composition;
using Windows.UI.Text;
using Windows.UI.ViewManagement;
using Windows.UI.WindowManagement;
using Windows.Web.Http;
using WinRT.Interop;
using Path = System.IO.Path;

namespace AudioVideoEditor;

public sealed partial class MainWindow : Window
{
    private void RenderTimelineTicks()
    {
        // Full timeline redraw: removes the bar's children (top < 20) and rebuilds background,
        // segments, selection border and ticks, leaving the labels at top 80 to
        // RenderTimelineLabels. Returns early while closing or before a video and slider exist.
        if (_isClosing || TimelineCanvas == null || _currentVideo == null || TimelineSlider == null)
            return;

        try
        {
            // Clear any existing timeline elements (keeping only our content if needed)
            var childrenToRemove = TimelineCanvas.Children.Where(child => Canvas.GetTop(child) < 20).ToList();
            foreach (var child in childrenToRemove)
            {
                TimelineCanvas.Children.Remove(child);
            }

            // Calculate dimensions
            var canvasWidth = TimelineCanvas.ActualWidth;
            // The 20 px bar height must stay below the top-of-80 label row, or one redraw pass
            // would remove the other pass's elements.
            var timelineHeight = 20; // Height reserved for timeline

            if (canvasWidth <= 0 || timelineHeight <= 0)
                return;

            // Calculate timeline positions
            var timelineMin = TimelineSlider.Minimum;
            // Only the range is used for x positions; the minimum is not subtracted. Positions are
            // right only while the slider minimum is 0.
            var timelineRange = TimelineSlider.Maximum - timelineMin;

            // A range of zero or less would divide by zero below, so nothing is drawn.
            if (timelineRange <= 0)
                return;

            // Draw background for the entire timeline
            var backgroundRect = new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Width = canvasWidth,
                Height = timelineHeight,
                Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 68, 76, 99)), // Same as other blocks
                RadiusX = 2,
                RadiusY = 2,
                Tag = "VideoBackground" // Mark it as the background block
            };
            Canvas.SetLeft(backgroundRect, 0);
            Canvas.SetTop(backgroundRect, 0);

            // Set tooltip for the background block
            ToolTipService.SetToolTip(backgroundRect, $"Full Video\nDuration: {FormatTimeSpan(_currentVideo.Duration)}");

            // Set up pointer events for the background block
            // This will deselect any selected segment when clicking on background
            backgroundRect.PointerPressed += (s, e) =>
            {
                // Deselect segment when clicking on background
                BatchSegmentsListView.SelectedItem = null;
                // Setting -1 clears the editing id together with the list selection, so the white
                // selection border is dropped on the redraw below.
                _currentlyEditingSegmentId = -1;
                // Redraws from inside a handler on one of the children being replaced. That child
                // is detached, but the event has already been delivered.
                RenderTimelineTicks();

                e.Handled = true;
            };

            TimelineCanvas.Children.Add(backgroundRect);

            // Draw segments
            var segmentIndex = 0;
            foreach (var segment in _batchSegments)
            {
                var startMs = segment.StartTime.TotalMilliseconds;
                var stopMs = segment.StopTime.TotalMilliseconds;

                // The slider range is treated as milliseconds. For example, a 120000 ms range on
                // an 800 px canvas puts a segment starting at 30 s at x = 200.
                var x = (startMs / timelineRange) * canvasWidth;
                var segmentWidth = ((stopMs / timelineRange) * canvasWidth) - x;

                // Segments narrower than one pixel are skipped. No rectangle, context menu or
                // selection border is made for them, so they cannot be clicked on the timeline.
                if (segmentWidth < 1)
                    continue; // Too small to display

                // Draw segment rectangle using segment color
                var segmentColor = segment.Color;

                var segmentRect = new Microsoft.UI.Xaml.Shapes.Rectangle
                {
                    Width = segmentWidth,
                    Height = timelineHeight,
                    Fill = new SolidColorBrush(segmentColor),
                    Opacity = 0.7,
                    RadiusX = 2,
                    RadiusY = 2,
                    Tag = segment
                };

                Canvas.SetLeft(segmentRect, x);
                Canvas.SetTop(segmentRect, 0);

                // Add tooltip
                ToolTipService.SetToolTip(segmentRect,
                    $"Segment #{segment.Id}\n" +
                    $"{FormatTimeSpan(segment.StartTime)} → {FormatTimeSpan(segment.StopTime)}\n" +
                    $"Duration: {FormatTimeSpan(segment.Duration)}");

                // Handle pointer events (click) with event bubbling control
                segmentRect.PointerPressed += (s, e) =>
                {
                    // Any exception in this handler is swallowed, so a failed selection leaves the
                    // event unhandled.
                    try
                    {
                        var point = e.GetCurrentPoint(segmentRect);
                        var isLeftClick = point.Properties.IsLeftButtonPressed;
                        var isRightClick = point.Properties.IsRightButtonPressed;

                        var sender = s as Microsoft.UI.Xaml.Shapes.Rectangle;
                        if (sender is null)
                            return;

                        // The segment is read from the rectangle's Tag, not from the loop
                        // variable, so the handler acts on whatever object the Tag holds.
                        var segmentData = sender.Tag as TrimSegment;

                        if (segmentData is not null)
                        {
                            // Select the segment
                            BatchSegmentsListView.SelectedItem = segmentData;
                            // This sets only the id and the list selection. No redraw happens
                            // here, so the white border moves on the next RenderTimelineTicks
                            // call.
                            _currentlyEditingSegmentId = segmentData.Id;

                            // Handle left-click with bubbling
                            if (isLeftClick)
                            {
                                // Stop bubbling - don't let background handler deselect
                                e.Handled = true;
                            }
                            else if (isRightClick)
                            {
                                // For right-click, let it bubble normally for context menu
                            }
                            else
                            {
                                // Other buttons (middle, X1, X2, etc.) stop bubbling too
                                e.Handled = true;
                            }
                        }
                    }
                    catch
                    {
                    }
                };

                // Add context menu for the segment
                var menu = new MenuFlyout();

                // Preview menu item
                var previewItem = new MenuFlyoutItem
                {
                    Text = "Preview Segment",
                    Icon = new SymbolIcon(Symbol.Play),
                    Tag = segment
                };
                // Every menu item carries the segment in its Tag. The shared click handlers have
                // only the sender to tell which segment was picked.
                previewItem.Click += TimelineSegment_PreviewClick;
                menu.Items.Add(previewItem);

                // Separator
                menu.Items.Add(new MenuFlyoutSeparator());

                // Delete menu item
                var deleteItem = new MenuFlyoutItem
                {
                    Text = "Delete Segment",
                    Icon = new SymbolIcon(Symbol.Delete),
                    Tag = segment
                };
                deleteItem.Click += TimelineSegment_DeleteClick;
                menu.Items.Add(deleteItem);

                // Separator
                menu.Items.Add(new MenuFlyoutSeparator());

                // Edit start time
                var editStartItem = new MenuFlyoutItem
                {
                    Text = "Edit Start Time",
                    Icon = new SymbolIcon(Symbol.Edit),
                    Tag = segment
                };
                editStartItem.Click += TimelineSegment_EditStartClick;
                menu.Items.Add(editStartItem);

                // Edit stop time
                var editStopItem = new MenuFlyoutItem
                {
                    Text = "Edit Stop Time",
                    Icon = new SymbolIcon(Symbol.Edit),
                    Tag = segment
                };
                editStopItem.Click += TimelineSegment_EditStopClick;
                menu.Items.Add(editStopItem);

                // Attach the flyout to segment rect
                segmentRect.ContextFlyout = menu;

                // The segment is added after the background, so it sits above it and gets the
                // pointer press first.
                TimelineCanvas.Children.Add(segmentRect);
                // Counts the drawn segments, which can be fewer than _batchSegments when tiny ones
                // are skipped.
                segmentIndex++;

                // Highlight selected segment with white border
                if (GetSelectedSegment() == segment)
                {
                    // The border is a separate rectangle drawn over the segment with the same x
                    // and width. Hit testing is off so clicks still reach the segment.
                    var whiteBorder = new Microsoft.UI.Xaml.Shapes.Rectangle
                    {
                        Width = segmentWidth,
                        Height = timelineHeight,
                        Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)), // Transparent fill
                        Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255)), // White border
                        StrokeThickness = 2,
                        RadiusX = 2,
                        RadiusY = 2,
                        IsHitTestVisible = false // Don't intercept events (events go to segment below)
                    };

                    Canvas.SetLeft(whiteBorder, x);
                    Canvas.SetTop(whiteBorder, 0);
                    TimelineCanvas.Children.Add(whiteBorder);
                }
            }

            // Draw tick marks only - no text labels
            var tickInterval = CalculateOptimalTickInterval(_currentVideo.Duration);

            // Calculate tick count based on video duration
            var totalSeconds = (int)Math.Ceiling(_currentVideo.Duration.TotalSeconds);
            // Integer division: the +1 counts the tick at 0 s. For example, 125 s with a 30 s
            // interval gives 125 / 30 + 1 = 5 ticks, at 0, 30, 60, 90 and 120 s.
            var tickCount = (totalSeconds / tickInterval) + 1; // +1 for first tick

            var tickIndex = 0;
            // The second condition stops any tick past the rounded-up duration.
            for (int i = 0; i < tickCount && (i * tickInterval) <= totalSeconds; i++)
            {
                var timeInSeconds = i * tickInterval;
                // Seconds become milliseconds to match the slider's millisecond range used for the
                // segments.
                var timeMs = timeInSeconds * 1000.0; // Convert seconds to milliseconds for positioning
                var x = (timeMs / timelineRange) * canvasWidth;

                // Tick line
                var tick = new Line
                {
                    X1 = x,
                    Y1 = 0,
                    X2 = x,
                    Y2 = timelineHeight,
                    Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(153, 255, 255, 255)),
                    StrokeThickness = 1
                };
                TimelineCanvas.Children.Add(tick);

                tickIndex++;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Redraws only the time labels (top &gt;= 80). It must use the same interval and x mapping as
    /// RenderTimelineTicks so each label sits under its tick.
    /// </summary>
    private void RenderTimelineLabels()
    {
        // Unlike the tick pass, this does not check _isClosing.
        if (TimelineCanvas == null || _currentVideo == null || TimelineSlider == null)
            return;

        try
        {
            // Clear only labels (tops >= 80)
            var childrenToRemove = TimelineCanvas.Children.Where(child => Canvas.GetTop(child) >= 80).ToList();
            foreach (var child in childrenToRemove)
            {
                TimelineCanvas.Children.Remove(child);
            }

            // Get canvas width
            var canvasWidth = TimelineCanvas.ActualWidth;
            if (canvasWidth <= 0)
                return;

            // Calculate tick interval
            var tickInterval = CalculateOptimalTickInterval(_currentVideo.Duration);

            // Calculate tick count
            var totalSeconds = (int)Math.Ceiling(_currentVideo.Duration.TotalSeconds);
            var tickCount = (totalSeconds / tickInterval) + 1;

            // Calculate timeline positions
            var timelineMin = TimelineSlider.Minimum;
            // No guard for a zero or negative range here. Division then gives Infinity or NaN
            // positions, and Math.Max/Min below pull them back into the canvas.
            var timelineRange = TimelineSlider.Maximum - timelineMin;

            // Draw time labels under ticks
            for (int i = 0; i < tickCount && (i * tickInterval) <= totalSeconds; i++)
            {
                var timeInSeconds = i * tickInterval;
                var timeSpan = TimeSpan.FromSeconds(timeInSeconds);
                var timeMs = timeInSeconds * 1000.0;
                var x = (timeMs / timelineRange) * canvasWidth;

                // Format time based on tick interval for clarity
                string timeText;
                // Intervals of an hour or more show h:mm:ss. Smaller intervals use total minutes,
                // so 3725 s shows as 62:05.
                if (tickInterval >= 3600) // 1 hour or more
                {
                    timeText = $"{(int)timeSpan.TotalHours:D1}:{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}";
                }
                else if (tickInterval >= 60) // 1 minute or more
                {
                    timeText = $"{(int)timeSpan.TotalMinutes:D2}:{timeSpan.Seconds:D2}";
                }
                else // Less than a minute
                {
                    timeText = $"{(int)timeSpan.TotalMinutes:D2}:{timeSpan.Seconds:D2}";
                }

                var timeLabelControl = new TextBlock
                {
                    Text = timeText,
                    FontSize = 11,
                    Opacity = 0.9,
                    FontFamily = new FontFamily("Consolas"),
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(230, 255, 255, 255))
                };

                // Center the time text under the tick
                timeLabelControl.Measure(new Windows.Foundation.Size(
                    double.PositiveInfinity,
                    double.PositiveInfinity
                ));
                // Measure with unbounded size runs before the label is in the tree, so the text
                // width is known for centering.
                var textWidth = timeLabelControl.DesiredSize.Width;
                // For example, a label 40 px wide under a tick at x = 10 gives -10, which the
                // clamp below raises to 0.
                var textX = x - (textWidth / 2);

                // Keep within canvas bounds
                textX = Math.Max(0, Math.Min(textX, canvasWidth - textWidth));

                // Position below the timeline (at y=80)
                Canvas.SetLeft(timeLabelControl, textX);
                Canvas.SetTop(timeLabelControl, 80); // Positioned under the timeline bar

                TimelineCanvas.Children.Add(timeLabelControl);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Can be called from any thread. Off the UI thread it re-queues itself with the same position
    /// and returns.
    /// </summary>
    private void UpdateTimeDisplay(TimeSpan position)
    {
        if (_isClosing || _currentVideo == null)
        {
            return;
        }

        // Ensure UI updates happen on UI thread
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(() => UpdateTimeDisplay(position));
            return;
        }

        if (CurrentTimeFrameText == null)
        {
            return;
        }

        try
        {

            // Calculate frame using video's actual frame rate
            var currentFrame = (int)Math.Round(position.TotalSeconds * _currentVideo.FrameRate) + 1;

            // Current time with frame
            CurrentTimeFrameText.Text = $"Current: {FormatTimeSpan(position)} (Frame {currentFrame})";

            // Playback rate
            var halvedRate = _vlcPlayer != null ?
                _vlcPlayer.GetPlaybackRate().ToString("0.00", CultureInfo.InvariantCulture) :
                "N/A";
            // GetPlaybackRate is formatted with the invariant culture, so the decimal point never
            // changes with the system locale.
            PlaybackRateText.Text = $"Speed: {halvedRate}x";

            // Volume preview
            var previewVolume = _vlcPlayer != null ? (int)Math.Round(_vlcPlayer.GetVolume() * 100, 0) : 0;
            // The player volume is a fraction, so 1.0 shows as 100%.
            VolumeText.Text = $"Volume: {previewVolume}%";
        }
        catch (Exception)
        {
        }
    }

    // ***********************
    //  Project Save/Load
    // ***********************
    /// <summary>
    /// Event handler for Save Project menu item
    /// </summary>
    private async void SaveProject_Click(object sender, RoutedEventArgs e)
    {
        if (_currentVideo == null)
        {
            await ShowMessageDialog("Info", "Please load a video file first.");
            return;
        }

        // With no project path yet, a save picker is shown. Otherwise the file is overwritten with
        // no prompt.
        if (string.IsNullOrEmpty(_currentProjectFilePath))
        {
            // No existing project file - save as new
            var savePicker = new Windows.Storage.Pickers.FileSavePicker();
            var hwnd = WindowNative.GetWindowHandle(this);
            // In a desktop WinUI 3 app the picker must be bound to the window handle before it is
            // shown.
            InitializeWithWindow.Initialize(savePicker, hwnd);

            savePicker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary;
            savePicker.SuggestedFileName = !string.IsNullOrEmpty(_currentProject?.ProjectName)
                ? _currentProject.ProjectName
                : "Video Project";

            savePicker.FileTypeChoices.Add("Video Tools Project", new[] { ".vedproj" });

            try
            {
                var file = await savePicker.PickSaveFileAsync();
                if (file != null)
                {
                    // A cancelled picker returns null and nothing is saved.
                    await SaveProjectToFile(file.Path, isNewSave: true);
                }
            }
            catch (Exception ex)
            {
                await ShowMessageDialog("Error", $"Failed to save project: {ex.Message}");
            }
        }
        else
        {
            // Existing project file - save directly
            await SaveProjectToFile(_currentProjectFilePath, isNewSave: false);
        }
    }

    /// <summary>
    /// Copies the editor state into _currentProject and writes it. Only a successful write sets the
    /// path and clears the unsaved flag.
    /// </summary>
    private async Task SaveProjectToFile(string filePath, bool isNewSave)
    {
        try
        {
            // Update project info before saving
            if (string.IsNullOrEmpty(_currentProject.ProjectName) || _currentProject.ProjectName == "Untitled Project")
            {
                // A new or default name is replaced by the file name. For example,
                // "D:\clips\demo.vedproj" becomes "demo".
                _currentProject.ProjectName = Path.GetFileNameWithoutExtension(filePath);
            }

            _currentProject.VideoFilePath = _currentVideo?.FilePath;
            _currentProject.VideoInfo = _currentVideo;
            _currentProject.TrimStartTime = _trimStartTime;
            _currentProject.TrimStopTime = _trimStopTime;
            // ToList stores a snapshot of the list. The segment objects inside it are still shared
            // with the editor.
            _currentProject.BatchSegments = _batchSegments.ToList();
            _currentProject.ExportSettings = _exportSettings;
            _currentProject.CurrentPosition = _currentPosition;

            // Save frame extraction settings
            if (int.TryParse(FrameFromTextBox.Text, out int frameFrom))
            {
                // Text that does not parse leaves the stored value as it was, not zero.
                _currentProject.FrameExtractionFrom = frameFrom;
            }

            if (int.TryParse(FrameToTextBox.Text, out int frameTo))
            {
                _currentProject.FrameExtractionTo = frameTo;
            }

            // Save the project
            bool success = await ProjectManager.SaveProjectAsync(_currentProject, filePath);

            if (success)
            {
                // Set only on success, so after a failed first save the next save still shows the
                // picker.
                _currentProjectFilePath = filePath;
                _hasUnsavedChanges = false;
                UpdateProjectNameDisplay();

                if (isNewSave)
                {
                    // The summary dialog is shown only for a first save to a new file, not for a
                    // direct re-save.
                    await ShowMessageDialog("Project Saved", 
                        $"Project '{Path.GetFileNameWithoutExtension(filePath)}' saved successfully!\n\n" +
                        $"Location: {filePath}\n" +
                        $"Video: {_currentProject.VideoFilePath ?? "None"}\n" +
                        $"Segments: {_currentProject.BatchSegments.Count}\n" +
                        $"Created: {_currentProject.CreatedDate:g}\n" +
                        $"Modified: {_currentProject.LastModifiedDate:g}");
                }
            }
            else
            {
                await ShowMessageDialog("Error", "Failed to save project. Check debug output for details.");
            }
        }
        catch (Exception ex)
        {
            await ShowMessageDialog("Error", $"Failed to save project:\n{ex.Message}");
        }
    }

    /// <summary>
    /// Entry point from outside the window. An unreadable path is reported in a dialog, not thrown.
    /// </summary>
    public async Task LoadProjectFromPath(string path)
    {
        try
        {
            // StorageFile needs a full path; a relative one from the command line is resolved here.
            var file =  await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
            await LoadProject(file);
        }
        catch (Exception ex)
        {
            await ShowMessageDialog("Error", $"Failed to open project: {ex.Message}");
        }
    }

    /// <summary>
    /// Changes made before any video is loaded are not flagged as unsaved.
    /// </summary>
    private void MarkProjectAsModified()
    {
        if (_currentVideo == null)
        {
            return;
        }

        _hasUnsavedChanges = true;
        UpdateProjectNameDisplay();
    }

    /// <summary>
    /// Thread-safe like UpdateTimeDisplay: calls off the UI thread are re-queued. It does nothing
    /// once closing has begun.
    /// </summary>
    private void UpdateProjectNameDisplay()
    {
        // Don't update if window is closing
        if (_isClosing)
        {
            return;
        }

        // Ensure UI updates happen on UI thread
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(() => UpdateProjectNameDisplay());
            return;
        }

        if (ProjectNameText == null)
        {
            return;
        }

        try
        {
            if (_currentVideo == null && !_hasUnsavedChanges)
            {
                // No video loaded and no unsaved changes - clear display
                ProjectNameText.Text = "";
                return;
            }

            // The saved file's name comes first. Only an unsaved project shows its ProjectName.
            var baseName = string.IsNullOrEmpty(_currentProjectFilePath)
                ? _currentProject?.ProjectName ?? "Untitled"
                : Path.GetFileNameWithoutExtension(_currentProjectFilePath);

            // The "*" suffix marks unsaved changes.
            var unsavedIndicator = _hasUnsavedChanges ? "*" : "";
            ProjectNameText.Text = $"Project: {baseName}{unsavedIndicator}";
        }
        catch (Exception)
        {
            // Ignore errors during closing
        }
    }

    private async Task SaveProject(Windows.Storage.StorageFile file)
    {
        await SaveProjectToFile(file.Path, isNewSave: true);
    }

    // ***********************
    //  Exports
    // ***********************

    /// <summary>
    /// Event handler for simple ExportVideo call, which opens export dialog
    /// </summary>
    private async void ExportMenu_Click(object sender, RoutedEventArgs e)
    {
        // Show export format options
        await ShowMessageDialog("Export", "Export menu - select output format and settings");
    }

    /// <summary>
    /// Export current selection as video clip (simple export)
    /// </summary>
    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_currentVideo == null)
        {
            await ShowMessageDialog("Error", "Please load a video file first.");
            return;
        }

        await ExportFullVideo();
    }

    /// <summary>
    /// Updates the disabled/enabled state of playback related UI
    /// components.
    /// </summary>
    /// <param name="enable">
    /// Indicates if the playback UI controls should be enabled or disabled.
    /// </param>
    private void SetEnablePlaybackButtons(bool enable)
    {
        // The preview controls playback on its own, so these buttons are turned off while it runs
        // and back on in StopPreviewMode.
        PlayPauseButton.IsEnabled = enable;
        PreviousFrameButton.IsEnabled = enable;
        NextFrameButton.IsEnabled = enable;
        PlaybackSpeedComboBox.IsEnabled = enable;
    }

    /// <summary>
    /// Begins preview mode, honoring the current export settings without
    /// performing an actual export.
    /// The global volume boost is applied to the player before playback starts.
    /// </summary>
    private async Task StartPreviewMode()
    {
        if (_vlcPlayer == null || _currentVideo == null)
        {
            return;
        }

        // Preview state is reset before the volume and seek. HandlePreviewPosition reads these
        // flags as soon as playback reports a position.
        SetEnablePlaybackButtons(false);
        _currentPreviewSegmentStickerId = 0;
        ExhibitStickerCanvas.Invalidate();
        // The mute state at entry is remembered, so leaving a silenced segment does not unmute a
        // player the user had muted.
        _previewWasMuted = _isMuted;
        _previewAudioSilenced = false;
        _isPreviewPlaying = false;
        _previewSeeking = false;
        _isPreviewMode = true;

        _previewVolume = _exportSettings.VolumeBoostPercent;
        // The global boost percent is passed straight to SetVolume as the starting level; a muted
        // player stays silent.
        _vlcPlayer.SetVolume(_isMuted ? 0f : (float)_previewVolume);

        try
        {
            if (PreviewButtonText != null)
            {
                PreviewButtonText.Text = "STOP";
            }

            if (PreviewButtonIcon != null)
            {
                PreviewButtonIcon.Glyph = "\uE769";
            }
        }
        catch
        {
            // UI update failed, continue anyway
        }

        _vlcPlayer.Pause();
        _vlcPlayer.Seek(TimeSpan.Zero);
        // Short pause after the seek to 0. If preview was stopped while waiting, playback is not
        // restarted.
        await Task.Delay(150);

        if (_vlcPlayer != null && _isPreviewMode)
        {
            _vlcPlayer.Play();
            UpdatePlayPauseButton();
        }
    }

    /// <summary>
    /// Ends preview mode and restores the player to its editor state.
    /// </summary>
    private Task StopPreviewMode()
    {
        if (!_isPreviewMode)
        {
            return Task.CompletedTask;
        }

        _currentPreviewSegmentStickerId = -1;
        ExhibitStickerCanvas.Invalidate();

        // _previewVolume is reset to 1.0 before the checks below, so the "> 1.0" branch further
        // down never runs.
        _previewVolume = 1.0;
        if (_vlcPlayer != null)
        {
            // Restore the editor volume and speed; a muted player stays silent
            _vlcPlayer.SetVolume(_isMuted ? 0f : (float)_previewVolume);
            // The editor's chosen speed replaces any segment or export rate left from preview.
            _vlcPlayer.SetPlaybackRate((float)_playbackSpeed);
            _vlcPlayer.Pause();
            UpdatePlayPauseButton();
        }

        SetEnablePlaybackButtons(true);
        // The flag is cleared only after the player is restored, so late position callbacks during
        // the restore still see preview mode.
        _isPreviewMode = false;
        _previewSeeking = false;

        if (_previewBlackBoxActive)
        {
            if (BlackBoxOverlay != null)
            {
                BlackBoxOverlay.Visibility = Visibility.Collapsed;
            }
            _previewBlackBoxActive = false;
        }

        if (_previewAudioSilenced && _vlcPlayer != null)
        {
            if (!_previewWasMuted)
            {
                // The volume is restored only if the player was not muted when preview began.
                _vlcPlayer.SetVolume(1.0f); // Restore clean audio for editor interactions
            }
            _previewAudioSilenced = false;
        }

        if (_previewVolume > 1.0 && _vlcPlayer != null)
        {
            _vlcPlayer.SetVolume(1.0f); // Restore clean audio for editor interactions
        }

        try
        {
            if (PreviewButtonText != null)
            {
                PreviewButtonText.Text = "PREVIEW";
            }

            if (PreviewButtonIcon != null)
            {
                PreviewButtonIcon.Glyph = "\uE714";
            }
        }
        catch
        {
            // UI update failed, continue anyway
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Updates preview playback while in preview mode, applying the current
    /// video enhancements (volume boost, black box, speed, etc.).
    /// </summary>
    private void HandlePreviewPosition(TrimSegment? segment, TimeSpan position)
    {
        // Called for each position update during preview. segment is the segment under the
        // playhead, or null between segments.
        if (!_isPreviewMode || _vlcPlayer == null)
        {
            return;
        }

        // While seeking past a Trim segment, wait until playback reaches its end
        if (segment != null && segment.SegmentRedactionMode == SegmentRedactionMode.Trim && _previewSeeking && position < segment.StopTime)
        {
            return;
        }

        _previewSeeking = false;

        // Reset all segment state back to video defaults before entering a new segment
        var isBlackBox = false;
        var isMuted = false;
        if (segment != null)
        {
            if (segment.SegmentRedactionMode == SegmentRedactionMode.Trim)
            {
                _previewSeeking = true;
                // Trim segments are skipped by jumping to their stop time. The return leaves
                // volume, overlay and speed as they were until the next update.
                _vlcPlayer.Seek(segment.StopTime);
                return;
            }

            if (segment.SegmentRedactionMode == SegmentRedactionMode.BlackBox)
            {
                isBlackBox = true;
            }

            if (segment.SegmentAudioMode == SegmentAudioMode.Silence)
            {
                isMuted = true;
            }
        }
        
        // Apply segment-specific volume using percentage values with global enhancement
        var currentVolume = segment != null ? segment.VolumeBoostPercent * _exportSettings.VolumeBoostPercent : _exportSettings.VolumeBoostPercent;
        if (_isMuted || isMuted) currentVolume = 0;

        // Apply volume
        if (Math.Abs(currentVolume - _vlcPlayer.GetVolume()) > 0.001)
        {
            _vlcPlayer.SetVolume((float)currentVolume);
        }

        // Handle black box overlay state changes
        if (isBlackBox && !_previewBlackBoxActive)
        {
            if (BlackBoxOverlay != null)
            {
                BlackBoxOverlay.Visibility = Visibility.Visible;
            }
            _previewBlackBoxActive = true;
        }
        else if (!isBlackBox && _previewBlackBoxActive)
        {
            if (BlackBoxOverlay != null)
            {
                BlackBoxOverlay.Visibility = Visibility.Collapsed;
            }
            _previewBlackBoxActive = false;
        }

        // Handle audio mute state changes
        if (isMuted && !_previewAudioSilenced)
        {
            // The volume step above holds a silenced segment at 0 on every update; entering it is
            // recorded here so that leaving it restores the volume.
            _vlcPlayer.SetVolume(0.0f);
            _previewAudioSilenced = true;
        }
        else if (!isMuted && _previewAudioSilenced)
        {
            if (!_previewWasMuted)
            {
                // Leaving a silenced segment restores _previewVolume (the global boost), not the
                // segment volume. The next update then applies the per-segment value.
                _vlcPlayer.SetVolume((float)_previewVolume);
            }
            _previewAudioSilenced = false;
        }

        // Apply playback rate to match export settings.
        var playbackBoost = Math.Max(segment?.PlaybackRate ?? 1.0, MinPlaybackRate());
        if (segment != null)
        {
            // The sticker canvas is redrawn only when the current segment changes. Between
            // segments it falls back to id 0.
            if (_currentPreviewSegmentStickerId != segment.Id)
            {
                _currentPreviewSegmentStickerId = segment.Id;
                ExhibitStickerCanvas.Invalidate();
            }
        }
        else if (_currentPreviewSegmentStickerId != 0)
        {
            _currentPreviewSegmentStickerId = 0;
            ExhibitStickerCanvas.Invalidate();
        }
        // The rates multiply. For example, a segment rate of 2.0 with an export rate of 1.5 plays
        // at 3.0.
        var previewRate = playbackBoost * Math.Max(_exportSettings.PlaybackRate, MinPlaybackRate());

        if (Math.Abs(_vlcPlayer.GetPlaybackRate() - previewRate) > 0.001)
        {
            _vlcPlayer.SetPlaybackRate((float)previewRate);
        }
    }

} // class MainWindow
