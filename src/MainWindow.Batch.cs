/*
 * Adds the current trim range to the batch as a TrimSegment and handles the buttons around that
 * batch. AddSelection_Click validates the range, rejects any overlap with existing segments, and
 * only then uses up an id and refreshes the list. The preview button either stops a running
 * preview or starts one, after an optional warning about low playback rates. The remaining
 * handlers end segment editing, format a compact time for file names, and explain the ultra slow
 * rate.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Linq;
using Microsoft.UI.Dispatching;
using AudioVideoEditor.Models;
using Microsoft.UI;
using Microsoft.UI.Input;
using AudioVideoEditor.Services;
using Windows.Media.Core;
using Windows.Media.Playback;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.System;
using Windows.Storage.Pickers;
using Windows.Storage;
using Microsoft.UI.Xaml.Input;

namespace AudioVideoEditor
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// The new segment records its times along with 1-based frame numbers from
        /// TimeToFrameNumber, so at 30 fps a start of 1.0 s is stored as frame 31.
        /// </summary>
        private void AddSelection_Click(object sender, RoutedEventArgs e)
        {
            if (_currentVideo == null)
                return;

            // When the range fails validation, a dialog shows the current start and stop, and
            // nothing is added or changed.
            if (!ValidateTrimTimes())
            {
                ShowMessageDialog("Invalid Selection", "Please ensure:\n" +
                    "• Start time is before stop time\n" +
                    "• Times are within video duration\n\n" +
                    "Current selection: " + FormatTimeSpan(_trimStartTime) +
                    " → " + FormatTimeSpan(_trimStopTime));
                return;
            }

            // The id is taken from _nextSegmentId only once the segment passes the overlap check,
            // so a rejected selection uses up no id.
            var segment = new TrimSegment
            {
                Id = _nextSegmentId,
                StartTime = _trimStartTime,
                StopTime = _trimStopTime,
                StartFrame = TimeToFrameNumber(_trimStartTime),
                StopFrame = TimeToFrameNumber(_trimStopTime),
                Color = GetNextSegmentColor()
            };

            // Check for overlaps with existing segments
            foreach (var existing in _batchSegments)
            {
                // Segments are treated as half-open, so touching ends are allowed: with an
                // existing 10–20 s segment, a new 20–30 s segment passes (20 < 20 is false), but
                // 15–25 s is rejected (15 < 20 and 25 > 10).
                if (segment.StartTime < existing.StopTime && segment.StopTime > existing.StartTime)
                {
                    ShowMessageDialog("Segment Intersection Error",
                        $"The new segment intersects with an existing Segment#{existing.Id}.\n\n" +
                        $"New segment: {FormatTimeSpan(segment.StartTime)} → {FormatTimeSpan(segment.StopTime)}\n" +
                        $"Existing segment #{existing.Id}: {FormatTimeSpan(existing.StartTime)} → {FormatTimeSpan(existing.StopTime)}.");
                    return;
                }
            }

            // The id counter moves on, the list is refreshed and the project is marked modified
            // only after the loop finds no intersection.
            _nextSegmentId++;
            _batchSegments.Add(segment);
            UpdateBatchSegmentsUI();
            MarkProjectAsModified();
        }

        private async void PreviewButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentVideo == null || _vlcPlayer == null)
            {
                await ShowMessageDialog("Error", "Please load a video file first.");
                return;
            }

            // One button toggles preview: a running preview is stopped, and otherwise the low-rate
            // check runs before starting.
            if (_isPreviewMode)
            {
                await StopPreviewMode();
            }
            else
            {
                // Check for low playback rates that might cause performance issues during preview
                bool hasLowPlaybackRate = _batchSegments.Any(s => s.PlaybackRate > 0 && s.PlaybackRate < 0.24) ||
                                         _exportSettings.PlaybackRate < 0.24;
                
                // Segments whose PlaybackRate is 0 or below are ignored by the check, and the
                // export-wide rate is tested separately; answering No leaves preview off.
                if (hasLowPlaybackRate)
                {
                    bool proceed = await ShowConfirmationDialog(
                        "Low Playback Rate Warning",
                        "One or more segments have a very low playback rate (<0.25x), which may cause choppy preview performance.\n\n" +
                        "Do you want to proceed with previewing anyway?",
                        "Yes",
                        "No");
                    
                    if (!proceed)
                    {
                        return;
                    }
                }
                
                await StartPreviewMode();
            }
        }

        /// <summary>
        /// Drops separators and milliseconds, and hours come from TotalHours, so 1:02:03.5 gives
        /// "010203" and 26:02:03 gives "260203".
        /// </summary>
        private static string FormatFileTimestamp(TimeSpan time)
        {
            return $"{(int)time.TotalHours:D2}{time.Minutes:D2}{time.Seconds:D2}";
        }

        /// <summary>
        /// Clears the list selection and sets _currentlyEditingSegmentId to -1, the value used here
        /// for no segment being edited, then redraws the ticks so no segment stays highlighted.
        /// </summary>
        private void BackButton_Click(object? sender, RoutedEventArgs e)
        {
            if (BatchSegmentsListView != null)
            {
                BatchSegmentsListView.SelectedItem = null;
            }
            _currentlyEditingSegmentId = -1;
            
            // Re-render ticks without highlight
            RenderTimelineTicks();
        }

        private async void UltraSlowInfo_Click(object sender, RoutedEventArgs e)
        {
            // Without a loaded video the text assumes 30 fps, while the rate it shows comes from
            // MinPlaybackRate().
            double frameRate = _currentVideo?.FrameRate ?? 30.0;
            await ShowMessageDialog("Ultra slow",
                "Ultra slow shows two source frames per second of output: the rate is 2 ÷ the frame rate.\n\n" +
                $"At {frameRate:0.##} fps that is {MinPlaybackRate():0.####}×.");
        }
    }
}
