/*
 * Exports every saved segment of the loaded video to its own file, one after another in start-time
 * order, into a folder the user picks. After checking that a video and segments exist, the handler
 * keeps a modal progress dialog open while it awaits FFmpegExporter.ExportSegmentAsync once per
 * segment, feeding a per-clip bar and an overall bar. The dialog's Cancel button sets a flag and a
 * cancellation token that are shared by the loop and the exporter. _isEncoding stays raised for
 * the whole loop. Once the loop ends, the progress dialog is hidden and awaited, and a result
 * dialog then shows the counts and can open the folder.
 */
using System;
using System.IO;
using System.Linq;
using AudioVideoEditor.Models;
using AudioVideoEditor.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;

namespace AudioVideoEditor
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// Exports all saved segments as separate clips, keeping each segment's own settings,
        /// and reports a summary after completion.
        /// </summary>
        private async void ClipSegments_Click(object sender, RoutedEventArgs e)
        {
            // --- Validate prerequisites ---
            if (_currentVideo == null)
            {
                await ShowMessageDialog("Error", "Please load a video file first.");
                return;
            }

            // An empty segment list ends here, before any picker or dialog appears.
            if (_batchSegments.Count == 0)
            {
                await ShowMessageDialog("No Segments", "No segments to export as clips. Add segments first.");
                return;
            }

            // --- Pick output folder (Step 1) ---
            var folderPicker = new FolderPicker { SuggestedStartLocation = PickerLocationId.VideosLibrary };
            folderPicker.FileTypeFilter.Add("*");

            // A picker in a WinUI 3 desktop window must be tied to the window handle before it is
            // shown.
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            WinRT.Interop.InitializeWithWindow.Initialize(folderPicker, hwnd);

            var outputFolder = await folderPicker.PickSingleFolderAsync();
            // A null folder means the user dismissed the picker, so nothing is exported and no
            // result dialog is shown.
            if (outputFolder == null)
                return;

            string outputExtension = GetExportFileExtension();
            string sourceBaseName = Path.GetFileNameWithoutExtension(_currentVideo.FilePath);

            int exportedCount = 0;
            int failedCount = 0;

            // Sorting a copy by start time fixes the export order and the "clip i of n" numbering,
            // independent of segment Ids; OrderBy keeps equal start times in list order.
            var sortedSegments = _batchSegments.OrderBy(s => s.StartTime).ToList();

            // --- Create progress UI (Step 2/3) ---
            var statusText = new TextBlock
            {
                Text = $"Exporting clip 1 of {sortedSegments.Count}...",
                Margin = new Thickness(0, 0, 0, 4)
            };

            var clipProgressBar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Value = 0
            };

            var overallLabel = new TextBlock
            {
                Text = "Overall",
                Opacity = 0.6,
                FontSize = 12,
                Margin = new Thickness(0, 8, 0, 2)
            };

            var overallProgressBar = new ProgressBar
            {
                Minimum = 0,
                Maximum = sortedSegments.Count,
                Value = 0
            };

            var progressPanel = new StackPanel();
            progressPanel.Children.Add(statusText);
            progressPanel.Children.Add(clipProgressBar);
            progressPanel.Children.Add(overallLabel);
            progressPanel.Children.Add(overallProgressBar);

            var progressDialog = new ContentDialog
            {
                Title = "Exporting Clips",
                Content = progressPanel,
                CloseButtonText = "Cancel",
                XamlRoot = this.Content.XamlRoot
            };

            // This flag stops the loop from starting further clips and separates a cancelled clip
            // from a failed one in the counts.
            bool cancelRequested = false;
            // Cancel stops the clip in progress, whose partial file is removed, and the loop
            // starts no further clip.
            using var cancel = new CancellationTokenSource();
            progressDialog.CloseButtonClick += (s, args) => { cancelRequested = true; cancel.Cancel(); };
            // ShowAsync is not awaited here, so the loop runs while the dialog is open; the task
            // is awaited only after Hide.
            var progressTask = progressDialog.ShowAsync();

            _isEncoding = true;
            for (int i = 0; i < sortedSegments.Count && !cancelRequested; i++)
            {
                var segment = sortedSegments[i];

                string descriptor = $"{FormatFileTimestamp(segment.StartTime)}-{FormatFileTimestamp(segment.StopTime)}";
                // D2 pads the Id to at least two digits, so for source "interview.mp4", Id 3 and
                // extension ".mp4" the name is "interview_clip03_<start>-<stop>.mp4"; an Id of 123
                // gives "clip123".
                string outputFileName = $"{sourceBaseName}_clip{segment.Id:D2}_{descriptor}{outputExtension}";
                string outputPath = Path.Combine(outputFolder.Path, outputFileName);

                // Update UI labels
                string clipLabel = $"Exporting clip {i + 1} of {sortedSegments.Count} (#{segment.Id})...";
                statusText.Text = clipLabel;
                clipProgressBar.Value = 0;
                // Before each clip the overall bar is set to i, the number of clips already
                // handled, so it reads 0 during the first clip.
                overallProgressBar.Value = i;

                // Per-clip progress reporter — updates the per-clip bar within the overall dialog
                var clipProgress = new Progress<double>(p => clipProgressBar.Value = p * 100);

                // --- Build export settings (Step 4) ---
                var clipStart = segment.StartTime;
                // The clip length is stop minus start, so a segment from 00:01:10 to 00:01:25 is
                // exported as 15 seconds.
                var clipDuration = segment.StopTime - segment.StartTime;

                // The whole-file settings stay neutral (rate 1.0, AudioAndVideo), and only the
                // format and PreventClipping come from the window; the sticker settings are never
                // null, and their style is None when the sticker feature is not licensed.
                var clipExportSettings = new ExportSettings
                {
                    RedactionMode = VideoRedactionMode.AudioAndVideo,
                    VolumeBoostPercent = 1,
                    PreventClipping = _exportSettings.PreventClipping,

                    Format = _exportSettings.Format,
                    PlaybackRate = 1.0,
                    ExhibitStickerSettings = IsExhibitStickerLicensed() ? _exportSettings.ExhibitStickerSettings ?? new ExhibitSticker() : new ExhibitSticker { Style = ExhibitStyle.None } // never null
                };

                // One rule spans exactly the clip and carries the segment's own redaction, audio,
                // sticker, volume and clipping settings; the playback rate is raised to at least
                // MinPlaybackRate().
                var singleRange = new ExportSegmentRule
                {
                    Start = segment.StartTime,
                    End = segment.StopTime,
                    RedactionMode = segment.SegmentRedactionMode,
                    AudioMode = segment.SegmentAudioMode,
                    PlaybackRate = Math.Max(segment.PlaybackRate, MinPlaybackRate()),
                    ExhibitSticker = segment.ExhibitSticker != null && IsExhibitStickerLicensed()
                        ? new SegmentExhibitSticker(segment.ExhibitSticker)
                        : new SegmentExhibitSticker(),
                    VolumeBoostPercent = segment.VolumeBoostPercent,
                    // Per-segment PreventClipping is carried on the ExportSegmentRule itself.
                    PreventClipping = segment.PreventClipping
                };

                // Each export is awaited before the next one starts, and the shared token lets
                // Cancel interrupt the clip in progress.
                bool success = await FFmpegExporter.ExportSegmentAsync(_currentVideo.FilePath, outputPath, clipStart, clipDuration, clipExportSettings, singleRange, clipProgress, cancel.Token);

                // A false result that follows a cancel counts as neither exported nor failed, so
                // that clip is reported under Remaining.
                if (success)
                    exportedCount++;
                else if (!cancelRequested)
                    failedCount++;
            }

            _isEncoding = false;
            // Close the progress dialog, and wait until it has closed, before showing results
            progressDialog.Hide();
            await progressTask;

            // --- Build result message ---
            string resultTitle;
            string resultMessage;

            // Cancellation overrides failures in the summary; with 5 clips, 2 exported and 1
            // failed, Remaining shows 2, which includes the interrupted clip.
            if (cancelRequested)
            {
                resultTitle = "Cancelled";
                resultMessage = $"Export was cancelled.\n\n" +
                                $"Exported: {exportedCount} clip(s)\n" +
                                $"Remaining: {sortedSegments.Count - exportedCount - failedCount} clip(s)";
            }
            else if (failedCount > 0)
            {
                resultTitle = "Export Partially Failed";
                resultMessage = $"Some clips failed to export.\n\n" +
                                $"Exported: {exportedCount} clip(s)\n" +
                                $"Failed: {failedCount} clip(s)\n" +
                                $"Location: {outputFolder.Path}\n\n" +
                                $"Check the debug output for details.";
            }
            else
            {
                resultTitle = "Export Complete";
                resultMessage = $"All clips exported successfully!\n\n" +
                                $"Clips: {exportedCount}\n" +
                                $"Location: {outputFolder.Path}";
            }

            var resultDialog = new ContentDialog
            {
                Title = resultTitle,
                Content = resultMessage,
                CloseButtonText = "OK",
                XamlRoot = this.Content.XamlRoot
            };

            // Open Folder is offered only when at least one clip was written.
            if (exportedCount > 0)
            {
                resultDialog.PrimaryButtonText = "Open Folder";
                resultDialog.DefaultButton = ContentDialogButton.Primary;
            }

            // Any exception from the resource lookups is ignored, and the result dialog keeps its
            // default button styles.
            try
            {
                if (Microsoft.UI.Xaml.Application.Current?.Resources != null &&
                    Microsoft.UI.Xaml.Application.Current.Resources.ContainsKey("AppAccentButtonStyle"))
                {
                    resultDialog.PrimaryButtonStyle = Microsoft.UI.Xaml.Application.Current.Resources["AppAccentButtonStyle"] as Microsoft.UI.Xaml.Style;
                    resultDialog.CloseButtonStyle = Microsoft.UI.Xaml.Application.Current.Resources["AppButtonStyle"] as Microsoft.UI.Xaml.Style;
                }
            }
            catch { }

            var dialogResult = await resultDialog.ShowAsync();

            // The folder opens in the shell only when the user chose the primary button.
            if (dialogResult == ContentDialogResult.Primary && exportedCount > 0)
                await Windows.System.Launcher.LaunchFolderPathAsync(outputFolder.Path);
        }
    }
}
