/*
 * Exports a chosen range of video frames as numbered JPEG files and saves the current project, all
 * as part of the main window. Frame export checks the range and asks for confirmation, then has
 * the user pick a folder. It seeks the player to each frame in turn while a cancellable progress
 * dialog stays open, and reports counts at the end. Project saving reuses the remembered file
 * path, or asks for one with a save picker the first time. A shared confirmation dialog uses the
 * _isDialogOpen flag so it never opens over another of its own dialogs.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.Storage.Pickers;
using System;
using System.Linq;
using System.Collections.Generic;
using WinRT.Interop;
using LibVLCSharp.Shared;
using Windows.System;
using Windows.Graphics.Display;
using Microsoft.UI;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.InteropServices;

namespace AudioVideoEditor
{
    public sealed partial class MainWindow : Window
    {
        #region Private Methods

        /// <summary>
        /// Invoked without awaiting, so every error it expects is reported through message dialogs
        /// rather than returned to the caller.
        /// </summary>
        private async void SaveFramesAsJpeg()
        {
            // Check that video is loaded
            if (_vlcPlayer == null)
            {
                await ShowMessageDialog("Error", "No video loaded. Please open a video file first.");
                return;
            }

            if (!ValidateFrameRange())
            {
                await ShowMessageDialog("Invalid Range", "Please check the frame range and try again.");
                return;
            }

            try
            {
                // Get frame range
                int fromFrame = int.Parse(FrameFromTextBox.Text);
                int toFrame = int.Parse(FrameToTextBox.Text);
                // The range is inclusive, so frames 10 to 12 give 3 files.
                int frameCount = toFrame - fromFrame + 1;
                // Caps one export at 1000 frames; a parse failure in the lines above is caught by
                // the outer catch and shown as an error.
                if (frameCount > 1000)
                {
                    await ShowMessageDialog("Range Too Large",
                        $"Preview limit exceeded. Maximum 1000 frames allowed.\n" +
                        $"You selected {frameCount} frames. Please reduce the range.");
                    return;
                }

                // Show confirmation
                var duration = _vlcPlayer.Duration;
                // Estimated frame total for the dialog only, for example 60 s at 30 fps gives
                // 1800; the int cast below truncates any fraction.
                double framesInVideo = duration.TotalSeconds * _vlcPlayer.FrameRate;

                var confirmDialog = new ContentDialog
                {
                    Title = "Save JPEGs",
                    Content = $"Save {frameCount} frames (#{fromFrame} to #{toFrame})?\n\n" +
                              $"Video info:\n" +
                              $"• Total frames: {(int)framesInVideo}\n" +
                              $"• Frame rate: {_vlcPlayer.FrameRate:F2} fps\n" +
                              $"• Duration: {FormatTimeSpan(_vlcPlayer.Duration)}\n\n" +
                              $"This will create {frameCount} JPEG files.",
                    PrimaryButtonText = "Save",
                    CloseButtonText = "Cancel",
                    XamlRoot = Content.XamlRoot
                };

                if (await confirmDialog.ShowAsync() != ContentDialogResult.Primary)
                    return;

                // Choose folder
                var folderPicker = new FolderPicker();
                var hwnd = WindowNative.GetWindowHandle(this);
                // WinUI desktop pickers must be tied to the window handle before they can be
                // shown.
                InitializeWithWindow.Initialize(folderPicker, hwnd);
                folderPicker.SuggestedStartLocation = PickerLocationId.PicturesLibrary;
                // A folder picker needs at least one file type filter entry before it can open.
                folderPicker.FileTypeFilter.Add("*");

                var folder = await folderPicker.PickSingleFolderAsync();
                if (folder == null) return;

                // Create a progress dialog
                var progressText = new TextBlock
                {
                    Text = $"Saving frame 0 of {frameCount}...",
                    Margin = new Thickness(0, 0, 0, 4)
                };

                var progressBar = new ProgressBar
                {
                    Minimum = 0,
                    Maximum = frameCount,
                    Value = 0
                };

                var stackPanel = new StackPanel();
                stackPanel.Children.Add(progressText);
                stackPanel.Children.Add(progressBar);

                var progressDialog = new ContentDialog
                {
                    Title = "Saving JPEGs",
                    Content = stackPanel,
                    CloseButtonText = "Cancel",
                    XamlRoot = Content.XamlRoot
                };

                // Track cancellation
                bool cancelRequested = false;
                // Only sets a flag; the loop checks it before each frame, so a frame already being
                // saved still completes.
                progressDialog.CloseButtonClick += (s, e) => { cancelRequested = true; };

                // Show the progress dialog
                var progressTask = progressDialog.ShowAsync();

                int savedCount = 0;
                int failedCount = 0;

                // Store original playback state
                bool wasPlaying = _vlcPlayer.IsPlaying;

                // Pause playback
                if (wasPlaying)
                {
                    // Pausing keeps the player on each sought frame while it is captured.
                    _vlcPlayer.Pause();
                }

                try
                {
                    // Save frames
                    for (int frame = fromFrame; frame <= toFrame && !cancelRequested; frame++)
                    {                        
                        // Update progress
                        int currentFrameIndex = frame - fromFrame + 1;
                        progressBar.Value = currentFrameIndex;
                        progressText.Text = $"Saving frame {currentFrameIndex} of {frameCount}... (Frame #{frame})";

                        // Convert frame number to time
                        TimeSpan targetTime = FrameNumberToTime(frame);

                        // 1. TIMING
                        bool seekSuccess = _vlcPlayer.Seek(targetTime);
                        // A failed seek counts as a failure, and that frame is skipped without a
                        // file.
                        if (!seekSuccess)
                        {
                            failedCount++;
                            continue;
                        }

                        // Gives the player time to reach the new position before the frame is
                        // captured.
                        await Task.Delay(400);

                        // If the position still reads zero past the first frame, waits once more
                        // for 200 ms and then carries on.
                        if (_vlcPlayer.Position == TimeSpan.Zero && frame > 1)
                        {
                            await Task.Delay(200);
                        }

                        // 2. Check precision (optional)
                        TimeSpan actualTime = _vlcPlayer.Position;
                        // Maps the reported position back to a 1-based frame number, for example
                        // 2.0 s at 25 fps gives round(50) + 1 = 51.
                        int actualFrameNum = (int)Math.Round(actualTime.TotalSeconds * _currentVideo.FrameRate) + 1;
                        int deviation = Math.Abs(actualFrameNum - frame);

                        // 3. Save the current frame
                        string filename = $"frame_{frame:D5}.jpg";
                        // Zero-padded names sort in frame order, so frame 42 becomes
                        // frame_00042.jpg in the chosen folder.
                        string fullPath = Path.Combine(folder.Path, filename);

                        // Quality comes from the current project settings and is also shown in the
                        // success message.
                        bool saved = await _vlcPlayer.SaveCurrentFrameAsJpegAsync(fullPath, _currentProject.JpegQuality);

                        if (saved)
                        {
                            savedCount++;
                        }
                        else
                        {
                            failedCount++;
                        }
                    }
                }
                finally
                {
                    // Runs even if a frame throws, so the progress dialog never stays open over
                    // the error message shown by the outer catch. Its ShowAsync is awaited, so the
                    // dialog has closed before the next one opens.
                    progressDialog.Hide();
                    await progressTask;

                    // Resume playback if it was playing
                    if (wasPlaying && !cancelRequested)
                    {
                        // Playback is not resumed after a cancel, so the player stays paused on
                        // the last frame it reached.
                        _vlcPlayer.Play();
                    }
                }

                // Show results
                if (cancelRequested)
                {
                    // Cancelled runs report what was written before the loop stopped; those files
                    // stay in the folder.
                    await ShowMessageDialog("Cancelled", $"Operation cancelled.\n\n" +
                        $"Saved: {savedCount} frames\n" +
                        $"Failed: {failedCount} frames");
                }
                else
                {
                    // Shown even when some or all frames failed, with the failure count listed
                    // alongside.
                    await ShowMessageDialog("Success", $"Frames saved successfully!\n\n" +
                        $"Location: {folder.Path}\n" +
                        $"Total saved: {savedCount} frames\n" +
                        $"Failed: {failedCount} frames\n" +
                        $"Quality: {_currentProject.JpegQuality}%");
                }
            }
            catch (Exception ex)
            {
                await ShowMessageDialog("Error", $"Failed to save frames:\n{ex.Message}");
            }
        }

        private async void SaveProjectToFileAsync()
        {
            // An empty or null path means the project has not been saved yet, so a location is
            // requested.
            if (!string.IsNullOrEmpty(_currentProjectFilePath))
            {
                // Save to existing file
                await SaveProjectToFile(_currentProjectFilePath, false);
            }
            else
            {
                // No file path yet, ask where to save
                var savePicker = new FileSavePicker();
                var hwnd = WindowNative.GetWindowHandle(this);
                InitializeWithWindow.Initialize(savePicker, hwnd);

                savePicker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
                savePicker.FileTypeChoices.Add("Video Editor Project", new List<string> { ".vedproj" });
                // The project name is offered as the default file name.
                savePicker.SuggestedFileName = _currentProject.ProjectName;

                var file = await savePicker.PickSaveFileAsync();
                // Closing the picker without choosing a file leaves the project unsaved and shows
                // nothing.
                if (file != null)
                {
                    // The second argument is true when the path was just chosen and false when
                    // reusing the stored one.
                    await SaveProjectToFile(file.Path, true);
                }
            }
        }
        #endregion

        #region Dialogs
        /// <summary>
        /// Returns true only when the primary button is chosen; every other outcome, including not
        /// showing at all, returns false.
        /// </summary>
        private async Task<bool> ShowConfirmationDialog(string title, string message,
        string primaryButtonText = "Yes", string closeButtonText = "No")
        {
            // Without a XamlRoot the dialog cannot be attached to the window, so this counts as
            // declined.
            if (Content?.XamlRoot == null)
                return false;

            // ContentDialog allows only one open dialog per XamlRoot, so a second request is
            // answered with false instead of being shown.
            if (_isDialogOpen)
                return false; // Already showing a dialog, don't show another

            _isDialogOpen = true;

            try
            {
                var dialog = new ContentDialog
                {
                    Title = title,
                    Content = message,
                    PrimaryButtonText = primaryButtonText,
                    CloseButtonText = closeButtonText,
                    XamlRoot = Content.XamlRoot,
                    DefaultButton = ContentDialogButton.Primary
                };

                var result = await dialog.ShowAsync();
                return result == ContentDialogResult.Primary;
            }
            catch (Exception)
            {
                // Any failure while showing the dialog counts as a decline, not an error.
                return false;
            }
            finally
            {
                // Cleared in finally so a thrown or failed dialog never blocks later
                // confirmations.
                _isDialogOpen = false;
            }
        }

        #endregion
    }
}
