/*
 * Handles the exhibit sticker overlay: the global sticker stored in
 * _exportSettings.ExhibitStickerSettings, and per-segment stickers on the selected batch segment.
 * Each edit handler copies one control value into the model, calls ApplyExhibitStickerSettings or
 * ApplySegmentExhibitStickerSettings, and then calls MarkProjectAsModified. Any exception thrown
 * inside an edit handler is caught and discarded. The canvas Draw handler uses
 * _currentPreviewSegmentStickerId to pick a segment or global sticker and records its choice in
 * _shownPreviewStickerSegmentId. It then maps the sticker from video pixels onto the letterboxed
 * video area of the canvas.
 */
using System;
using System.Drawing;
using System.Linq;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AudioVideoEditor.Models;
using AudioVideoEditor.Services;
using Windows.UI;

namespace AudioVideoEditor
{
    /// <summary>
    /// MainWindow — 标识展示贴纸设计器逻辑（全局 + 分时段）
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Global opacity handler. It returns early when no global settings object exists, because
        /// the global handlers never create one, unlike the segment handlers. If the slider
        /// reference is null, the current Opacity is written back unchanged.
        /// </summary>
        private void ExhibitStickerOpacitySlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            try
            {
                if (_exportSettings.ExhibitStickerSettings == null) return;
                _exportSettings.ExhibitStickerSettings.Opacity = ExhibitStickerOpacitySlider?.Value ?? _exportSettings.ExhibitStickerSettings.Opacity;
                ApplyExhibitStickerSettings();
                MarkProjectAsModified();
            }
            catch (System.Exception ex)
            {
                // ignored
            }
        }

        /// <summary>
        /// Global text handler. The text is assigned without a fallback, so a null TextBox
        /// reference stores null instead of keeping the old text; the segment version below keeps
        /// the old text.
        /// </summary>
        private void ExhibitStickerTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (_exportSettings.ExhibitStickerSettings == null) return;

                _exportSettings.ExhibitStickerSettings.Text = ExhibitStickerTextBox?.Text;
                ApplyExhibitStickerSettings();
                MarkProjectAsModified();
            }
            catch (System.Exception ex)
            {
                // ignored
            }
        }

        /// <summary>
        /// Canvas Draw event handler (paints the sticker). When _currentPreviewSegmentStickerId
        /// is positive, the segment's stored sticker is drawn instead of the global one.
        /// If that segment has no enabled sticker, the global sticker is drawn instead.
        /// </summary>
        private void ExhibitStickerCanvas_Draw(CanvasControl sender, CanvasDrawEventArgs args)
        {
            // The canvas is cleared to fully transparent first, so a sticker drawn on an earlier
            // frame disappears even when every path below ends without drawing.
            args.DrawingSession.Clear(Windows.UI.Color.FromArgb(0, 0, 0, 0));
            // Without the exhibit_sticker feature no sticker is drawn, whatever the settings hold.
            if (!IsExhibitStickerLicensed()) return;

            // Any id of zero or less clamps to 0, which selects the global branch; for example, -1
            // becomes 0.
            int drawId = _currentPreviewSegmentStickerId < 0 ? 0 : _currentPreviewSegmentStickerId;
            // The chosen id is stored even when the segment's sticker turns out unusable and the
            // global sticker is drawn in its place.
            _shownPreviewStickerSegmentId = drawId;

            if (drawId > 0)
            {
                // Draw the segment's sticker if it is enabled and visible;
                // otherwise fall back to the global sticker.
                var segment = _batchSegments.FirstOrDefault(s => s.Id == drawId);
                // If no segment in _batchSegments has this Id, segment is null, so segSticker is
                // null and the global fallback branch runs.
                var segSticker = segment?.ExhibitSticker;
                // A segment sticker is used only when it exists, is enabled and has a style other
                // than None; otherwise the global sticker is tried.
                if (segSticker != null && segSticker.Enabled
                    && segSticker.Style != ExhibitStyle.None)
                {
                    DrawStickerOnPreviewCanvas(sender, args, segSticker);
                }
                else
                {
                    var globalSticker = _exportSettings?.ExhibitStickerSettings;
                    // The global sticker is drawn only when its style is not None; its Enabled
                    // flag is not checked here.
                    if (globalSticker != null
                        && globalSticker.Style != ExhibitStyle.None)
                    {
                        DrawStickerOnPreviewCanvas(sender, args, globalSticker);
                    }
                }
            }
            else
            {
                var globalSticker = _exportSettings?.ExhibitStickerSettings;
                if (globalSticker != null
                    && globalSticker.Style != ExhibitStyle.None)
                {
                    DrawStickerOnPreviewCanvas(sender, args, globalSticker);
                }
            }
        }

        /// <summary>
        /// Draws exhibit sticker on preview canvas layer
        /// </summary>
        private void DrawStickerOnPreviewCanvas(CanvasControl sender, CanvasDrawEventArgs args, ExhibitSticker sticker)
        {
            // The video size is required because the aspect ratio divides by Height and the
            // video-to-canvas scale divides by Width.
            if (_currentVideo == null || _currentVideo.Width <= 0 || _currentVideo.Height <= 0)
                return;
            
            var canvasTransform = args.DrawingSession.Transform;
            
            // Canvas logical size (visual size on screen)
            double canvasWidth = sender.ActualWidth;
            double canvasHeight = sender.ActualHeight;
            
            // Before layout completes, ActualWidth or ActualHeight can be 0. Each dimension then
            // falls back separately to the preview image's size; if either is still 0, nothing is
            // drawn.
            if (canvasWidth <= 0 && VideoPreviewImage != null)
            {
                canvasWidth = VideoPreviewImage.ActualWidth;
            }
            if (canvasHeight <= 0 && VideoPreviewImage != null)
            {
                canvasHeight = VideoPreviewImage.ActualHeight;
            }
            
            if (canvasWidth <= 0 || canvasHeight <= 0)
                return;
            
            // Video aspect ratio
            double videoAspect = (double)_currentVideo.Width / _currentVideo.Height;
            double canvasAspect = canvasWidth / canvasHeight;
            
            double actualWidth, actualHeight;
            
            // The video is fitted inside the canvas with its aspect ratio kept. For example, a
            // 1920x1080 video (aspect 1.778) on an 800x600 canvas (aspect 1.333) is bound by
            // width, giving an area 800 wide and 450 high.
            if (videoAspect > canvasAspect)
            {
                actualWidth = canvasWidth;
                actualHeight = canvasWidth / videoAspect;
            }
            else
            {
                actualHeight = canvasHeight;
                actualWidth = canvasHeight * videoAspect;
            }
            
            // Letterbox offset (actual video position within canvas)
            double videoOffsetX = (canvasWidth - actualWidth) / 2;
            double videoOffsetY = (canvasHeight - actualHeight) / 2;
            
            // A single scale serves both axes because the fit keeps the aspect ratio. In the
            // example it is 800/1920 ≈ 0.4167.
            double videoToCanvasScale = actualWidth / _currentVideo.Width;

            // Calculate actual sticker size (canvas coordinates)
            var stickerSize = sticker.GetStickerSize();
            // GetStickerSize is in video pixels, so it is scaled the same way. A 200x100 sticker
            // becomes about 83.3x41.7 on the canvas.
            double stickerWidth = stickerSize.Width * videoToCanvasScale;
            double stickerHeight = stickerSize.Height * videoToCanvasScale;
            
            // Offset (canvas coordinates)
            double offsetInCanvas = sticker.Offset * videoToCanvasScale;
            
            // Calculate sticker position within video area
            double x, y;
            // The centered cases ignore the offset along their centered axis, and any unlisted
            // location is placed like TopRight.
            switch (sticker.Location)
            {
                case ExhibitLocation.TopLeft:
                    x = videoOffsetX + offsetInCanvas;
                    y = videoOffsetY + offsetInCanvas;
                    break;
                case ExhibitLocation.TopRight:
                    // Traced example for TopRight: x = 0 + 800 - 83.3 - 10 = 706.7 and y = 75 + 10
                    // = 85.
                    x = videoOffsetX + actualWidth - stickerWidth - offsetInCanvas;
                    y = videoOffsetY + offsetInCanvas;
                    break;
                case ExhibitLocation.TopCenter:
                    x = videoOffsetX + (actualWidth - stickerWidth) / 2;
                    y = videoOffsetY + offsetInCanvas;
                    break;
                case ExhibitLocation.BottomLeft:
                    x = videoOffsetX + offsetInCanvas;
                    y = videoOffsetY + actualHeight - stickerHeight - offsetInCanvas;
                    break;
                case ExhibitLocation.BottomRight:
                    x = videoOffsetX + actualWidth - stickerWidth - offsetInCanvas;
                    y = videoOffsetY + actualHeight - stickerHeight - offsetInCanvas;
                    break;
                case ExhibitLocation.BottomCenter:
                    x = videoOffsetX + (actualWidth - stickerWidth) / 2;
                    y = videoOffsetY + actualHeight - stickerHeight - offsetInCanvas;
                    break;
                case ExhibitLocation.LeftMiddle:
                    x = videoOffsetX + offsetInCanvas;
                    y = videoOffsetY + (actualHeight - stickerHeight) / 2;
                    break;
                case ExhibitLocation.RightMiddle:
                    x = videoOffsetX + actualWidth - stickerWidth - offsetInCanvas;
                    y = videoOffsetY + (actualHeight - stickerHeight) / 2;
                    break;
                default:
                    x = videoOffsetX + actualWidth - stickerWidth - offsetInCanvas;
                    y = videoOffsetY + offsetInCanvas;
                    break;
            }
            
            // Margin clipping
            if (x < videoOffsetX) x = videoOffsetX;
            if (y < videoOffsetY) y = videoOffsetY;
            
            var destRect = new Windows.Foundation.Rect(x, y, stickerWidth, stickerHeight);
            
            // ExhibitSticker.DrawStickerOnCanvas draws the whole sticker in one call, at its own
            // Opacity; the ratio is 1.0 because destRect is already in canvas pixels.
            sticker.DrawStickerOnCanvas(sender, args.DrawingSession, destRect, 1f);
        }

        // Segment Exhibit Sticker Event Handlers

        private void SegmentExhibitStickerStyleComboBox_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            // Each segment handler does nothing when no segment is selected. The ??= creates a
            // SegmentExhibitSticker on first edit, so its defaults apply to every field not yet
            // set.
            try
            {
                var segment = GetSelectedSegment();
                if (segment != null)
                {
                    segment.ExhibitSticker ??= new SegmentExhibitSticker();
                    // The item's Tag string, not its displayed content, is parsed; a null Tag
                    // skips the update. The sticker object created by ??= stays attached to the
                    // segment even then, without MarkProjectAsModified being called.
                    if (SegmentExhibitStickerStyleComboBox?.SelectedItem is ComboBoxItem item && item.Tag != null)
                    {
                        segment.ExhibitSticker.SetStyleFromString(item.Tag.ToString() ?? string.Empty);
                        ApplySegmentExhibitStickerSettings(segment);
                        MarkProjectAsModified();
                    }
                }
            }
            catch (Exception ex)
            {
                // ignored
            }
        }

        private void SegmentExhibitStickerLocationComboBox_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                var segment = GetSelectedSegment();
                if (segment != null)
                {
                    segment.ExhibitSticker ??= new SegmentExhibitSticker();
                    // As with style, the Tag string is handed to SetLocationFromString; the
                    // parsing rules live in the model.
                    if (SegmentExhibitStickerLocationComboBox?.SelectedItem is ComboBoxItem item && item.Tag != null)
                    {
                        segment.ExhibitSticker.SetLocationFromString(item.Tag.ToString() ?? string.Empty);
                        ApplySegmentExhibitStickerSettings(segment);
                        MarkProjectAsModified();
                    }
                }
            }
            catch (Exception ex)
            {
                // ignored
            }
        }

        private void SegmentExhibitStickerOffsetSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            try
            {
                var segment = GetSelectedSegment();
                if (segment != null)
                {
                    segment.ExhibitSticker ??= new SegmentExhibitSticker();
                    // A null slider reference writes the existing Offset back, so the model is
                    // unchanged but Apply and MarkProjectAsModified still run.
                    segment.ExhibitSticker.Offset = SegmentExhibitStickerOffsetSlider?.Value ?? segment.ExhibitSticker.Offset;
                    ApplySegmentExhibitStickerSettings(segment);
                    MarkProjectAsModified();
                }
            }
            catch (Exception ex)
            {
                // ignored
            }
        }

        private void SegmentExhibitStickerSizeSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            try
            {
                var segment = GetSelectedSegment();
                if (segment != null)
                {
                    segment.ExhibitSticker ??= new SegmentExhibitSticker();
                    // Size is in the same units that GetStickerSize uses when the preview scales
                    // the sticker.
                    segment.ExhibitSticker.Size = SegmentExhibitStickerSizeSlider?.Value ?? segment.ExhibitSticker.Size;
                    ApplySegmentExhibitStickerSettings(segment);
                    MarkProjectAsModified();
                }
            }
            catch (Exception ex)
            {
                // ignored
            }
        }

        private void SegmentExhibitStickerOpacitySlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            try
            {
                var segment = GetSelectedSegment();
                if (segment != null)
                {
                    segment.ExhibitSticker ??= new SegmentExhibitSticker();
                    // The stored Opacity is used by DrawStickerOnCanvas when the preview draws
                    // this segment's sticker.
                    segment.ExhibitSticker.Opacity = SegmentExhibitStickerOpacitySlider?.Value ?? segment.ExhibitSticker.Opacity;
                    ApplySegmentExhibitStickerSettings(segment);
                    MarkProjectAsModified();
                }
            }
            catch (Exception ex)
            {
                // ignored
            }
        }

        private void SegmentExhibitStickerTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                var segment = GetSelectedSegment();
                if (segment != null)
                {
                    segment.ExhibitSticker ??= new SegmentExhibitSticker();
                    // Unlike the global text handler, a null TextBox reference keeps the segment's
                    // current text.
                    segment.ExhibitSticker.Text = SegmentExhibitStickerTextBox?.Text ?? segment.ExhibitSticker?.Text;
                    ApplySegmentExhibitStickerSettings(segment);
                    MarkProjectAsModified();
                }
            }
            catch (Exception ex)
            {
                // ignored
            }
        }

        private void ExhibitStickerTextSizeSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            try
            {
                if (_exportSettings.ExhibitStickerSettings == null) return;

                // A value of 0 or less is shown as "Auto"; other values are rounded for the label
                // only, so 37.6 shows "38%" while 37.6 is stored.
                double size = ExhibitStickerTextSizeSlider?.Value ?? _exportSettings.ExhibitStickerSettings.TextFontSize;
                _exportSettings.ExhibitStickerSettings.TextFontSize = size;

                if (ExhibitStickerTextSizeValue != null)
                    ExhibitStickerTextSizeValue.Text = size > 0 ? $"{size:F0}%" : "Auto";

                ApplyExhibitStickerSettings();
                MarkProjectAsModified();
            }
            catch (Exception ex)
            {
                // ignored
            }
        }

        private void ExhibitStickerTextPositionSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            try
            {
                if (_exportSettings.ExhibitStickerSettings == null) return;

                // Position is stored as given; the label rounds it the same way, so 79.5 shows
                // "80%".
                double pos = ExhibitStickerTextPositionSlider?.Value ?? _exportSettings.ExhibitStickerSettings.TextPosition;
                _exportSettings.ExhibitStickerSettings.TextPosition = pos;

                if (ExhibitStickerTextPositionValue != null)
                    ExhibitStickerTextPositionValue.Text = $"{pos:F0}%";

                ApplyExhibitStickerSettings();
                MarkProjectAsModified();
            }
            catch (Exception ex)
            {
                // ignored
            }
        }

        private void SegmentExhibitStickerTextSizeSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            try
            {
                var segment = GetSelectedSegment();
                if (segment != null)
                {
                    segment.ExhibitSticker ??= new SegmentExhibitSticker();
                    // The label follows the same rules as the global text size, showing "Auto" for
                    // 0 or less and a whole-number percent otherwise.
                    double size = SegmentExhibitStickerTextSizeSlider?.Value ?? segment.ExhibitSticker?.TextFontSize ?? 0;
                    segment.ExhibitSticker.TextFontSize = size;

                    if (SegmentExhibitStickerTextSizeValue != null)
                        SegmentExhibitStickerTextSizeValue.Text = size > 0 ? $"{size:F0}%" : "Auto";

                    ApplySegmentExhibitStickerSettings(segment);
                    MarkProjectAsModified();
                }
            }
            catch (Exception ex)
            {
                // ignored
            }
        }

        private void SegmentExhibitStickerTextPositionSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            try
            {
                var segment = GetSelectedSegment();
                if (segment != null)
                {
                    segment.ExhibitSticker ??= new SegmentExhibitSticker();
                    // The last fallback is 80, in contrast to 0 for text size; the label rounds
                    // the value as the global handler does.
                    double pos = SegmentExhibitStickerTextPositionSlider?.Value ?? segment.ExhibitSticker?.TextPosition ?? 80;
                    segment.ExhibitSticker.TextPosition = pos;

                    if (SegmentExhibitStickerTextPositionValue != null)
                        SegmentExhibitStickerTextPositionValue.Text = $"{pos:F0}%";

                    ApplySegmentExhibitStickerSettings(segment);
                    MarkProjectAsModified();
                }
            }
            catch (Exception ex)
            {
                // ignored
            }
        }

        private void SegmentExhibitStickerComboBox_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                var segment = GetSelectedSegment();
                if (segment != null)
                {
                    segment.ExhibitSticker ??= new SegmentExhibitSticker();
                    var sticker = segment.ExhibitSticker;
                    // Enabled is true only when the selected item's Tag is exactly "Custom". Any
                    // other tag, no selection, or a null combo disables it, so the preview falls
                    // back to the global sticker for this segment.
                    sticker.Enabled = (SegmentExhibitStickerComboBox?.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "Custom";

                    ApplySegmentExhibitStickerSettings(segment);
                    // Only this handler in the document also calls SyncSegmentExhibitStickerUI,
                    // which pushes the sticker's values back into the segment controls after the
                    // enabled state changes.
                    SyncSegmentExhibitStickerUI(segment.ExhibitSticker);
                    MarkProjectAsModified();
                }
            }
            catch (Exception ex)
            {
                // ignored
            }
        }
    }
}
