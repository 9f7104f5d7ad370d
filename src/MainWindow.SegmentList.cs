/*
 * Keeps the batch list of trim segments in _batchSegments and ties it to the segment ListView, the
 * trim range, the player preview and the timeline. Segments come from the current trim range or
 * from pasted clipboard lines. Selecting one copies its times into _trimStartTime, _trimStopTime
 * and _currentlyEditingSegmentId. Removal handlers call RenumberSegments, then
 * UpdateBatchSegmentsUI, then MarkProjectAsModified, so ids stay 1..Count and the rows, header
 * count and timeline ticks are redrawn from the collection. Inline edits in the row TextBoxes are
 * parsed, checked against other segments and written back. The file also validates the trim range
 * and loads the audio waveform for the timeline canvas.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AudioVideoEditor.Models;
using AudioVideoEditor.Services;
using AudioVideoEditor.Views;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Core;
using WinRT.Interop;
using LibVLCSharp.Shared;

using System.Runtime.CompilerServices;

namespace AudioVideoEditor
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true only when a video is loaded, the stop time is strictly after the start
        /// time, the start is not negative and the stop does not pass the video's duration. In the
        /// segments-only case it first overwrites the trim fields from the frame boxes, so the
        /// fields can change even when the result is false.
        /// </summary>
        private bool ValidateTrimTimes()
        {
            if (_currentVideo == null)
                return false;

            // Sync UI-driven frame entries into the canonical times only when the segments license
            // is present without the trim license.
            bool allowSourceFrameUpdate = !IsTrimLicensed() && IsSegmentsLicensed();
            if (allowSourceFrameUpdate)
            {
                // Text that is not a whole number, or a number below 1, leaves the current start
                // time as it is, so a box that is empty or half typed does not move the range.
                if (TrimStartFrameTextBox != null &&
                    int.TryParse(TrimStartFrameTextBox.Text, out int startFrame) &&
                    startFrame >= 1)
                {
                    _trimStartTime = FrameNumberToTime(startFrame);
                }
                if (TrimStopFrameTextBox != null &&
                    int.TryParse(TrimStopFrameTextBox.Text, out int stopFrame) &&
                    stopFrame >= 1)
                {
                    _trimStopTime = FrameNumberToTime(stopFrame);
                }
            }

            // Validate: start < stop
            if (_trimStopTime <= _trimStartTime)
            {
                // Equal times also land here, so a zero-length range is rejected.
                return false;
            }

            // Validate: both times are within video duration
            if (_trimStartTime < TimeSpan.Zero || _trimStopTime > _currentVideo.Duration)
                return false;

            return true;
        }

        
        /// <summary>
        /// Captures the current trim range as a new segment at the end of the list. The id comes
        /// from the counter by post-increment: with segments 1..3 the counter is 4, the new segment
        /// gets 4 and the counter becomes 5.
        /// </summary>
        private void AddBatchRow_Click(object sender, RoutedEventArgs e)
        {
            // The color is chosen while the new segment is not yet in the list, so only colors
            // already held by existing segments are avoided.
            TrimSegment newSegment = new TrimSegment
            {
                Id = _nextSegmentId++,
                StartTime = _trimStartTime,
                StopTime = _trimStopTime,
                Color = GetNextSegmentColor()
            };

            _batchSegments.Add(newSegment);
            // Refreshing rebinds the list, updates the header count and redraws the timeline ticks
            // so the new segment shows at once.
            UpdateBatchSegmentsUI();
            MarkProjectAsModified();
        }


        /// <summary>
        /// Makes the selected row the active segment: its times become the trim range, its id
        /// becomes the edited id, and the preview, export panel and sticker highlight follow it.
        /// With no selection, or an item that is not a TrimSegment, the export panel gets null and
        /// the sticker id is set to 0, which shows stickers for the whole timeline.
        /// </summary>
        private void BatchSegmentsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listView = sender as ListView;

            TrimSegment? selectedSegment = listView?.SelectedItem as TrimSegment;
            if (selectedSegment != null)
            {
                // Set trim times from selected segment
                _trimStartTime = selectedSegment.StartTime;
                _trimStopTime = selectedSegment.StopTime;

                // Track which segment is being edited
                _currentlyEditingSegmentId = selectedSegment.Id;

                // Update UI
                UpdateTrimUI();
                
                // Jump preview to segment start if player is active
                if (_vlcPlayer != null && _currentVideo != null)
                {
                    // The stored position is set by hand alongside the seek so the time and frame
                    // texts below can be filled from the segment start straight away.
                    _vlcPlayer.Seek(selectedSegment.StartTime);
                    _currentPosition = selectedSegment.StartTime;
                    
                    // Update UI without triggering seek loop
                    if (TimelineSlider != null)
                    {
                        TimelineSlider.ValueChanged -= TimelineSlider_ValueChanged;
                        // The slider works in milliseconds, so a start of 00:01:30.500 sets it to
                        // 90500.
                        TimelineSlider.Value = selectedSegment.StartTime.TotalMilliseconds;
                        TimelineSlider.ValueChanged += TimelineSlider_ValueChanged;
                    }
                    
                    UpdateTimeDisplay(selectedSegment.StartTime);
                    if (CurrentTimeText != null)
                        CurrentTimeText.Text = FormatTimeSpan(selectedSegment.StartTime);
                    if (CurrentFrameText != null)
                    {
                        // Frame numbers are one-based: a start of 2.0 s at 25 fps gives round(50)
                        // + 1 = 51, and a start of 0 gives frame 1.
                        int fn = (int)Math.Round(selectedSegment.StartTime.TotalSeconds * _currentVideo.FrameRate) + 1;
                        CurrentFrameText.Text = $"Frame: {fn}";
                    }
                }
                
                // The export panel then reflects the chosen segment rather than the whole video.
                UpdateExportPanelContext(selectedSegment);
                // Highlight the selected segment's stickers in the video preview
                _currentPreviewSegmentStickerId = selectedSegment.Id;
                InvalidateStickerCanvas();
                RenderTimelineTicks();
            }
            else
            {
                // No selection: show stickers across the whole timeline
                UpdateExportPanelContext(null);
                _currentPreviewSegmentStickerId = 0;
                InvalidateStickerCanvas();
                RenderTimelineTicks();
            }
        }

        /// <summary>
        /// The row's remove button carries the segment id in its Tag. A Tag that is not an int, or
        /// an id no longer in the list, changes nothing.
        /// </summary>
        private void RemoveSegment_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is int segmentId)
            {
                TrimSegment? segmentToRemove = _batchSegments.FirstOrDefault(s => s.Id == segmentId);
                if (segmentToRemove != null)
                {
                    _batchSegments.Remove(segmentToRemove);
                    // Every removal renumbers the list, so ids stay 1..Count in list order; the
                    // rows and the edited id follow the renumbered segments.
                    RenumberSegments();
                    UpdateBatchSegmentsUI();
                    MarkProjectAsModified();
                }
            }
        }
        
        /// <summary>
        /// Same removal sequence as the row button, but it acts on the segment returned by
        /// GetSelectedSegment.
        /// </summary>
        private void DeleteSegmentContextMenu_Click(object sender, RoutedEventArgs e)
        {
            // Get selected segment from ListView
            TrimSegment? selectedSegment = GetSelectedSegment();
            
            if (selectedSegment != null)
            {
                _batchSegments.Remove(selectedSegment);
                RenumberSegments();
                UpdateBatchSegmentsUI();
                MarkProjectAsModified();
            }
        }

        /// <summary>
        /// Handles the Delete key only when a segment is selected. e.Handled is set just in that
        /// case, so a Delete press with nothing selected keeps routing.
        /// </summary>
        private void BatchSegmentsListView_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            // Handle Delete key - delete selected segment
            if (e.Key == Windows.System.VirtualKey.Delete)
            {
                TrimSegment? selectedSegment = GetSelectedSegment();
                
                if (selectedSegment != null)
                {
                    _batchSegments.Remove(selectedSegment);
                    RenumberSegments();
                    UpdateBatchSegmentsUI();
                    MarkProjectAsModified();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// A right-click on a row does not select it by itself, so this walks up from the clicked
        /// element to its ListViewItem and selects that row. Context menu commands that read the
        /// selection then act on the clicked segment. A click outside any row leaves the selection
        /// unchanged.
        /// </summary>
        private void BatchSegmentsListView_RightTapped(object sender, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e)
        {
            // Auto-select the segment under the cursor before showing the context menu
            var originalSource = e.OriginalSource as FrameworkElement;
            if (originalSource != null)
            {
                FrameworkElement? element = originalSource;
                // Stops at the first ListViewItem ancestor, or at the top of the tree when the
                // click was not inside a row.
                while (element != null && element is not ListViewItem)
                {
                    element = VisualTreeHelper.GetParent(element) as FrameworkElement;
                }
                
                if (element is ListViewItem listViewItem)
                {
                    TrimSegment? segment = listViewItem.Content as TrimSegment;
                    if (segment != null)
                    {
                        BatchSegmentsListView.SelectedItem = segment;
                        _currentlyEditingSegmentId = segment.Id;
                        RenderTimelineTicks();
                    }
                }
            }
        }

        /// <summary>
        /// Moves focus into the selected row's start-time box and selects its text so typing
        /// replaces it. The box is found by a Tag that refers to this same segment object and text
        /// equal to the segment's start string. If the row has no realized container, or the box
        /// text differs from the stored value, nothing is focused.
        /// </summary>
        private void EditStartTimeContextMenu_Click(object sender, RoutedEventArgs e)
        {
            // Get selected segment from ListView
            TrimSegment? segment = GetSelectedSegment();
            
            if (segment != null)
            {
                // Select the segment and switch to inline editing mode
                ListViewItem? container = BatchSegmentsListView.ContainerFromItem(segment) as ListViewItem;
                if (container != null)
                {
                    // Find the start time TextBox within the container
                    var textBox = FindVisualChild<TextBox>(container, tb => 
                        tb.Tag == segment && 
                        tb.Text == segment.StartTimeString);
                    
                    if (textBox != null)
                    {
                        textBox.Focus(FocusState.Programmatic);
                        textBox.SelectAll();
                    }
                }
            }
        }

        /// <summary>
        /// Same as the start-time command, matched on the stop-time string instead.
        /// </summary>
        private void EditStopTimeContextMenu_Click(object sender, RoutedEventArgs e)
        {
            // Get selected segment from ListView
            TrimSegment? segment = GetSelectedSegment();
            
            if (segment != null)
            {
                // Select the segment and switch to inline editing mode
                ListViewItem? container = BatchSegmentsListView.ContainerFromItem(segment) as ListViewItem;
                if (container != null)
                {
                    var textBox = FindVisualChild<TextBox>(container, tb => 
                        tb.Tag == segment && 
                        tb.Text == segment.StopTimeString);
                    
                    if (textBox != null)
                    {
                        textBox.Focus(FocusState.Programmatic);
                        textBox.SelectAll();
                    }
                }
            }
        }

        /// <summary>
        /// Timeline segment menu items carry the segment object itself in Tag, not its id. Removal
        /// then follows the same renumber, refresh and mark-modified order as the list commands.
        /// </summary>
        private void TimelineSegment_DeleteClick(object sender, RoutedEventArgs e)
        {
            if (sender is MenuFlyoutItem item && item.Tag is TrimSegment segment)
            {
                _batchSegments.Remove(segment);
                RenumberSegments();
                UpdateBatchSegmentsUI();
                MarkProjectAsModified();
            }
        }

        /// <summary>
        /// Selects the segment's row and redraws the ticks before looking for the box, so the list
        /// and the timeline both show the segment being edited. The container lookup can still
        /// return null for a row that is not realized, and then no box gets focus.
        /// </summary>
        private void TimelineSegment_EditStartClick(object sender, RoutedEventArgs e)
        {
            if (sender is MenuFlyoutItem item && item.Tag is TrimSegment segment)
            {
                BatchSegmentsListView.SelectedItem = segment;
                _currentlyEditingSegmentId = segment.Id;
                RenderTimelineTicks();

                ListViewItem? container = BatchSegmentsListView.ContainerFromItem(segment) as ListViewItem;
                if (container != null)
                {
                    var textBox = FindVisualChild<TextBox>(container, tb => 
                        tb.Tag == segment && 
                        tb.Text == segment.StartTimeString);
                    
                    if (textBox != null)
                    {
                        textBox.Focus(FocusState.Programmatic);
                        textBox.SelectAll();
                    }
                }
            }
        }

        /// <summary>
        /// Stop-time counterpart of TimelineSegment_EditStartClick, matching the box by the
        /// stop-time string.
        /// </summary>
        private void TimelineSegment_EditStopClick(object sender, RoutedEventArgs e)
        {
            if (sender is MenuFlyoutItem item && item.Tag is TrimSegment segment)
            {
                BatchSegmentsListView.SelectedItem = segment;
                _currentlyEditingSegmentId = segment.Id;
                RenderTimelineTicks();

                ListViewItem? container = BatchSegmentsListView.ContainerFromItem(segment) as ListViewItem;
                if (container != null)
                {
                    var textBox = FindVisualChild<TextBox>(container, tb => 
                        tb.Tag == segment && 
                        tb.Text == segment.StopTimeString);
                    
                    if (textBox != null)
                    {
                        textBox.Focus(FocusState.Programmatic);
                        textBox.SelectAll();
                    }
                }
            }
        }

        /// <summary>
        /// Previews the segment carried in the menu item's Tag.
        /// </summary>
        private void TimelineSegment_PreviewClick(object sender, RoutedEventArgs e)
        {
            if (sender is MenuFlyoutItem item && item.Tag is TrimSegment segment)
            {
                PreviewSegment(segment);
            }
        }

        /// <summary>
        /// Previews whichever row is selected. With no selection nothing happens.
        /// </summary>
        private void PreviewSegmentContextMenu_Click(object sender, RoutedEventArgs e)
        {
            TrimSegment? segment = GetSelectedSegment();
            if (segment != null)
            {
                PreviewSegment(segment);
            }
        }

        /// <summary>
        /// Plays one segment from its start. It sets the trim range to the segment, pauses, waits
        /// 50 ms, seeks, waits 150 ms, then plays. As async void, callers do not wait for it, and
        /// an exception is shown in a dialog rather than passed back.
        /// </summary>
        private async void PreviewSegment(TrimSegment segment)
        {
            if (_currentVideo == null || _vlcPlayer == null)
                return;

            try
            {
                // Stop current playback
                _isPreviewPlaying = false;
                
                // Set trim times to this segment
                _trimStartTime = segment.StartTime;
                _trimStopTime = segment.StopTime;
                UpdateTrimUI();
                
                // Pause first to ensure accurate seek
                _vlcPlayer.Pause();
                // The short waits separate pause, seek and play on the player. Removing them
                // changes the timing between these three calls.
                await Task.Delay(50);
                
                // Seek to segment start
                _vlcPlayer.Seek(segment.StartTime);
                await Task.Delay(150);
                
                // Start preview playback
                _previewStopTime = segment.StopTime;
                // The flag stays false through both waits and is set true only after
                // _previewStopTime holds this segment's stop. The two fields are therefore never
                // left pairing the flag with the previous segment's stop time.
                _isPreviewPlaying = true;
                _vlcPlayer.Play();
                UpdatePlayPauseButton();
            }
            catch (Exception ex)
            {
                await ShowMessageDialog("Preview Error", $"Failed to preview segment:\n{ex.Message}");
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree under parent. Each child is tested before its own
        /// children, and the first match in that order is returned. A null predicate matches any
        /// element of type T. A null parent, or no match, gives null.
        /// </summary>
        private T? FindVisualChild<T>(DependencyObject? parent, Func<T, bool>? predicate = null) where T : DependencyObject
        {
            if (parent == null)
                return null;

            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is T typedChild)
                {
                    if (predicate == null || predicate(typedChild))
                        return typedChild;
                }

                T? result = FindVisualChild(child, predicate);
                if (result != null)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// Empties the list and resets the counter to 1 and the edited id to -1 without
        /// renumbering. When the list is already empty it neither refreshes nor marks the project
        /// modified.
        /// </summary>
        private void ClearAllSegments_Click(object sender, RoutedEventArgs e)
        {
            if (_batchSegments.Count > 0)
            {
                _batchSegments.Clear();
                _nextSegmentId = 1;
                _currentlyEditingSegmentId = -1;
                UpdateBatchSegmentsUI();
                MarkProjectAsModified();
            }
        }

        /// <summary>
        /// Commits an inline edit when a start or stop box loses focus. The text is parsed with
        /// TimeSpan.TryParse, so "00:01:30.500" is 1 min 30.5 s, while "1:30" reads as 1 h 30 min.
        /// The box's binding path decides which time is replaced. A box without a binding
        /// expression changes nothing. Every rejected edit ends by rewriting the boxes from the
        /// stored segment values, and so does any exception.
        /// </summary>
        private async void SegmentTimeTextBox_LostFocus(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (sender is TextBox textBox && textBox.Tag is TrimSegment segment)
            {
                try
                {
                    // Parse the new time with format H:MM:SS.fff
                    if (TimeSpan.TryParse(textBox.Text, out TimeSpan newTime))
                    {
                        // Get which property we're editing from the binding path
                        var bindingExpr = textBox.GetBindingExpression(TextBox.TextProperty);
                        if (bindingExpr != null)
                        {
                            string bindingPath = bindingExpr.ParentBinding.Path.Path ?? "";
                            
                            // Check for segment intersection before applying
                            foreach (var otherSegment in _batchSegments)
                            {
                                // The segment being edited is skipped so its own range does not
                                // count as a conflict.
                                if (otherSegment.Id == segment.Id)
                                    continue;
                                
                                // Check if new time falls within another segment's range
                                if (newTime > otherSegment.StartTime && newTime < otherSegment.StopTime)
                                {
                                    // The bounds are strict, so a time equal to another segment's
                                    // start or stop is accepted. With another segment at 10 s to
                                    // 20 s, a new time of 15 s is rejected and 20 s is allowed.
                                    // Only the single new time is tested against each range.
                                    await ShowMessageDialog("Segment Intersection Error", 
                                        $"The editing segment intersects with another Segment#{otherSegment.Id}.\n\n" +
                                        $"Editing Segment#{segment.Id}: {FormatTimeSpan(segment.StartTime)} → {FormatTimeSpan(segment.StopTime)}\n" +
                                        $"Another Segment#{otherSegment.Id}: {FormatTimeSpan(otherSegment.StartTime)} → {FormatTimeSpan(otherSegment.StopTime)}.");
                                    
                                    // Reset to valid value
                                    UpdateBatchSegmentsUI();
                                    return;
                                }
                            }
                            
                            // Update only the specific property being edited
                            if (bindingPath == "StartTimeString")
                            {
                                segment.StartTime = newTime;
                                // The frame number is kept in step with the new time so both forms
                                // of the segment agree.
                                segment.StartFrame = TimeToFrameNumber(newTime);
                            }
                            else if (bindingPath == "StopTimeString")
                            {
                                segment.StopTime = newTime;
                                segment.StopFrame = TimeToFrameNumber(newTime);
                            }

                            
                            // Validate the specific segment
                            segment.Validate();
                            
                            // By this point the new time is already stored on the segment; the
                            // error branch only skips the refresh and the modified flag.
                            if (segment.HasError)
                            {
                                await ShowMessageDialog("Invalid Segment", 
                                    $"Segment #{segment.Id}: {segment.ErrorMessage}\n\n" +
                                    $"Please ensure start time is before stop time.");
                                return;
                            }
                            
                            // Refresh the segment list UI
                            UpdateBatchSegmentsUI();
                            MarkProjectAsModified();
                        }
                    }
                    else
                    {
                        await ShowMessageDialog("Invalid Time Format", 
                            "Please enter time in format: HH:MM:SS.fff\nExample: 00:01:30.500");
                        UpdateBatchSegmentsUI();
                    }
                }
                catch (Exception)
                {
                    UpdateBatchSegmentsUI();
                }
            }
        }
        
        /// <summary>
        /// Redraws everything that shows the segment list. It returns at once while the window is
        /// closing, and it reposts itself to the UI thread when called from another thread. After
        /// rebinding, it writes each realized row's time boxes directly, then updates the header
        /// count and the timeline ticks. Lookup and write errors are swallowed per box, so one bad
        /// row does not stop the others.
        /// </summary>
        private void UpdateBatchSegmentsUI()
        {
            // Lifecycle guard: stop if the window is closing or already parked by OnAppWindowClosing.
            if (_isClosing)
                return;
            // Gate: must be on the dispatcher thread before touching any UI element.
            if (!DispatcherQueue.HasThreadAccess)
            {
                // The queued call runs the whole method again on the UI thread, including the
                // _isClosing check.
                DispatcherQueue.TryEnqueue(() => UpdateBatchSegmentsUI());
                return;
            }

            // Bind the ListView to the segment collection
            if (BatchSegmentsListView != null)
            {
                // The same collection object is assigned each time, so the ListView keeps tracking
                // _batchSegments.
                BatchSegmentsListView.ItemsSource = _batchSegments;
            }
            
            // Show/hide empty message
            if (EmptySegmentsMessage != null)
            {
                EmptySegmentsMessage.Visibility = _batchSegments.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            
            // FORCE LAYOUT UPDATE - Required for TextBox visibility on cached items
            BatchSegmentsListView?.UpdateLayout();
            
            // IMPORTANT: Must directly update TextBox values for cached ListView items!
            // We can't use OneWay bindings because ListView caches containers, so we manually update
            try
            {
                if (BatchSegmentsListView != null)
                {
                    foreach (var segment in _batchSegments)
                    {
                        // Rows without a realized container give null and are skipped, so only
                        // visible rows get their boxes rewritten here.
                        ListViewItem? container = BatchSegmentsListView.ContainerFromItem(segment) as ListViewItem;
                        if (container == null)
                            continue;
                        
                        // Find and update Start Time TextBox
                        try
                        {
                            // This lookup matches on the Tag reference and the binding path rather
                            // than on the text, so a box showing an edited or invalid value is
                            // still found and reset.
                            var startTextBox = FindVisualChild<TextBox>(container, tb => 
                            {
                                try
                                {
                                    var bindingExpr = tb.GetBindingExpression(TextBox.TextProperty);
                                    return tb.Tag == segment && 
                                           bindingExpr != null && 
                                           bindingExpr.ParentBinding.Path.Path == "StartTimeString";
                                }
                                catch { return false; }
                            });
                            
                            if (startTextBox != null)
                            {
                                startTextBox.Text = segment.StartTimeString;
                            }
                        }
                        catch { }

                        // Find and update Stop Time TextBox
                        try
                        {
                            var stopTextBox = FindVisualChild<TextBox>(container, tb => 
                            {
                                try
                                {
                                    var bindingExpr = tb.GetBindingExpression(TextBox.TextProperty);
                                    return tb.Tag == segment && 
                                           bindingExpr != null && 
                                           bindingExpr.ParentBinding.Path.Path == "StopTimeString";
                                }
                                catch { return false; }
                            });
                            
                            if (stopTextBox != null)
                            {
                                stopTextBox.Text = segment.StopTimeString;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception)
            {
            }
            
            // Update segment count in the body title
            if (BatchSegmentsExpander != null)
            {
                // With three segments the header reads "Segments (3)".
                BatchSegmentsExpander.Header = $"Segments ({_batchSegments.Count})";
            }
            
            RenderTimelineTicks();
        }
        
        /// <summary>
        /// Ids follow collection order. After this, _nextSegmentId is Count + 1, for example 4
        /// after three segments, and the edited id names the same segment as before, or -1 when
        /// that segment was removed.
        /// </summary>
        private void RenumberSegments()
        {
            // Renumber segments sequentially after deletion
            _currentlyEditingSegmentId = TrimSegment.Renumber(_batchSegments, _currentlyEditingSegmentId);
            _nextSegmentId = _batchSegments.Count + 1;
        }
        
        /// <summary>
        /// Get next alternating color from the palette, avoiding color conflicts
        /// </summary>
        private Windows.UI.Color GetNextSegmentColor()
        {
            // Find which colors are already used
            var usedColors = _batchSegments
                .Where(s => s.Color.A > 0)
                .Select(s => s.Color)
                .ToHashSet();
            
            // Find first unused color in palette
            foreach (var color in SegmentColorPalette)
            {
                // Segments whose color is fully transparent, such as one never assigned, are not
                // counted, so they do not take a palette entry.
                if (!usedColors.Contains(color))
                {
                    // The first free entry in palette order wins, so a color freed by a deletion
                    // is reused before later ones.
                    return color;
                }
            }
            
            // All colors used - cycle from beginning
            int index = _batchSegments.Count % SegmentColorPalette.Length;
            // With every entry taken, the index wraps on the segment count: with an 8-color
            // palette and 10 segments it picks index 2.
            return SegmentColorPalette[index];
        }

        /// <summary>
        /// Removes every segment whose checkbox is set. Renumbering, refresh and the modified flag
        /// happen only when at least one was removed.
        /// </summary>
        private void RemoveSelectedSegments_Click(object sender, RoutedEventArgs e)
        {
            // Remove only the checkbox-selected segments
            List<TrimSegment> selectedSegments = _batchSegments.Where(s => s.IsSelected).ToList();
            
            foreach (TrimSegment segment in selectedSegments)
            {
                // The matches were copied to a separate list first, so removing them does not
                // change a collection that is being enumerated.
                _batchSegments.Remove(segment);
            }
            
            if (selectedSegments.Count > 0)
            {
                RenumberSegments();
                UpdateBatchSegmentsUI();
                MarkProjectAsModified();
            }
        }

        /// <summary>
        /// Adds segments from clipboard text. Content without a text format is ignored. The list is
        /// refreshed and marked modified only when at least one line produced a segment.
        /// </summary>
        private async void PasteList_Click(object sender, RoutedEventArgs e)
        {
            DataPackageView dataPackageView = Clipboard.GetContent();
            if (dataPackageView.Contains(StandardDataFormats.Text))
            {
                string text = await dataPackageView.GetTextAsync();
                int addedCount = ParseAndAddSegments(text);
                if (addedCount > 0)
                {
                    UpdateBatchSegmentsUI();
                    MarkProjectAsModified();
                }
            }
        }
        
        /// <summary>
        /// Splitting on both CR and LF with empty entries removed means CRLF line ends leave no
        /// blank lines. Lines that do not parse are skipped without a message. Each accepted
        /// segment gets the next id, frame numbers and a color, and is added before the next line
        /// is read, so the pasted segments take successive free palette colors.
        /// </summary>
        private int ParseAndAddSegments(string text)
        {
            // Split by newlines
            string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int addedCount = 0;
            
            foreach (var line in lines)
            {
                // Parse formats: "00:01:20.000 - 00:01:25.000" or "1200,1500" (frame numbers)
                TrimSegment? segment = ParseSegmentLine(line);
                if (segment != null)
                {
                    segment.Id = _nextSegmentId++;
                    segment.StartFrame = TimeToFrameNumber(segment.StartTime);
                    segment.StopFrame = TimeToFrameNumber(segment.StopTime);
                    segment.Color = GetNextSegmentColor();
                    _batchSegments.Add(segment);
                    addedCount++;
                }
            }
            
            return addedCount;
        }
        
        /// <summary>
        /// Splits on dash, comma, space and tab and uses the first two tokens as start and stop.
        /// Any further tokens are ignored. "00:01:20.000 - 00:01:25.000" gives the tokens
        /// "00:01:20.000" and "00:01:25.000", and "1200,1500" gives two frame numbers. Fewer than
        /// two tokens, or either token failing to parse, returns null.
        /// </summary>
        private TrimSegment? ParseSegmentLine(string line)
        {
            // Try splitting by common separators
            char[] separators = new[] { '-', ',', ' ', '\t' };
            string[] parts = line.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            
            if (parts.Length >= 2)
            {
                if (TryParseTime(parts[0], out TimeSpan start) && TryParseTime(parts[1], out TimeSpan stop))
                {
                    return new TrimSegment
                    {
                        StartTime = start,
                        StopTime = stop
                    };
                }
            }
            
            return null;
        }
        
        /// <summary>
        /// A whole number is read as a frame number only while a video is loaded. Without one it
        /// falls through to TimeSpan.TryParse, which reads a bare integer as days, so "1200"
        /// becomes 1200 days. Anything else must be a TimeSpan string such as "00:01:30.500". On
        /// failure time ends as zero.
        /// </summary>
        private bool TryParseTime(string input, out TimeSpan time)
        {
            time = TimeSpan.Zero;
            
            // Try frame number
            if (int.TryParse(input, out int frameNumber) && _currentVideo != null)
            {
                time = FrameNumberToTime(frameNumber);
                return true;
            }
            
            // Try full time format (HH:MM:SS.ms)
            if (TimeSpan.TryParse(input, out time))
            {
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Runs on every text change in a frame box, so the range check follows each keystroke.
        /// </summary>
        private void FrameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Validate frame range when text changes
            ValidateFrameRange();
        }

        /// <summary>
        /// Builds waveform data for the loaded file and draws it on the timeline. It returns early
        /// when there is no video, no file path or no timeline canvas. The sample width is the
        /// canvas width with a floor of 800: a canvas not yet laid out (width 0) gives 800, 1200
        /// gives 1200 and 600 gives 800. Any failure is swallowed, and _waveformData keeps its
        /// previous value.
        /// </summary>
        private async Task LoadAndDisplayWaveformAsync()
        {
            if (_currentVideo == null || string.IsNullOrEmpty(_currentVideo.FilePath))
                return;
                
            if (TimelineCanvas == null)
                return;

            try
            {
                // Convert to local variable to avoid lambda capture issues
                var filePath = _currentVideo.FilePath;
                var canvasWidth = (int)Math.Max(800, TimelineCanvas.ActualWidth > 0 ? TimelineCanvas.ActualWidth : 800);
                
                // Generate waveform data
                var waveformData = await WaveformGenerator.GenerateWaveformDataAsync(filePath, canvasWidth);

                // Render on UI thread - store in local variable before capturing
                var data = waveformData;
                // Storing the data and rendering both happen on the UI thread, so the field and
                // the canvas are updated together after generation completes.
                await DispatcherQueueExtensions.EnqueueAsync(DispatcherQueue, async () =>
                {
                    await Task.Run(() => 
                    {
                    });
                    _waveformData = data;
                    RenderWaveform(data);
                });
            }
            catch (Exception)
            {
                // Silently handle waveform generation errors
            }
        }
    }
}
