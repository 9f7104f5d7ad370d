/*
 * Pushes the exhibit sticker controls into _exportSettings.ExhibitStickerSettings. Each handler
 * does nothing while those settings are null. Otherwise it copies the control's value into the
 * settings, calls ApplyExhibitStickerSettings to show the change, and marks the project modified.
 * Any exception thrown along the way is swallowed, so a failing update leaves the UI as it was.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;

using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Media.Core;
using Windows.Media.Playback;

using AudioVideoEditor.Models;
using AudioVideoEditor.Services;

using WinRT.Interop;

namespace AudioVideoEditor
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// The style comes from the selected ComboBoxItem's Tag as a string, which
        /// SetStyleFromString interprets.
        /// </summary>
        private void ExhibitStickerStyleComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (_exportSettings.ExhibitStickerSettings == null)
                {
                    return;
                }

                // A selection that is not a ComboBoxItem, or an item without a Tag, changes
                // nothing and does not mark the project modified.
                if (ExhibitStickerStyleComboBox?.SelectedItem is Microsoft.UI.Xaml.Controls.ComboBoxItem item &&
                    item.Tag != null)
                {
                    _exportSettings.ExhibitStickerSettings.SetStyleFromString(item.Tag.ToString() ?? string.Empty);
                    ApplyExhibitStickerSettings();
                    MarkProjectAsModified();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Works like the style handler, but passes the Tag string to SetLocationFromString.
        /// </summary>
        private void ExhibitStickerLocationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (_exportSettings.ExhibitStickerSettings == null)
                {
                    return;
                }

                if (ExhibitStickerLocationComboBox?.SelectedItem is Microsoft.UI.Xaml.Controls.ComboBoxItem item &&
                    item.Tag != null)
                {
                    _exportSettings.ExhibitStickerSettings.SetLocationFromString(item.Tag.ToString() ?? string.Empty);
                    ApplyExhibitStickerSettings();
                    MarkProjectAsModified();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs on every slider move, so each drag step reapplies the sticker and marks the project
        /// modified.
        /// </summary>
        private void ExhibitStickerOffsetSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            try
            {
                if (_exportSettings.ExhibitStickerSettings == null)
                {
                    return;
                }

                // If the slider field is null, the current Offset is written back unchanged,
                // though the sticker is still reapplied.
                _exportSettings.ExhibitStickerSettings.Offset = ExhibitStickerOffsetSlider?.Value ?? _exportSettings.ExhibitStickerSettings.Offset;
                ApplyExhibitStickerSettings();
                MarkProjectAsModified();
            }
            catch (Exception)
            {
            }
        }

        private void ExhibitStickerSizeSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            try
            {
                if (_exportSettings.ExhibitStickerSettings == null)
                {
                    return;
                }

                // Follows the same pattern as the offset slider, keeping the current Size when the
                // slider is null.
                _exportSettings.ExhibitStickerSettings.Size = ExhibitStickerSizeSlider?.Value ?? _exportSettings.ExhibitStickerSettings.Size;
                ApplyExhibitStickerSettings();
                MarkProjectAsModified();
            }
            catch (Exception)
            {
            }
        }
    }
}
