/*
 * Handles the right-hand export options panel of the main window. Each change handler reads its
 * radio buttons, slider or checkbox and writes the value either into the project-wide
 * _exportSettings or into the segment whose Id equals _currentlyEditingSegmentId. It calls
 * MarkProjectAsModified only when the stored value actually differs. UpdateExportPanelContext
 * switches the panel between full-video and segment mode, showing feature-gated panels only when
 * FeatureManager or IsPlaybackModeLicensed allows them. The Sync methods then copy stored values
 * back into the controls. The slider, playback-radio and speed-combo syncs detach their change
 * handlers while they do this, so displaying values does not write them back.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Input;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using AudioVideoEditor.Models;
using AudioVideoEditor.Services;
using WinRT;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace AudioVideoEditor
{
    public sealed partial class MainWindow : Window
    {
    #region Settings Dialog

        /// <summary>
        /// This handler does nothing but forward the click to the project settings dialog; it is
        /// async void because it is an event handler.
        /// </summary>
        private async void Settings_Click(object sender, RoutedEventArgs e)
        {
            await OpenProjectSettings();
        }
    #endregion

        private void VolumeBoostSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            // The text block may not exist yet when the slider raises ValueChanged, for example
            // during page setup. In that case the guard returns before anything is stored.
            if (VolumeBoostValue == null) return;

            double uiValue = e.NewValue;
            // The slider works in percent and the settings store a factor, so a slider value of
            // 150 is stored as 1.5.
            double backendValue = uiValue / 100.0;

            VolumeBoostValue.Text = $"{uiValue:F0} %";
            // The old and new values are compared before the assignment, so the project is marked
            // modified only on a real change.
            if (_exportSettings.VolumeBoostPercent != backendValue) MarkProjectAsModified();
            _exportSettings.VolumeBoostPercent = backendValue;
        }

        private void PreventClipping_Changed(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, so "== true" treats an indeterminate or missing checkbox as
            // false, both in this comparison and in the stored value.
            if (_exportSettings.PreventClipping != (PreventClippingCheckBox?.IsChecked == true)) MarkProjectAsModified();
            _exportSettings.PreventClipping = PreventClippingCheckBox?.IsChecked == true;
        }

        private void VideoRedactionMode_Changed(object sender, RoutedEventArgs e)
        {
            // When the redaction feature is disabled, the stored mode is left unchanged and the
            // project is not marked modified.
            if (!FeatureManager.IsFeatureEnabled("redaction_mode")) return;

            VideoRedactionMode mode;
            // The radios are checked in order, and AudioAndVideo is the fallback when neither of
            // the first two is checked or when those controls are null.
            if (RedactionVideoOnly?.IsChecked == true) mode = VideoRedactionMode.VideoOnly;
            else if (RedactionAudioOnly?.IsChecked == true) mode = VideoRedactionMode.AudioOnly;
            else mode = VideoRedactionMode.AudioAndVideo;

            if (_exportSettings.RedactionMode != mode) MarkProjectAsModified();
            _exportSettings.RedactionMode = mode;
        }

        private void SegmentRedactionMode_Changed(object sender, RoutedEventArgs e)
        {
            if (!FeatureManager.IsFeatureEnabled("redaction_mode")) return;

            SegmentRedactionMode mode;
            // Trim and Keep are tested first; any other state, including missing controls, yields
            // BlackBox.
            if (RedactionTrim?.IsChecked == true) mode = SegmentRedactionMode.Trim;
            else if (RedactionKeep?.IsChecked == true) mode = SegmentRedactionMode.Keep;
            else mode = SegmentRedactionMode.BlackBox;

            // With no segment selected, the computed mode is discarded and nothing is marked
            // modified.
            var segment = GetSelectedSegment();
            if (segment != null)
            {
                if (segment.SegmentRedactionMode != mode) MarkProjectAsModified();
                segment.SegmentRedactionMode = mode;
            }
        }

        private void SegmentAudioMode_Changed(object sender, RoutedEventArgs e)
        {
            // Only an explicit Keep selection keeps the audio; every other state maps to Silence.
            SegmentAudioMode mode;
            if (SegAudioKeep?.IsChecked == true) mode = SegmentAudioMode.Keep;
            else mode = SegmentAudioMode.Silence;

            var segment = GetSelectedSegment();
            if (segment != null)
            {
                if (segment.SegmentAudioMode != mode) MarkProjectAsModified();
                segment.SegmentAudioMode = mode;
            }
        }

        private void SegmentVolumeBoostSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            // Uses the same percent-to-factor conversion as the full-video slider, so 200 on the
            // slider becomes 2.0 on the segment.
            double backendValue = e.NewValue / 100.0;

            var segment = GetSelectedSegment();
            if (segment != null)
            {
                if (segment.VolumeBoostPercent != backendValue) MarkProjectAsModified();
                segment.VolumeBoostPercent = backendValue;
                // The label is rebuilt from the stored factor, so a stored 2.0 displays as "200
                // %".
                var pct = Math.Round(backendValue * 100, 0);
                SegmentVolumeBoostValue.Text = $"{pct:F0} %";
            }
        }

        private void SegmentPreventClipping_Changed(object sender, RoutedEventArgs e)
        {
            var segment = GetSelectedSegment();
            if (segment != null)
            {
                bool pc = SegmentPreventClippingCheckBox?.IsChecked == true;
                if (segment.PreventClipping != pc) MarkProjectAsModified();
                segment.PreventClipping = pc;
            }
        }

        /// <summary>
        /// Finds the selected segment by a linear scan of _batchSegments. The first segment with a
        /// matching Id wins, and null is returned when no Id matches.
        /// </summary>
        private Models.TrimSegment? GetSelectedSegment()
        {
            foreach (var segment in _batchSegments)
            {
                if (segment.Id == _currentlyEditingSegmentId)
                    return segment;
            }
            return null;
        }

        private double MinPlaybackRate()
        {
            // Without a loaded video, 30 fps is assumed, so the result is 2/30 ≈ 0.0667. A 60 fps
            // video gives about 0.0333, so a higher frame rate gives a lower minimum.
            double frameRate = _currentVideo?.FrameRate ?? 30.0;
            return 2.0 / frameRate;
        }

        private void VideoPlaybackMode_Changed(object sender, RoutedEventArgs e)
        {
            // Without the playback speed feature (missing, zero or negative), the stored rate is not
            // changed.
            if (!IsPlaybackModeLicensed()) return;

            // Starts at 1.0 so that a state with no radio checked stores normal speed.
            double rate = 1.0;
            if (PlaybackNormal?.IsChecked == true) rate = 1.0;
            else if (PlaybackFast?.IsChecked == true) rate = 2.0;
            else if (PlaybackSlow?.IsChecked == true) rate = 0.5;
            else if (PlaybackVerySlow?.IsChecked == true) rate = 0.25;
            else if (PlaybackUltraSlow?.IsChecked == true) rate = MinPlaybackRate();

            // Compares before assigning, as the other handlers do, so reselecting the same speed
            // does not mark the project modified.
            if (_exportSettings.PlaybackRate != rate) MarkProjectAsModified();
            _exportSettings.PlaybackRate = rate;
        }

        private void SegmentPlaybackMode_Changed(object sender, RoutedEventArgs e)
        {
            // Uses the same licence gate as the full-video handler; when it fails, the segment
            // keeps its stored rate.
            if (!IsPlaybackModeLicensed()) return;

            double rate = 1.0;
            if (SegmentPlaybackNormal?.IsChecked == true) rate = 1.0;
            else if (SegmentPlaybackFast?.IsChecked == true) rate = 2.0;
            else if (SegmentPlaybackSlow?.IsChecked == true) rate = 0.5;
            else if (SegmentPlaybackVerySlow?.IsChecked == true) rate = 0.25;
            else if (SegmentPlaybackUltraSlow?.IsChecked == true) rate = MinPlaybackRate();

            // The rate is computed before the segment lookup, and it is dropped if no segment is
            // selected.
            var segment = GetSelectedSegment();
            if (segment != null)
            {
                if (segment.PlaybackRate != rate) MarkProjectAsModified();
                segment.PlaybackRate = rate;
            }
        }

        /// <summary>
        /// Handle export format selection change from the right panel.
        /// </summary>
        private void ExportFormat_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Nothing changes unless the selected entry is a ComboBoxItem whose Tag is a string.
            var item = ExportFormatComboBox?.SelectedItem as ComboBoxItem;
            if (item?.Tag is string tag)
            {
                var oldFormat = _exportSettings.Format;
                // Change detection compares the enum's name with the tag text, before the tag is
                // mapped to an enum value below.
                if (oldFormat.ToString() != tag) MarkProjectAsModified();

                // Any tag not listed here, including an unrecognised one, falls back to MP4_H264.
                _exportSettings.Format = tag switch
                {
                    "AVI" => ExportFormat.AVI,
                    "MOV" => ExportFormat.MOV,
                    "MKV" => ExportFormat.MKV,
                    "MP3" => ExportFormat.MP3,
                    "MP4_ALAC" => ExportFormat.MP4_H264_ALAC,
                    "MOV_ALAC" => ExportFormat.MOV_ALAC,
                    "MKV_ALAC" => ExportFormat.MKV_ALAC,
                    _ => ExportFormat.MP4_H264,
                };
            }
        }

        /// <summary>
        /// Update the export panel visibility based on whether a segment is selected.
        /// </summary>
        private void UpdateExportPanelContext(TrimSegment? segment)
        {
            // All three feature flags are read once at the top, so both branches use the same
            // answers for this call.
            bool redactionAvailable = FeatureManager.IsFeatureEnabled("redaction_mode");
            bool playbackAvailable = IsPlaybackModeLicensed();
            bool stickerAvailable = FeatureManager.IsFeatureEnabled("exhibit_sticker");

            // A non-null segment puts the panel in segment mode. Null puts it in full-video mode,
            // and every call rewrites the visibility of these panels.
            if (segment != null)
            {
                // Update header
                if (RightPanelHeader != null)
                    RightPanelHeader.Text = $"Segment #{segment.Id} Options";

                // Segment selected — show segment controls, hide video controls
                if (VideoRedactionPanel != null) VideoRedactionPanel.Visibility = Visibility.Collapsed;
                // The segment redaction panel is shown only when the redaction feature is enabled.
                // Its full-video counterpart is always collapsed in this branch.
                if (SegmentRedactionPanel != null) SegmentRedactionPanel.Visibility = redactionAvailable ? Visibility.Visible : Visibility.Collapsed;
                if (SegmentAudioPanel != null) SegmentAudioPanel.Visibility = Visibility.Visible;
                if (VolumeBoostPanel != null) VolumeBoostPanel.Visibility = Visibility.Collapsed;
                if (BackButton != null) BackButton.Visibility = Visibility.Visible;
                if (SegmentPlaybackPanel != null) SegmentPlaybackPanel.Visibility = playbackAvailable ? Visibility.Visible : Visibility.Collapsed;
                if (VideoPlaybackPanel != null) VideoPlaybackPanel.Visibility = Visibility.Collapsed;
                if (SegmentExhibitStickerExpander != null) SegmentExhibitStickerExpander.Visibility = stickerAvailable ? Visibility.Visible : Visibility.Collapsed;
                if (ExhibitStickerExpander != null) ExhibitStickerExpander.Visibility = Visibility.Collapsed;

                // Show segment volume boost
                if (SegmentVolumeBoostPanel != null) SegmentVolumeBoostPanel.Visibility = Visibility.Visible;

                // These sync calls run after the visibility changes and load the segment's stored
                // values into its controls. The export format is synced in both branches.
                SyncSegmentRedactionModeUI(segment.SegmentRedactionMode);
                SyncSegmentAudioModeUI(segment.SegmentAudioMode);
                SyncSegmentVolumeBoostUI(segment);
                SyncSegmentPlaybackModeUI(segment.PlaybackRate);
                SyncSegmentExhibitStickerUI(segment.ExhibitSticker);
                SyncExportFormatUI();
            }
            else
            {
                // No segment selected — show video controls, hide segment controls
                if (RightPanelHeader != null)
                    RightPanelHeader.Text = "Full Video Options";

                // Mirrors the segment branch: the full-video panels use the same feature flags,
                // and the segment panels are collapsed.
                if (VideoRedactionPanel != null) VideoRedactionPanel.Visibility = redactionAvailable ? Visibility.Visible : Visibility.Collapsed;
                if (SegmentRedactionPanel != null) SegmentRedactionPanel.Visibility = Visibility.Collapsed;
                if (SegmentAudioPanel != null) SegmentAudioPanel.Visibility = Visibility.Collapsed;
                if (VolumeBoostPanel != null) VolumeBoostPanel.Visibility = Visibility.Visible;
                if (VolumeBoostDivider != null) VolumeBoostDivider.Visibility = Visibility.Visible;
                if (BackButton != null) BackButton.Visibility = Visibility.Collapsed;
                if (SegmentPlaybackPanel != null) SegmentPlaybackPanel.Visibility = Visibility.Collapsed;
                if (VideoPlaybackPanel != null) VideoPlaybackPanel.Visibility = playbackAvailable ? Visibility.Visible : Visibility.Collapsed;
                if (SegmentExhibitStickerExpander != null) SegmentExhibitStickerExpander.Visibility = Visibility.Collapsed;
                if (ExhibitStickerExpander != null) ExhibitStickerExpander.Visibility = stickerAvailable ? Visibility.Visible : Visibility.Collapsed;
                if (SegmentVolumeBoostPanel != null) SegmentVolumeBoostPanel.Visibility = Visibility.Collapsed;

                // Full-video mode loads its values from _exportSettings instead of from a segment.
                SyncVideoRedactionModeUI(_exportSettings.RedactionMode);
                SyncVideoPlaybackModeUI();
                SyncVideoVolumeBoostUI();
                SyncExhibitStickerUI();
                SyncExportFormatUI();
            }
        }

        /// <summary>
        /// Each radio is checked only when its own enum value matches, so an unchecked radio
        /// follows from any other mode.
        /// </summary>
        private void SyncVideoRedactionModeUI(VideoRedactionMode mode)
        {
            if (RedactionVideoOnly != null) RedactionVideoOnly.IsChecked = mode == VideoRedactionMode.VideoOnly;
            if (RedactionAudioOnly != null) RedactionAudioOnly.IsChecked = mode == VideoRedactionMode.AudioOnly;
            if (RedactionAudioVideo != null) RedactionAudioVideo.IsChecked = mode == VideoRedactionMode.AudioAndVideo;
        }

        /// <summary>
        /// Same pattern as the full-video redaction sync, applied to the three segment redaction
        /// radios.
        /// </summary>
        private void SyncSegmentRedactionModeUI(SegmentRedactionMode mode)
        {
            if (RedactionTrim != null) RedactionTrim.IsChecked = mode == SegmentRedactionMode.Trim;
            if (RedactionKeep != null) RedactionKeep.IsChecked = mode == SegmentRedactionMode.Keep;
            if (RedactionBlackBox != null) RedactionBlackBox.IsChecked = mode == SegmentRedactionMode.BlackBox;
        }

        /// <summary>
        /// Checks Keep or Silence to match the segment's stored audio mode.
        /// </summary>
        private void SyncSegmentAudioModeUI(SegmentAudioMode mode)
        {
            if (SegAudioKeep != null) SegAudioKeep.IsChecked = mode == SegmentAudioMode.Keep;
            if (SegAudioSilence != null) SegAudioSilence.IsChecked = mode == SegmentAudioMode.Silence;
        }

        private void SyncSegmentVolumeBoostUI(TrimSegment segment)
        {
            if (SegmentVolumeBoostSlider != null)
            {
                // The handler is detached before Value is set. Otherwise the handler would write
                // the rounded value back; a stored 1.234 would become 1.23 and the project would
                // be marked modified.
                SegmentVolumeBoostSlider.ValueChanged -= SegmentVolumeBoostSlider_ValueChanged;
                // The stored factor is rounded to a whole percent for the slider, so 1.234 gives
                // 123.4, which rounds to 123.
                SegmentVolumeBoostSlider.Value = (int)Math.Round(segment.VolumeBoostPercent * 100.0, 0);
                var pct = Math.Round(segment.VolumeBoostPercent * 100.0, 0);
                SegmentVolumeBoostValue.Text = $"{pct:F0} %";
                SegmentVolumeBoostSlider.ValueChanged += SegmentVolumeBoostSlider_ValueChanged;

                // The segment's clipping checkbox is set inside the slider check, so it is updated
                // only when the slider exists.
                SegmentPreventClippingCheckBox.IsChecked = segment.PreventClipping;
            }
        }

        private void SyncSegmentPlaybackModeUI(double playbackRate)
        {
            // Compare with tolerance — PlaybackRate is stored as double and may have
            // floating-point drift (e.g. 0.3333333333333333 vs requested 0.33333333)
            // Each rate shows exactly one mode, set with the handlers detached so showing a
            // segment changes nothing.
            const double E = 0.01;
            // The five segment radios are collected so their Checked handlers can be detached
            // before the updates and reattached afterwards.
            var radios = new[] { SegmentPlaybackNormal, SegmentPlaybackFast, SegmentPlaybackSlow, SegmentPlaybackVerySlow, SegmentPlaybackUltraSlow };
            foreach (var radio in radios) radio.Checked -= SegmentPlaybackMode_Changed;
            if (SegmentPlaybackNormal != null) SegmentPlaybackNormal.IsChecked = Math.Abs(playbackRate - 1.0) < E;
            // The thresholds map stored rates to radios: 2.0 checks Fast, 0.5 checks Slow, 0.25
            // checks VerySlow, and 2/30 ≈ 0.0667 checks UltraSlow.
            if (SegmentPlaybackFast != null) SegmentPlaybackFast.IsChecked = playbackRate > 1.9;
            if (SegmentPlaybackSlow != null) SegmentPlaybackSlow.IsChecked = playbackRate < 0.9 && playbackRate >= 0.4;
            if (SegmentPlaybackVerySlow != null) SegmentPlaybackVerySlow.IsChecked = playbackRate < 0.4 && playbackRate >= 0.2;
            if (SegmentPlaybackUltraSlow != null) SegmentPlaybackUltraSlow.IsChecked = playbackRate < 0.2;
            // The handlers are reattached only after all five radios are set, so no intermediate
            // state reaches SegmentPlaybackMode_Changed.
            foreach (var radio in radios) radio.Checked += SegmentPlaybackMode_Changed;
        }

        private void SyncVideoPlaybackModeUI()
        {
            const double E = 0.01;
            // Reads the project-wide rate from _exportSettings and applies the same thresholds as
            // the segment version.
            double rate = _exportSettings.PlaybackRate;
            var radios = new[] { PlaybackNormal, PlaybackFast, PlaybackSlow, PlaybackVerySlow, PlaybackUltraSlow };
            foreach (var radio in radios) radio.Checked -= VideoPlaybackMode_Changed;
            if (PlaybackNormal != null) PlaybackNormal.IsChecked = Math.Abs(rate - 1.0) < E;
            if (PlaybackFast != null) PlaybackFast.IsChecked = rate > 1.9;
            if (PlaybackSlow != null) PlaybackSlow.IsChecked = rate < 0.9 && rate >= 0.4;
            if (PlaybackVerySlow != null) PlaybackVerySlow.IsChecked = rate < 0.4 && rate >= 0.2;
            if (PlaybackUltraSlow != null) PlaybackUltraSlow.IsChecked = rate < 0.2;
            foreach (var radio in radios) radio.Checked += VideoPlaybackMode_Changed;
        }

        private void SyncVideoVolumeBoostUI()
        {
            if (VolumeBoostSlider != null)
            {
                VolumeBoostSlider.ValueChanged -= VolumeBoostSlider_ValueChanged;
                // Uses the same detach, set and reattach sequence as the segment slider, here over
                // the project-wide volume factor.
                VolumeBoostSlider.Value = (int)Math.Round(_exportSettings.VolumeBoostPercent * 100.0, 0);
                VolumeBoostValue.Text = $"{Math.Round(_exportSettings.VolumeBoostPercent * 100.0, 0):F0} %";
                VolumeBoostSlider.ValueChanged += VolumeBoostSlider_ValueChanged;

                // The full-video clipping checkbox is likewise set only when the slider exists.
                PreventClippingCheckBox.IsChecked = _exportSettings.PreventClipping;
            }
        }

        /// <summary>
        /// Sync the PlaybackSpeedComboBox selection (toolbar) to match a given rate.
        /// </summary>
        private void SyncPlaybackSpeedComboBox(double rate)
        {
            // Picks the combo entry whose numeric Tag is closest to the rate. For example, 0.3
            // with tags 0.25 and 0.5 selects 0.25, because its difference is 0.05 against 0.2.
            if (PlaybackSpeedComboBox == null) return;
            try
            {
                int bestIndex = -1;
                double bestDiff = double.MaxValue;
                for (int i = 0; i < PlaybackSpeedComboBox.Items.Count; i++)
                {
                    // Items that are not ComboBoxItems, or whose tags do not parse as numbers, are
                    // skipped. Tags are parsed with the invariant culture, so "0.5" parses
                    // whatever the user's locale is.
                    if (PlaybackSpeedComboBox.Items[i] is ComboBoxItem item &&
                        item.Tag is string tag &&
                        double.TryParse(tag, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double itemRate))
                    {
                        double diff = Math.Abs(itemRate - rate);
                        // The strict less-than keeps the earlier item when two entries are equally
                        // close.
                        if (diff < bestDiff) { bestDiff = diff; bestIndex = i; }
                    }
                }
                // If no item has a usable tag, the current selection is left as it is.
                if (bestIndex >= 0)
                {
                    // The selection handler is detached so that choosing the entry here does not
                    // trigger PlaybackSpeed_Changed.
                    PlaybackSpeedComboBox.SelectionChanged -= PlaybackSpeed_Changed;
                    PlaybackSpeedComboBox.SelectedIndex = bestIndex;
                    PlaybackSpeedComboBox.SelectionChanged += PlaybackSpeed_Changed;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
