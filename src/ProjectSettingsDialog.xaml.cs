/*
 * Edits a project's name and JPEG quality and the default exhibit sticker offset, size and style.
 * The sticker defaults are read from AppSettingsStore when the dialog is built and written back
 * only when the primary button is clicked, so other ways of closing drop those edits. The style
 * selection is restored once in the constructor and again on every Loaded event. A text label
 * follows the JPEG slider, and a button copies the paste-format text to the clipboard. Exceptions
 * are caught and ignored throughout, so a failed read or write leaves the control unchanged.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using WinRT.Interop;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Foundation;
using Windows.Foundation.Collections;
using System.Text.Json;
using SharpDX.XAudio2;
using SharpDX.Multimedia;
using LibVLCSharp.Shared;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.ApplicationModel.DataTransfer;
using AudioVideoEditor.Services;

namespace AudioVideoEditor
{
    public sealed partial class ProjectSettingsDialog : ContentDialog
    {
        public ProjectSettingsDialog()
        {
            // InitializeComponent must run before anything else here, because it creates the named
            // controls that the lines below read and the handlers below attach to.
            this.InitializeComponent();
            this.PrimaryButtonClick += ProjectSettingsDialog_PrimaryButtonClick;
            // Populate default exhibit mapper settings
            try { if (DefaultExhibitStickerOffsetSlider != null) DefaultExhibitStickerOffsetSlider.Value = AppSettingsStore.GetDefaultExhibitStickerOffset(); } catch (Exception) { }
            try { if (DefaultExhibitStickerSizeSlider != null) DefaultExhibitStickerSizeSlider.Value = AppSettingsStore.GetDefaultExhibitStickerSize(); } catch (Exception) { }
            // Restore saved selection; repeated each time the dialog loads
            try { RestoreStyleComboBox(); } catch (Exception) { }
            // A restore from the constructor may not hold, so the selection is applied again each
            // time the dialog loads.
            this.Loaded += ProjectSettingsDialog_Loaded;
            // Initialize JPEG quality display and hook slider
            try
            {
                if (JpegQualitySlider != null && JpegQualityValueText != null)
                {
                    // The cast truncates, so a slider value of 87.6 is shown as "87%".
                    JpegQualityValueText.Text = $"{(int)JpegQualitySlider.Value}%";
                    JpegQualitySlider.ValueChanged += JpegQualitySlider_ValueChanged;
                }
            }
            catch (Exception) { }
        }

        private void RestoreStyleComboBox()
        {
            if (DefaultExhibitStickerStyleComboBox == null) return;
            var saved = AppSettingsStore.GetDefaultExhibitStickerStyle();
            // A null or empty stored style falls back to the "None" tag.
            string sel = !string.IsNullOrEmpty(saved) ? saved : "None";

            var items = DefaultExhibitStickerStyleComboBox.Items;
            for (int i = 0; i < items.Count; i++)
            {
                // Items are matched by their Tag string, not their displayed content, and the
                // first match wins.
                if (items[i] is ComboBoxItem item && item.Tag?.ToString() == sel)
                {
                    DefaultExhibitStickerStyleComboBox.SelectedIndex = i;
                    return;
                }
            }

            // If no Tag matches, the first item is selected; an empty list leaves the selection as
            // it was.
            if (items.Count > 0)
                DefaultExhibitStickerStyleComboBox.SelectedIndex = 0;
        }

        private void ProjectSettingsDialog_Loaded(object sender, RoutedEventArgs e)
        {
            try { RestoreStyleComboBox(); } catch (Exception) { }
        }

        private void ProjectSettingsDialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Persist default exhibit mapper settings when OK is clicked
            try
            {
                // The three writes share one try block, so an exception in one skips the writes
                // after it. The click is never cancelled, so the dialog still closes.
                if (DefaultExhibitStickerOffsetSlider != null)
                    AppSettingsStore.SetDefaultExhibitStickerOffset(DefaultExhibitStickerOffsetSlider.Value);
                if (DefaultExhibitStickerSizeSlider != null)
                    AppSettingsStore.SetDefaultExhibitStickerSize(DefaultExhibitStickerSizeSlider.Value);
                if (DefaultExhibitStickerStyleComboBox != null)
                {
                    var selected = DefaultExhibitStickerStyleComboBox.SelectedItem as ComboBoxItem;
                    // If nothing is selected, or the item has no Tag, null is passed to the store.
                    AppSettingsStore.SetDefaultExhibitStickerStyle(selected?.Tag?.ToString());
                }
            }
            catch (Exception) { }
        }

        public string ProjectName
        {
            get => ProjectNameTextBox?.Text?? string.Empty;
            set { if (ProjectNameTextBox!= null) ProjectNameTextBox.Text = value; }
        }

        public int JpegQuality
        {
            // Without the slider this reports 90. Fractional slider values are truncated toward
            // zero.
            get => (int)(JpegQualitySlider?.Value ?? 90.0);
            set { if (JpegQualitySlider!= null) JpegQualitySlider.Value = value; }
        }

        private void JpegQualitySlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            // Uses the same truncated percent format as the constructor, so the label reads the
            // same before and after the slider is moved.
            try { if (JpegQualityValueText!= null) JpegQualityValueText.Text = $"{(int)e.NewValue}%"; } catch { }
        }

        private void CopyFormatButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copy paste format text to clipboard
                var dataPackage = new DataPackage();
                // A missing text box copies an empty string rather than skipping the copy.
                dataPackage.SetText(PasteFormatBox?.Text?? string.Empty);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dataPackage);
                // Visual feedback: a flyout at the button, since only one ContentDialog may be
                // open at a time and this dialog is open.
                if (this.XamlRoot!= null)
                {
                    var msg = new Flyout { Content = new TextBlock { Text = "Paste format copied to clipboard. You can paste it into the 'Paste List' dialog to add segments quickly.", TextWrapping = TextWrapping.Wrap, MaxWidth = 320 } };
                    // The cast needs the sender to be a FrameworkElement; otherwise the exception
                    // is swallowed after the clipboard has already been set.
                    msg.ShowAt((FrameworkElement)sender);
                }
            }
            catch (Exception) { }
        }

        private void DefaultExhibitStickerStyleComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // No action needed here; persisted when dialog is OK'd
        }

        private void DefaultExhibitStickerOffsetSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            // No immediate action - persisted on OK
        }

        private void DefaultExhibitStickerSizeSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            // No immediate action - persisted on OK
        }
    }
}
