using System;
using System.CodeDom.Compiler;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using AudioVideoEditor.Models;
using AudioVideoEditor.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using ComboBoxItem = Microsoft.UI.Xaml.Controls.ComboBoxItem;

namespace AudioVideoEditor;

/// <summary>
/// Main application window for the AudioVideoEditor.
/// </summary>
public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window
{
    #region Segment Color Palette

    /// <summary>Predefined color palette for segment highlighting.</summary>
    private static readonly global::Windows.UI.Color[] SegmentColorPalette =
    [
        global::Windows.UI.Color.FromArgb(255, 0, 120, 215),    // blue
        global::Windows.UI.Color.FromArgb(255, 0, 153, 188),    // cyan
        global::Windows.UI.Color.FromArgb(255, 70, 130, 180),   // steelblue
        global::Windows.UI.Color.FromArgb(255, 30, 144, 255),   // dodgerblue
        global::Windows.UI.Color.FromArgb(255, 0, 183, 195),    // turquoise
        global::Windows.UI.Color.FromArgb(255, 65, 105, 225),   // royalblue
        global::Windows.UI.Color.FromArgb(255, 135, 206, 250),  // skyblue
        global::Windows.UI.Color.FromArgb(255, 0, 191, 255),    // deepskyblue
        global::Windows.UI.Color.FromArgb(255, 122, 117, 218),  // slateblue
        global::Windows.UI.Color.FromArgb(255, 147, 112, 219),  // mediumpurple
        global::Windows.UI.Color.FromArgb(255, 138, 43, 226),   // blueviolet
        global::Windows.UI.Color.FromArgb(255, 186, 85, 211),   // mediumorchid
        global::Windows.UI.Color.FromArgb(255, 234, 0, 94),     // pink (red)
        global::Windows.UI.Color.FromArgb(255, 199, 21, 133),   // mediumvioletred
        global::Windows.UI.Color.FromArgb(255, 148, 0, 211),    // deepviolet
        global::Windows.UI.Color.FromArgb(255, 232, 17, 35),    // red
        global::Windows.UI.Color.FromArgb(255, 220, 20, 60),    // crimson
        global::Windows.UI.Color.FromArgb(255, 255, 69, 0),     // orangered
        global::Windows.UI.Color.FromArgb(255, 255, 20, 147),   // deeppink
        global::Windows.UI.Color.FromArgb(255, 255, 105, 180),  // hotpink
        global::Windows.UI.Color.FromArgb(255, 178, 34, 34),    // firebrick
        global::Windows.UI.Color.FromArgb(255, 247, 99, 12),    // orange
        global::Windows.UI.Color.FromArgb(255, 255, 140, 0),    // darkorange
        global::Windows.UI.Color.FromArgb(255, 255, 165, 0),    // amber
        global::Windows.UI.Color.FromArgb(255, 255, 185, 0),    // gold
        global::Windows.UI.Color.FromArgb(255, 255, 215, 0),    // darkgold
        global::Windows.UI.Color.FromArgb(255, 255, 193, 37),   // goldenrod
        global::Windows.UI.Color.FromArgb(255, 218, 165, 32),   // darkgoldenrod
        global::Windows.UI.Color.FromArgb(255, 16, 124, 16),    // green
        global::Windows.UI.Color.FromArgb(255, 34, 139, 34),    // forestgreen
        global::Windows.UI.Color.FromArgb(255, 50, 205, 50),    // limegreen
        global::Windows.UI.Color.FromArgb(255, 0, 250, 154),    // mediumspringgreen
        global::Windows.UI.Color.FromArgb(255, 60, 179, 113),   // mediumseagreen
        global::Windows.UI.Color.FromArgb(255, 46, 139, 87),    // seagreen
        global::Windows.UI.Color.FromArgb(255, 124, 252, 0),    // lawngreen
        global::Windows.UI.Color.FromArgb(255, 210, 105, 30),   // chocolate
        global::Windows.UI.Color.FromArgb(255, 188, 143, 143),  // rosybrown
        global::Windows.UI.Color.FromArgb(255, 205, 92, 92),    // indianred
        global::Windows.UI.Color.FromArgb(255, 139, 69, 19),    // saddlebrown
        global::Windows.UI.Color.FromArgb(255, 118, 118, 118),  // gray
        global::Windows.UI.Color.FromArgb(255, 169, 169, 169),  // lightgrey
    ];

    #endregion

    // ═════════════════════════════════════════════════════════════
    //  Preview Image Management
    // ═════════════════════════════════════════════════════════════

    private Task LoadPreviewImageFromFile()
    {
        // Clear the preview area on the main video display.
        ClearPreviewDisplay();
        // The clearing runs synchronously, so an already completed task is returned. Awaiting
        // callers continue at once, with the display already cleared.
        return Task.CompletedTask;
    }

    // ═════════════════════════════════════════════════════════════
    //  Segment Rule Helpers
    // ═════════════════════════════════════════════════════════════

    /// <summary>
    /// Create an ExportSegmentRule from a TrimSegment.
    /// </summary>
    private ExportSegmentRule SegmentToRule(TrimSegment s)
    {
        // The export rule always gets a non-null ExhibitSticker. A segment with none gets a fresh
        // default one, so export code never has to check for null. Start and End are copied
        // unchanged, with no check that Start comes before End. The playback rate is floored at
        // MinPlaybackRate(), the ultra-slow rate, so a rate of 0 becomes that rate while 2.0 stays
        // 2.0. Volume boost and clipping prevention are copied per segment, so each rule keeps its
        // own values rather than a global setting.
        return new ExportSegmentRule
        {
            Start = s.StartTime,
            End = s.StopTime,
            RedactionMode = s.SegmentRedactionMode,
            AudioMode = s.SegmentAudioMode,
            // Clamp playback rate to the minimum supported rate.
            PlaybackRate = Math.Max(s.PlaybackRate, MinPlaybackRate()),
            // Clone the sticker so the export rule has its own mutable ExhibitSticker
            // descriptor, without mutating the segment's own ExhibitSticker.
            ExhibitSticker = s.ExhibitSticker != null
                ? new SegmentExhibitSticker(s.ExhibitSticker)
                : new SegmentExhibitSticker(),
            // Per‑segment volume boost
            VolumeBoostPercent = s.VolumeBoostPercent,
            // Per-segment clipping prevention override
            PreventClipping = s.PreventClipping
        };
    }

    /// <summary>
    /// Tells whether a dropdown item stands for the sticker style currently held in the export
    /// settings. The style is read on every call, so the result follows later changes to the
    /// settings.
    /// </summary>
    private bool IsExhibitStickerStyle(ComboBoxItem cbi)
    {
        // A null Tag, or a Tag whose ToString returns null, makes the chain yield null, and "==
        // true" turns that into false. Such items never match. The comparison is ordinal and
        // ignores case, so a Tag of "bold" matches a style enum member named Bold. The Tag must
        // hold the enum member's name: the item's display text plays no part.
        return cbi.Tag?.ToString()?.Equals(
            _exportSettings.ExhibitStickerSettings.Style.ToString(),
            StringComparison.OrdinalIgnoreCase) == true;
    }
}
