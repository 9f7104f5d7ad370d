/*
 * Runs the full-video export and restores a saved project into the editor window. ExportFullVideo
 * turns the batch segments into export rules sorted by start time and asks for a target file whose
 * type matches the export format. It then shows a cancellable progress dialog while
 * FFmpegExporter.ExportFullVideoAsync writes the file, and reports the result afterwards.
 * LoadProject reads a project file and replaces the current project, segments and export settings.
 * It syncs the controls and reopens the project's video, offering a picker when the path no longer
 * exists. Only then does it restore the trim range and position, because loading the video resets
 * them.
 */
using FFmpeg.AutoGen;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using System.Text.Json;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;
using AudioVideoEditor.Models;
using AudioVideoEditor.Services;
using MediaPlayer = Windows.Media.Playback.MediaPlayer;
using Rect = Windows.Foundation.Rect;
using Point = Windows.Foundation.Point;
using Size = Windows.Foundation.Size;

namespace AudioVideoEditor
{
    public sealed partial class MainWindow : Window
    {

        private async Task ExportFullVideo()
        {
            // The rules are built with ToList before any await, so they are fixed before the
            // picker opens; with no batch segments, null is passed to the exporter instead of an
            // empty list. Each rate is raised to at least MinPlaybackRate(), so a segment rate of
            // 0 exports at that minimum. A sticker is copied only when one is set and
            // IsExhibitStickerLicensed() is true; otherwise the rule gets an empty sticker.
            var batchSnapshot = _batchSegments.Count > 0
                ? _batchSegments.OrderBy(s => s.StartTime).Select(s => new ExportSegmentRule
                {
                    Start = s.StartTime,
                    End = s.StopTime,
                    RedactionMode = s.SegmentRedactionMode,
                    AudioMode = s.SegmentAudioMode,
                    PlaybackRate = Math.Max(s.PlaybackRate, MinPlaybackRate()),
                    ExhibitSticker = s.ExhibitSticker != null && IsExhibitStickerLicensed() ? new SegmentExhibitSticker(s.ExhibitSticker) : new SegmentExhibitSticker(),
                    VolumeBoostPercent = s.VolumeBoostPercent,
                    PreventClipping = s.PreventClipping
                }).ToList()
                : null;

            // Goes into the suggested name: a source named clip.mov, with GetExportFileExtension
            // returning .mp4, suggests clip_full.mp4.
            string exportScope = "full";
            var savePicker = new FileSavePicker();
            savePicker.SuggestedStartLocation = PickerLocationId.VideosLibrary;
            
            string extension = GetExportFileExtension();
            string nameWithoutExt = Path.GetFileNameWithoutExtension(_currentVideo.FilePath);
            savePicker.SuggestedFileName = $"{nameWithoutExt}_{exportScope}{extension}";

            // Each format offers exactly one file type; the ALAC variants share their container's
            // extension, and any format not listed falls back to MP4.
            switch (_exportSettings.Format)
            {
                case ExportFormat.AVI:
                    savePicker.FileTypeChoices.Add("AVI Video", new List<string>() { ".avi" });
                    break;
                case ExportFormat.MOV:
                case ExportFormat.MOV_ALAC:
                    savePicker.FileTypeChoices.Add("MOV Video", new List<string>() { ".mov" });
                    break;
                case ExportFormat.MKV:
                case ExportFormat.MKV_ALAC:
                    savePicker.FileTypeChoices.Add("MKV Video", new List<string>() { ".mkv" });
                    break;
                case ExportFormat.MP3:
                    savePicker.FileTypeChoices.Add("MP3 Audio", new List<string>() { ".mp3" });
                    break;
                default:
                    savePicker.FileTypeChoices.Add("MP4 Video", new List<string>() { ".mp4" });
                    break;
            }

            // A desktop WinUI picker needs an owner window handle before it can be shown.
            nint windowHandle = WindowNative.GetWindowHandle(this);
            InitializeWithWindow.Initialize(savePicker, windowHandle);

            // Stays null when the picker throws or the user cancels, and in both cases nothing
            // further happens.
            StorageFile file = null;
            try
            {
                file = await savePicker.PickSaveFileAsync();
            }
            catch
            {
                await ShowMessageDialog("Error", "Unable to select the save location. The file may already exist or be in use.");
            }
            
            if (file != null)
            {
                string exportLabel = "Exporting full video...";
                TextBlock statusText = new TextBlock { Text = exportLabel, Margin = new Thickness(0, 0, 0, 8) };
                ProgressBar progressBar = new ProgressBar
                {
                    Minimum = 0,
                    Maximum = 100,
                    Value = 0
                };

                // Closing this dialog with Cancel also signals the token below; the export itself
                // is awaited separately.
                var dialog = new ContentDialog
                {
                    Title = "Exporting",
                    Content = new StackPanel
                    {
                        Children = { statusText, progressBar }
                    },
                    CloseButtonText = "Cancel",
                    XamlRoot = this.Content.XamlRoot
                };

                // Cancel stops the exporter, which removes the partial file and returns false.
                using var cancel = new CancellationTokenSource();
                dialog.CloseButtonClick += (sender, args) => cancel.Cancel();
                // Not awaited here, so the export can run while the dialog stays open.
                var dialogTask = dialog.ShowAsync();

                // Progress callbacks can arrive off the UI thread, so the controls are updated
                // through the dispatcher. A fraction of 0.425 shows the bar at 42.5 and the text
                // "Exporting full video... - 42.5%".
                var progressReporter = new System.Progress<double>(fraction =>
                {
                    // The exporter reports a fraction from 0 to 1.
                    double percent = fraction * 100;
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        if (progressBar != null)
                        {
                            progressBar.Value = percent;
                        }
                        if (statusText != null)
                        {
                            statusText.Text = $"{exportLabel} - {percent:F1}%";
                        }
                    });
                });

