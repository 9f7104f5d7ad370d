/*
 * Keeps the export-format and exhibit-sticker controls in step with the stored settings, builds
 * the settings object used for export, and handles marking, showing and previewing a trim
 * selection. Each sync step uses the same pattern: detach the control's change handler, write the
 * value, then reattach it, so a value set in code is not taken as a user edit. The shared state is
 * _exportSettings, the trim times _trimStartTime and _trimStopTime, _currentPosition, the
 * _isUpdatingTrimUI guard and the preview fields _previewStopTime and _isPreviewPlaying. Trim
 * times are always written before UpdateTrimButtonStates runs, because that method validates the
 * current times to decide which buttons are enabled.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using System.Buffers;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
using WinRT;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using AudioVideoEditor.Models;
using AudioVideoEditor.Services;

// System and non-MS libraries
using LibVLCSharp.Shared;

namespace AudioVideoEditor {
    public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window
    {
        /// <summary>
        /// Selects the format combo box item whose Tag matches the stored format. If no item
        /// carries that tag, the previous selection stays. When the combo box is null, nothing
        /// happens.
        /// </summary>
        void SyncExportFormatUI()
        {
            if (ExportFormatComboBox != null)
            {
                // While it is detached, setting SelectedItem below does not run
                // ExportFormat_Changed. The matching reattach comes after the loop and sits inside
                // the same null check, so the two stay paired.
                ExportFormatComboBox.SelectionChanged -= ExportFormat_Changed;
                // Translates the enum into the item's Tag text. For example, ExportFormat.MKV_ALAC
                // gives "MKV_ALAC". Any format not listed falls back to "MP4", which is the same
                // tag MP4_H264 uses.
                string targetTag = _exportSettings.Format switch
                {
                    ExportFormat.MP4_H264_ALAC => "MP4_ALAC",
                    ExportFormat.MKV_ALAC => "MKV_ALAC",
                    ExportFormat.MOV_ALAC => "MOV_ALAC",
                    ExportFormat.MP4_H264 => "MP4",
                    ExportFormat.MKV => "MKV",
                    ExportFormat.MOV => "MOV",
                    ExportFormat.AVI => "AVI",
                    ExportFormat.MP3 => "MP3",
                    _ => "MP4",
                };
                foreach (var item in ExportFormatComboBox.Items)
                {
                    // Items that are not ComboBoxItem, or whose Tag is not a string, are skipped.
                    // Tags are compared without regard to case, and the first match wins.
                    if (item is ComboBoxItem cbi && cbi.Tag is string tag &&
                        string.Equals(tag, targetTag, StringComparison.OrdinalIgnoreCase))
                    {
                        ExportFormatComboBox.SelectedItem = cbi;
                        break;
                    }
                }
                ExportFormatComboBox.SelectionChanged += ExportFormat_Changed;
            }
        }

        // Synchronize exhibit sticker UI from _exportSettings
        void SyncExhibitStickerUI()
        {
            // Any exception is swallowed, and that includes one from ApplyExhibitStickerSettings.
            // The controls after the failing step are then left as they were.
            try
            {
                // When the sticker settings are null, no control is touched, but
                // ApplyExhibitStickerSettings below still runs.
                if (_exportSettings.ExhibitStickerSettings != null)
                {
                    // Style ComboBox
                    if (ExhibitStickerStyleComboBox != null)
                    {
                        ExhibitStickerStyleComboBox.SelectionChanged -= ExhibitStickerStyleComboBox_SelectionChanged;
                        // Matches on the Tag text against the enum member name, ignoring case. For
                        // example, ExhibitStyle.None matches a Tag of "none". With no match, the
                        // current selection is kept.
                        var styleItem = ExhibitStickerStyleComboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(cbi => cbi.Tag != null && string.Equals(cbi.Tag.ToString(), _exportSettings.ExhibitStickerSettings.Style.ToString(), StringComparison.OrdinalIgnoreCase));
                        if (styleItem != null) ExhibitStickerStyleComboBox.SelectedItem = styleItem;
                        ExhibitStickerStyleComboBox.SelectionChanged += ExhibitStickerStyleComboBox_SelectionChanged;
                    }

                    // Location ComboBox
                    if (ExhibitStickerLocationComboBox != null)
                    {
                        ExhibitStickerLocationComboBox.SelectionChanged -= ExhibitStickerLocationComboBox_SelectionChanged;
                        // Finds the item by index; -1 means no Tag matched the stored Location, so
                        // SelectedIndex is left unchanged.
                        int locIndex = -1;
                        for (int i = 0; i < ExhibitStickerLocationComboBox.Items.Count; i++)
                        {
                            if (ExhibitStickerLocationComboBox.Items[i] is ComboBoxItem cbi && cbi.Tag != null && string.Equals(cbi.Tag.ToString(), _exportSettings.ExhibitStickerSettings.Location.ToString(), StringComparison.OrdinalIgnoreCase))
                            {
                                locIndex = i;
                                break;
                            }
                        }
                        if (locIndex >= 0) ExhibitStickerLocationComboBox.SelectedIndex = locIndex;
                        ExhibitStickerLocationComboBox.SelectionChanged += ExhibitStickerLocationComboBox_SelectionChanged;
                    }

                    // Offset Slider
                    if (ExhibitStickerOffsetSlider != null)
                    {
                        ExhibitStickerOffsetSlider.ValueChanged -= ExhibitStickerOffsetSlider_ValueChanged;
                        // Assigned straight from the settings. A WinUI Slider coerces a Value
                        // outside its Minimum and Maximum into that range.
                        ExhibitStickerOffsetSlider.Value = _exportSettings.ExhibitStickerSettings.Offset;
                        ExhibitStickerOffsetSlider.ValueChanged += ExhibitStickerOffsetSlider_ValueChanged;
                    }

                    // Size Slider
                    if (ExhibitStickerSizeSlider != null)
                    {
                        ExhibitStickerSizeSlider.ValueChanged -= ExhibitStickerSizeSlider_ValueChanged;
                        ExhibitStickerSizeSlider.Value = _exportSettings.ExhibitStickerSettings.Size;
                        ExhibitStickerSizeSlider.ValueChanged += ExhibitStickerSizeSlider_ValueChanged;
                    }

                    // Opacity Slider
                    if (ExhibitStickerOpacitySlider != null)
                    {
                        ExhibitStickerOpacitySlider.ValueChanged -= ExhibitStickerOpacitySlider_ValueChanged;
                        ExhibitStickerOpacitySlider.Value = _exportSettings.ExhibitStickerSettings.Opacity;
                        ExhibitStickerOpacitySlider.ValueChanged += ExhibitStickerOpacitySlider_ValueChanged;
                    }

                    // Text TextBox
                    if (ExhibitStickerTextBox != null)
                    {
                        ExhibitStickerTextBox.TextChanged -= ExhibitStickerTextBox_TextChanged;
                        // A null Text is shown as an empty box rather than left at the previous
                        // contents.
                        ExhibitStickerTextBox.Text = _exportSettings.ExhibitStickerSettings.Text ?? string.Empty;
                        ExhibitStickerTextBox.TextChanged += ExhibitStickerTextBox_TextChanged;
                    }

                    // Text Size Slider
                    if (ExhibitStickerTextSizeSlider != null)
                    {
                        ExhibitStickerTextSizeSlider.ValueChanged -= ExhibitStickerTextSizeSlider_ValueChanged;
                        // A stored size of zero or less is shown as 10. For example, TextFontSize
                        // 0 gives slider 10 and label "10%", and 12.6 gives label "13%" because F0
                        // rounds.
                        double textFontSize = _exportSettings.ExhibitStickerSettings.TextFontSize > 0 ? _exportSettings.ExhibitStickerSettings.TextFontSize : 10;
                        ExhibitStickerTextSizeSlider.Value = textFontSize;
                        ExhibitStickerTextSizeSlider.ValueChanged += ExhibitStickerTextSizeSlider_ValueChanged;
                        if (ExhibitStickerTextSizeValue != null)
                        {
                            ExhibitStickerTextSizeValue.Text = textFontSize > 0 ? $"{textFontSize:F0}%" : "Auto";
                        }
                    }

                    // Text Position Slider
                    if (ExhibitStickerTextPositionSlider != null)
                    {
                        ExhibitStickerTextPositionSlider.ValueChanged -= ExhibitStickerTextPositionSlider_ValueChanged;
                        ExhibitStickerTextPositionSlider.Value = _exportSettings.ExhibitStickerSettings.TextPosition;
                        ExhibitStickerTextPositionSlider.ValueChanged += ExhibitStickerTextPositionSlider_ValueChanged;
                        if (ExhibitStickerTextPositionValue != null)
                        {
                            // The label is formatted from the stored TextPosition with no
                            // decimals, so 33.4 shows "33%".
                            ExhibitStickerTextPositionValue.Text = $"{_exportSettings.ExhibitStickerSettings.TextPosition:F0}%";
                        }
                    }
                }
                // Runs after every control has been written and its handler reattached, so it sees
                // the synced controls.
                ApplyExhibitStickerSettings();
            }
            catch (Exception)
            {
                // Silently handle sync errors
            }
        }

        // Synchronize segment-level exhibit sticker UI
        private void SyncSegmentExhibitStickerUI(SegmentExhibitSticker exhibitSticker)
        {
            // A disabled segment sticker selects the "SameAsVideo" item, hides the settings panel
            // and returns without touching the detail controls. The caller must pass a non-null
            // sticker. The mode combo box and panel are used without null checks.
            if (!exhibitSticker.Enabled)
            {
                // Set to "Same as Video"
                foreach (ComboBoxItem item in SegmentExhibitStickerComboBox.Items)
                {
                    // The foreach casts every item to ComboBoxItem and each Tag to string, so an
                    // item or Tag of another type throws here. The == comparison is
                    // case-sensitive, unlike the Tag matches further down.
                    if ((string)item.Tag == "SameAsVideo")
                    {
                        // Detached like every other control here, so showing a segment does not
                        // mark the project modified.
                        SegmentExhibitStickerComboBox.SelectionChanged -= SegmentExhibitStickerComboBox_SelectionChanged;
                        SegmentExhibitStickerComboBox.SelectedItem = item;
                        SegmentExhibitStickerComboBox.SelectionChanged += SegmentExhibitStickerComboBox_SelectionChanged;
                        break;
                    }
                }
                SegmentExhibitStickerSettingsPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // Set to "Custom"
            foreach (ComboBoxItem item in SegmentExhibitStickerComboBox.Items)
            {
                // The enabled case selects "Custom" under the same cast and case-sensitive rules,
                // with the handler detached so the selection is not taken as a user edit.
                if ((string)item.Tag == "Custom")
                {
                    SegmentExhibitStickerComboBox.SelectionChanged -= SegmentExhibitStickerComboBox_SelectionChanged;
                    SegmentExhibitStickerComboBox.SelectedItem = item;
                    SegmentExhibitStickerComboBox.SelectionChanged += SegmentExhibitStickerComboBox_SelectionChanged;
                    break;
                }
            }

            // Show settings panel
            SegmentExhibitStickerSettingsPanel.Visibility = Visibility.Visible;

            // Style ComboBox
            if (SegmentExhibitStickerStyleComboBox != null)
            {
                SegmentExhibitStickerStyleComboBox.SelectionChanged -= SegmentExhibitStickerStyleComboBox_SelectionChanged;
                // Uses the same index search as the Location lookup in SyncExhibitStickerUI, but
                // against this segment's Style. -1 leaves the selection unchanged.
                int styleIndex = -1;
                for (int i = 0; i < SegmentExhibitStickerStyleComboBox.Items.Count; i++)
                {
                    if (SegmentExhibitStickerStyleComboBox.Items[i] is ComboBoxItem item &&
                        item.Tag != null &&
                        string.Equals(item.Tag.ToString(), exhibitSticker.Style.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        styleIndex = i;
                        break;
                    }
                }
                if (styleIndex >= 0) SegmentExhibitStickerStyleComboBox.SelectedIndex = styleIndex;
                SegmentExhibitStickerStyleComboBox.SelectionChanged += SegmentExhibitStickerStyleComboBox_SelectionChanged;
            }

            // Location ComboBox
            if (SegmentExhibitStickerLocationComboBox != null)
            {
                SegmentExhibitStickerLocationComboBox.SelectionChanged -= SegmentExhibitStickerLocationComboBox_SelectionChanged;
                // Finds the item whose Tag equals the segment's Location name, ignoring case; no
                // match keeps the current item.
                int locIndex = -1;
                for (int i = 0; i < SegmentExhibitStickerLocationComboBox.Items.Count; i++)
                {
                    if (SegmentExhibitStickerLocationComboBox.Items[i] is ComboBoxItem item &&
                        item.Tag != null &&
                        string.Equals(item.Tag.ToString(), exhibitSticker.Location.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        locIndex = i;
                        break;
                    }
                }
                if (locIndex >= 0) SegmentExhibitStickerLocationComboBox.SelectedIndex = locIndex;
                SegmentExhibitStickerLocationComboBox.SelectionChanged += SegmentExhibitStickerLocationComboBox_SelectionChanged;
            }

            // Offset Slider
            if (SegmentExhibitStickerOffsetSlider != null)
            {
                SegmentExhibitStickerOffsetSlider.ValueChanged -= SegmentExhibitStickerOffsetSlider_ValueChanged;
                // Offset, Size and Opacity below are copied unchanged from the segment sticker,
                // each with its handler detached around the write.
                SegmentExhibitStickerOffsetSlider.Value = exhibitSticker.Offset;
                SegmentExhibitStickerOffsetSlider.ValueChanged += SegmentExhibitStickerOffsetSlider_ValueChanged;
            }

            // Size Slider
            if (SegmentExhibitStickerSizeSlider != null)
            {
                SegmentExhibitStickerSizeSlider.ValueChanged -= SegmentExhibitStickerSizeSlider_ValueChanged;
                SegmentExhibitStickerSizeSlider.Value = exhibitSticker.Size;
                SegmentExhibitStickerSizeSlider.ValueChanged += SegmentExhibitStickerSizeSlider_ValueChanged;
            }

            // Opacity Slider
            if (SegmentExhibitStickerOpacitySlider != null)
            {
                SegmentExhibitStickerOpacitySlider.ValueChanged -= SegmentExhibitStickerOpacitySlider_ValueChanged;
                SegmentExhibitStickerOpacitySlider.Value = exhibitSticker.Opacity;
                SegmentExhibitStickerOpacitySlider.ValueChanged += SegmentExhibitStickerOpacitySlider_ValueChanged;
            }

            // Text TextBox
            if (SegmentExhibitStickerTextBox != null)
            {
                SegmentExhibitStickerTextBox.TextChanged -= SegmentExhibitStickerTextBox_TextChanged;
                // A null segment text is shown as an empty box.
                SegmentExhibitStickerTextBox.Text = exhibitSticker.Text ?? string.Empty;
                SegmentExhibitStickerTextBox.TextChanged += SegmentExhibitStickerTextBox_TextChanged;
            }

            // Text Size Slider
            if (SegmentExhibitStickerTextSizeSlider != null)
            {
                SegmentExhibitStickerTextSizeSlider.ValueChanged -= SegmentExhibitStickerTextSizeSlider_ValueChanged;
                // Same default as the video-wide sticker: a size of zero or less shows as 10. The
                // label here always uses the "%" form.
                double textFontSize = exhibitSticker.TextFontSize > 0 ? exhibitSticker.TextFontSize : 10;
                SegmentExhibitStickerTextSizeSlider.Value = textFontSize;
                SegmentExhibitStickerTextSizeSlider.ValueChanged += SegmentExhibitStickerTextSizeSlider_ValueChanged;
                if (SegmentExhibitStickerTextSizeValue != null)
                {
                    SegmentExhibitStickerTextSizeValue.Text = $"{textFontSize:F0}%";
                }
            }

            // Text Position Slider
            if (SegmentExhibitStickerTextPositionSlider != null)
            {
                SegmentExhibitStickerTextPositionSlider.ValueChanged -= SegmentExhibitStickerTextPositionSlider_ValueChanged;
                SegmentExhibitStickerTextPositionSlider.Value = exhibitSticker.TextPosition;
                SegmentExhibitStickerTextPositionSlider.ValueChanged += SegmentExhibitStickerTextPositionSlider_ValueChanged;
                if (SegmentExhibitStickerTextPositionValue != null)
                {
                    // Formats the stored TextPosition with no decimals, so 66.7 shows "67%".
                    SegmentExhibitStickerTextPositionValue.Text = $"{exhibitSticker.TextPosition:F0}%";
                }
            }
        }

        /// <summary>
        /// Returns a new ExportSettings built from _exportSettings. Fields not listed here are left
        /// at the defaults of a new ExportSettings.
        /// </summary>
        private ExportSettings BuildExportSettings()
        {
            // PlaybackRate is raised to at least MinPlaybackRate(); if that returned 0.25, a
            // stored 0.1 would export at 0.25. The ?? binds before ?:, so a licensed build passes
            // the stored sticker, or a default ExhibitSticker when it is null. An unlicensed build
            // always passes one with Style None.
            return new ExportSettings
            {
                RedactionMode = _exportSettings.RedactionMode,
                VolumeBoostPercent = _exportSettings.VolumeBoostPercent,
                PreventClipping = _exportSettings.PreventClipping,
                Format = _exportSettings.Format,
                PlaybackRate = Math.Max(_exportSettings.PlaybackRate, MinPlaybackRate()),
                // Pass through exhibit sticker settings; without the feature the export has none
                ExhibitStickerSettings = IsExhibitStickerLicensed() ? _exportSettings.ExhibitStickerSettings ?? new ExhibitSticker() : new ExhibitSticker { Style = ExhibitStyle.None }
            };
        }

        /// <summary>
        /// Extension of the format's container; the ALAC variants share their container's.
        /// </summary>
        private string GetExportFileExtension()
        {
            // MP4_H264, MP4_H264_ALAC and any format not listed all reach the default ".mp4".
            return _exportSettings.Format switch
            {
                ExportFormat.AVI => ".avi",
                ExportFormat.MOV or ExportFormat.MOV_ALAC => ".mov",
                ExportFormat.MKV or ExportFormat.MKV_ALAC => ".mkv",
                ExportFormat.MP3 => ".mp3",
                _ => ".mp4",
            };
        }

        private string BuildFFmpegArguments(string inputPath, string outputPath, TimeSpan? startTime, TimeSpan? duration)
        {
            // Legacy FFmpeg export path removed.
            return string.Empty;
        }

        private async Task<bool> RunFFmpegAsync(string arguments)
        {
            // Legacy FFmpeg export path removed.
            await Task.CompletedTask;
            return false;
        }

        /// <summary>
        /// Does nothing without a loaded video. Only when the trim or segments feature is licensed
        /// does it store the playhead as the start and mark the project modified. The two features
        /// decide separately which text boxes are refreshed.
        /// </summary>
        private void SetStartToCurrent_Click(object sender, RoutedEventArgs e)
        {
            if (_currentVideo == null) return;
            bool trimLicensed = IsTrimLicensed();
            bool segmentsLicensed = IsSegmentsLicensed();
            if (trimLicensed || segmentsLicensed)
            {
                _trimStartTime = _currentPosition;
            }
            if (trimLicensed)
            {
                if (TrimStartTimeTextBox != null)
                {
                    // Both time boxes are rewritten, so the stop box also shows the current
                    // _trimStopTime. The start is not checked against the stop here;
                    // ValidateTrimTimes judges that when the buttons update.
                    TrimStartTimeTextBox.Text = FormatTimeSpan(_trimStartTime);
                }
                if (TrimStopTimeTextBox != null)
                {
                    TrimStopTimeTextBox.Text = FormatTimeSpan(_trimStopTime);
                }
            }
            if (segmentsLicensed && TrimStartFrameTextBox != null)
            {
                // The frame number comes from _currentPosition, which at this point equals the
                // _trimStartTime just stored.
                TrimStartFrameTextBox.Text = TimeToFrameNumber(_currentPosition).ToString();
            }
            // Runs whether or not a license allowed the change, so button states always reflect
            // the current licenses and times.
            UpdateTrimButtonStates();
            if (trimLicensed || segmentsLicensed)
            {
                MarkProjectAsModified();
            }
        }

        /// <summary>
        /// Mirror of SetStartToCurrent_Click for the stop point. It writes _trimStopTime and the
        /// stop frame box, and refreshes both time boxes.
        /// </summary>
        private void SetStopToCurrent_Click(object sender, RoutedEventArgs e)
        {
            if (_currentVideo == null) return;
            bool trimLicensed = IsTrimLicensed();
            bool segmentsLicensed = IsSegmentsLicensed();
            if (trimLicensed || segmentsLicensed)
            {
                _trimStopTime = _currentPosition;
            }
            if (trimLicensed)
            {
                if (TrimStartTimeTextBox != null)
                {
                    TrimStartTimeTextBox.Text = FormatTimeSpan(_trimStartTime);
                }
                if (TrimStopTimeTextBox != null)
                {
                    TrimStopTimeTextBox.Text = FormatTimeSpan(_trimStopTime);
                }
            }
            if (segmentsLicensed && TrimStopFrameTextBox != null)
            {
                // Shows the stop frame from the same playhead position just stored in
                // _trimStopTime.
                TrimStopFrameTextBox.Text = TimeToFrameNumber(_currentPosition).ToString();
            }
            UpdateTrimButtonStates();
            if (trimLicensed || segmentsLicensed)
            {
                MarkProjectAsModified();
            }
        }

        /// <summary>
        /// Rewrites all four trim boxes from the stored times. It returns at once without a video,
        /// and a nested call made while a refresh is running also returns at once.
        /// </summary>
        private void UpdateTrimUI()
        {
            if (_currentVideo == null || _isUpdatingTrimUI) return;

            // A call from another thread is queued onto the UI thread and rechecks the guards when
            // it runs. If TryEnqueue returns false, the update is dropped.
            if (!DispatcherQueue.HasThreadAccess)
            {
                DispatcherQueue.TryEnqueue(() => UpdateTrimUI());
                return;
            }

            // Any exception during the refresh is swallowed. The finally block clears
            // _isUpdatingTrimUI, so later calls are not blocked by a failed one.
            try
            {
                _isUpdatingTrimUI = true;

                if (TrimStartTimeTextBox != null)
                {
                    TrimStartTimeTextBox.Text = FormatTimeSpan(_trimStartTime);
                }
                if (TrimStopTimeTextBox != null)
                {
                    TrimStopTimeTextBox.Text = FormatTimeSpan(_trimStopTime);
                }
                if (TrimStartFrameTextBox != null)
                {
                    // Frame numbers are derived from the stored times, not the playhead, so they
                    // match the time boxes above them.
                    var startFrame = TimeToFrameNumber(_trimStartTime);
                    TrimStartFrameTextBox.Text = startFrame.ToString();
                }
                if (TrimStopFrameTextBox != null)
                {
                    var stopFrame = TimeToFrameNumber(_trimStopTime);
                    TrimStopFrameTextBox.Text = stopFrame.ToString();
                }

                UpdateTrimButtonStates();
            }
            catch (Exception)
            {
            }
            finally
            {
                _isUpdatingTrimUI = false;
            }
        }

        /// <summary>
        /// Preview needs both a valid selection and the trim license. AddSelection depends only on
        /// the segments license, whatever the selection.
        /// </summary>
        private void UpdateTrimButtonStates()
        {
            bool validSelection = ValidateTrimTimes();
            bool trimLicensed = IsTrimLicensed();
            bool segmentsLicensed = IsSegmentsLicensed();

            if (PreviewSelection != null) PreviewSelection.IsEnabled = validSelection && trimLicensed;

            if (AddSelection != null) AddSelection.IsEnabled = segmentsLicensed;
        }

        private async void PreviewSelection_Click(object sender, RoutedEventArgs e)
        {
            // Gate order is license, then selection validity, then player presence. Each failing
            // gate shows its own dialog and stops.
            if (!FeatureManager.IsFeatureEnabled("trim"))
            {
                await ShowMessageDialog("Feature Disabled", "Trim/Selection preview is disabled by your license.");
                return;
            }
            if (!ValidateTrimTimes())
            {
                // The dialog includes both current times, for example "00:10 → 00:05" when the
                // stop lies before the start, using whatever FormatTimeSpan produces.
                await ShowMessageDialog("Invalid Selection",
                    "Please ensure:\n• Start time is before stop time\n• Times are within video duration\n\nCurrent selection: " +
                    $"{FormatTimeSpan(_trimStartTime)} → {FormatTimeSpan(_trimStopTime)}");
                return;
            }

            if (_vlcPlayer == null)
            {
                await ShowMessageDialog("No Video", "Please load a video first.");
                return;
            }

            try
            {
                // Stop any current playback first
                _isPreviewPlaying = false;
                // The preview flag is cleared before pausing and seeking, and set again only after
                // _previewStopTime holds the new stop. A stale stop time is therefore never paired
                // with an active preview.
                _vlcPlayer.Pause();

                // Ensure audio is enabled for preview, unless the user has muted it
                _vlcPlayer.SetVolume(_isMuted ? 0f : 1.0f);

                // Give VLC time to fully pause before seeking
                await Task.Delay(50);

                // Seek to start of selection
                _vlcPlayer.Seek(_trimStartTime);

                // Give VLC time to complete the seek operation
                await Task.Delay(150);

                // Set stop time to the selection's end
                _previewStopTime = _trimStopTime;

                // Start playback - it will automatically stop at _previewStopTime
                _isPreviewPlaying = true;
                // The two delays above are fixed waits rather than waits on player events, so
                // playback starts roughly 200 ms after the click.
                _vlcPlayer.Play();
                UpdatePlayPauseButton();
            }
            catch (Exception ex)
            {
                // Failures from the player calls are reported in a dialog instead of escaping this
                // async void handler.
                await ShowMessageDialog("Preview Error", $"Failed to preview selection:\n{ex.Message}");
            }
        }
    }
}