                _isEncoding = true;
                // Settings are built fresh at this point, while the segment rules come from the
                // snapshot taken before the picker.
                bool exportSuccess = await FFmpegExporter.ExportFullVideoAsync(_currentVideo.FilePath, file.Path, BuildExportSettings(), progressReporter, batchSnapshot, cancel.Token);
                _isEncoding = false;
                // The result dialog below can open only once this one has closed.
                dialog.Hide();
                // Awaiting the show task waits until the dialog has actually finished closing.
                await dialogTask;
                
                if (exportSuccess)
                {
                    try
                    {
                        // GetDirectoryName returns null for a root path; it is turned into an
                        // empty string, and an empty directory stops the Open Folder action later
                        // on.
                        string? directoryPath = Path.GetDirectoryName(file.Path);
                        
                        if (directoryPath == null) directoryPath = string.Empty;
                        
                        var result = new ContentDialog
                        {
                            Title = "Export Complete",
                            Content = $"Video exported successfully!\n\nFile: {file.Path}\nFormat: {_exportSettings.Format}",
                            PrimaryButtonText = string.IsNullOrEmpty(directoryPath) ? "Open Folder" : "Open Folder",
                            CloseButtonText = "OK",
                            XamlRoot = this.Content.XamlRoot
                        };
                        try
                        {
                            // The button styles are optional: if the resources are missing or the
                            // lookup throws, the dialog keeps its default styles.
                            if (Microsoft.UI.Xaml.Application.Current?.Resources is ResourceDictionary r &&
                                r.ContainsKey("AppAccentButtonStyle"))
                            {
                                result.PrimaryButtonStyle = r["AppAccentButtonStyle"] as Style;
                                result.CloseButtonStyle = r["AppButtonStyle"] as Style;
                            }
                        }
                        catch
                        {
                        }

                        var dialogResult = await result.ShowAsync();

                        // Open Folder acts only on the primary button and only when a directory is
                        // known.
                        if (dialogResult == ContentDialogResult.Primary && !string.IsNullOrEmpty(directoryPath))
                        {
                            try
                            {
                                // The /select argument opens Explorer with the exported file
                                // highlighted. If the process cannot start, the folder is opened
                                // through Launcher instead, and only a failure there is shown to
                                // the user.
                                System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{file.Path}\"");
                            }
                            catch (Exception)
                            {
                                try
                                {
                                    await Launcher.LaunchFolderPathAsync(directoryPath);
                                }
                                catch (Exception ex)
                                {
                                    await ShowMessageDialog("Error", $"Failed to open folder:\n{ex.Message}");
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // If building or showing the result dialog throws, a plain message still
                        // reports the success.
                        await ShowMessageDialog("Export Complete", $"Video exported successfully!\n\nFile: {file.Path}\nFormat: {_exportSettings.Format}");
                    }
                }
                else if (!cancel.IsCancellationRequested)
                {
                    // Shown only when the export failed without a cancel; a cancelled export ends
                    // silently.
                    await ShowMessageDialog("Export Failed", "FFmpeg.AutoGen failed to export the video.\n\nCheck the debug output for details.");
                }
            }
        }

        private async Task LoadProject(StorageFile file)
        {
            try
            {
                // A null result means the file could not be read; the editor state is left as it
                // was.
                ProjectSettings? project = await ProjectManager.LoadProjectAsync(file);

                if (project == null)
                {
                    await ShowMessageDialog("Error", "Failed to load project file. The file may be corrupted or in an invalid format.");
                    return;
                }

                // The current project is replaced before the video loads, and the unsaved flag is
                // cleared because the state now matches the file.
                _currentProject = project;
                _currentProjectFilePath = file.Path;
                _hasUnsavedChanges = false;

                try
                {
                    // The preview must be cleared on the UI thread, so the work is queued there
                    // when this runs elsewhere; any error while clearing is ignored.
                    if (!DispatcherQueue.HasThreadAccess)
                    {
                        await DispatcherQueue.EnqueueAsync(() =>
                        {
                            ClearPreviewDisplay();
                            return Task.CompletedTask;
                        });
                    }
                    else
                    {
                        ClearPreviewDisplay();
                    }
                }
                catch (Exception)
                {
                }
                // The preview is cleared, so the project's video is opened again even when it is
                // the one already loaded.
                _currentVideo = null;

                // _nextSegmentId is raised past the largest loaded Id and never lowered. For
                // example, loading ids 3 and 7 while it is 5 sets it to 8, so new segments do not
                // reuse an id.
                _batchSegments.Clear();
                // -1 means no segment is open for editing.
                _currentlyEditingSegmentId = -1;
                foreach (var segment in project.BatchSegments)
                {
                    // Fills what a segment from an older project file can lack.
                    segment.EnsureFiveColumnFormat();
                    _batchSegments.Add(segment);
                    if (segment.Id >= _nextSegmentId)
                    {
                        _nextSegmentId = segment.Id + 1;
                    }
                }

                foreach (var segment in _batchSegments)
                {
                    // A color with alpha 0 is treated as unassigned, and such a segment gets the
                    // next palette color.
                    if (segment.Color.A == 0)
                    {
                        segment.Color = GetNextSegmentColor();
                    }
                }

                _exportSettings = project.ExportSettings;
                SyncVideoPlaybackModeUI();
                SyncVideoVolumeBoostUI();
                SyncExhibitStickerUI();
                SyncPlaybackSpeedComboBox(_exportSettings.PlaybackRate);
                // The box is set with its handler detached, so the speed Play applies is set here.
                _playbackSpeed = _exportSettings.PlaybackRate;
                SyncExportFormatUI();
                // The frame extraction range is shown as plain numbers in the two boxes.
                FrameFromTextBox.Text = project.FrameExtractionFrom.ToString();
                FrameToTextBox.Text = project.FrameExtractionTo.ToString();

                if (!string.IsNullOrEmpty(project.VideoFilePath))
                {
                    var videoPath = project.VideoFilePath;
                    // If the user declines, or closes the picker without choosing, videoPath keeps
                    // the missing path. GetFileFromPathAsync then throws, and the warning below is
                    // shown.
                    if (!File.Exists(videoPath))
                    {
                        // Video file not found - prompt user to locate it
                        var locate = await ShowConfirmationDialog(
                            "Video Not Found",
                            $"The video file associated with this project was not found:\n\n{videoPath}\n\n" +
                            "Would you like to locate the video file?",
                            "Locate Video",
                            "Cancel");

                        if (locate)
                        {
                            // User wants to locate the video
                            var filePicker = new Windows.Storage.Pickers.FileOpenPicker();
                            var hwnd = WindowNative.GetWindowHandle(this);
                            InitializeWithWindow.Initialize(filePicker, hwnd);

                            filePicker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.VideosLibrary;
                            filePicker.FileTypeFilter.Add(".mp4");
                            filePicker.FileTypeFilter.Add(".avi");
                            filePicker.FileTypeFilter.Add(".mov");
                            filePicker.FileTypeFilter.Add(".mkv");
                            filePicker.FileTypeFilter.Add(".wmv");
                            filePicker.FileTypeFilter.Add(".flv");
                            filePicker.FileTypeFilter.Add(".webm");

                            var pickedVideo = await filePicker.PickSingleFileAsync();
                            if (pickedVideo != null)
                            {
                                // Update project with new video path
                                videoPath = pickedVideo.Path;
                                // Only the in-memory project gets the new path; the file on disk
                                // still holds the old one until it is saved.
                                _currentProject.VideoFilePath = videoPath;
                            }
                        }
                    }

                    try
                    {
                        // Any failure to open or load the video still leaves the project loaded,
                        // and only a warning is shown.
                        StorageFile videoFile = await StorageFile.GetFileFromPathAsync(videoPath);
                        await LoadVideoFile(videoFile);
                    }
                    catch (Exception)
                    {
                        await ShowMessageDialog("Warning", $"Project loaded, but video file could not be found:\n{project.VideoFilePath}\n\nPlease open the video manually.");
                    }
                }

                if (this.VolumeBoostSlider != null && this.VolumeBoostValue != null)
                {
                    // The setting holds a fraction and the slider shows a rounded percent, so 1.5
                    // gives 150 and the text "150 %".
                    this.VolumeBoostSlider.Value = Math.Round(project.ExportSettings.VolumeBoostPercent * 100, 0);
                    this.VolumeBoostValue.Text = $"{this.VolumeBoostSlider.Value:F0} %";
                }

                // Restored after the video load, which starts a new video at its full range and
                // at frame 1.
                _trimStartTime = project.TrimStartTime;
                _trimStopTime = project.TrimStopTime;
                _currentPosition = project.CurrentPosition;
                // Seeks the newly loaded video to the saved position; with no video loaded, the
                // position value is still restored.
                SeekToPosition(_currentPosition);

                UpdateTrimUI();
                UpdateBatchSegmentsUI();
                try
                {
                    // The saved rate is applied to whichever player exists, and any player error
                    // is ignored so the load can finish.
                    if (_vlcPlayer != null)
                    {
                        _vlcPlayer.SetPlaybackRate((float)_exportSettings.PlaybackRate);
                    }
                    if (_mediaPlayer is { PlaybackSession: not null })
                        _mediaPlayer.PlaybackSession.PlaybackRate = _exportSettings.PlaybackRate;
                }
                catch (Exception) { }
                UpdateProjectNameDisplay();
                UpdateExportPanelContext(null);

                // The video line shows None when no video could be loaded, and the segment count
                // comes from the project as read.
                await ShowMessageDialog("Project Loaded",
                    $"Project '{_currentProject.ProjectName}' loaded successfully!\n\n" +
                    $"Video: {_currentVideo?.FilePath ?? "None"}\n" +
                    $"Segments: {_currentProject.BatchSegments.Count}\n" +
                    $"Modified: {_currentProject.LastModifiedDate:g}");
            }
            catch (Exception ex)
            {
                // Any other exception ends the load with this message; state already assigned
                // before the failure stays in place.
                await ShowMessageDialog("Error", $"Failed to load project:\n{ex.Message}");
            }
        }
    }
}
