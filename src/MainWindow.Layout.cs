/*
 * Builds the whole window in code: InitializeComponent creates each control held in the fields
 * below and hooks it to a handler defined elsewhere in MainWindow. It then nests the controls in
 * grids and stack panels under a root grid, which becomes the window Content. The root grid has a
 * title bar row, a command bar row and a main row. The main row is split into the editor on the
 * left and a 380-pixel scrolling settings panel on the right. Combo box items come from
 * TaggedItem, so code can read a stable Tag instead of display text. The segment list makes its
 * own rows later, and each row gets its time-box handlers through AttachSegmentTimeTextBoxHandlers
 * the first time it appears.
 */
using System.Collections.Concurrent;
using System.Drawing;
using Windows.Storage;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Input;
using Windows.UI.Core;
using Windows.System;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;
using SharpDX;
using Microsoft.UI.Dispatching;
using Microsoft.UI;
using Windows.ApplicationModel.DataTransfer;
using WinRT.Interop;
using LibVLCSharp.Shared;
using Windows.Storage.Streams;
using Windows.Graphics.DirectX;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace AudioVideoEditor;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Holds the logo, the fixed title and ProjectNameText in one 48-pixel-high row at the top of
    /// the root grid.
    /// </summary>
    private Grid AppTitleBar = null!;
    /// <summary>
    /// Added last to the preview cell, so it draws over the picture, the black box, the sticker
    /// canvas and the placeholder; its 230 alpha background lets a little of them show through.
    /// </summary>
    private Grid WelcomeOverlay = null!;
    /// <summary>
    /// Spans all three root rows and is added after them, so when made visible it covers the title
    /// bar, command bar and editor; it starts collapsed.
    /// </summary>
    private Grid LoadingOverlay = null!;
    private ProgressRing LoadingOverlayProgressRing = null!;
    private TextBlock LoadingOverlayMessage = null!;
    private Expander ExhibitStickerExpander = null!;
    private Expander SegmentExhibitStickerExpander = null!;
    /// <summary>
    /// Each item's Tag, such as "MKV_ALAC", is the format code, while Content is only the label
    /// shown.
    /// </summary>
    private ComboBox ExportFormatComboBox = null!;
    /// <summary>
    /// Starts collapsed; it holds the per-segment sticker controls beneath
    /// SegmentExhibitStickerComboBox, whose items are tagged "SameAsVideo" and "Custom".
    /// </summary>
    private StackPanel SegmentExhibitStickerSettingsPanel = null!;
    private TextBox SegmentExhibitStickerTextBox = null!;
    private Slider SegmentExhibitStickerTextPositionSlider = null!;
    private TextBlock SegmentExhibitStickerTextPositionValue = null!;
    private Slider SegmentExhibitStickerTextSizeSlider = null!;
    private TextBlock SegmentExhibitStickerTextSizeValue = null!;
    private ComboBox SegmentExhibitStickerStyleComboBox = null!;
    private ComboBox SegmentExhibitStickerLocationComboBox = null!;
    private Slider SegmentExhibitStickerOffsetSlider = null!;
    private Slider SegmentExhibitStickerSizeSlider = null!;
    private Slider SegmentExhibitStickerOpacitySlider = null!;
    private ComboBox SegmentExhibitStickerComboBox = null!;
    private TextBlock AudioCodec = null!;
    private TextBlock VideoCodec = null!;
    private TextBox ExhibitStickerTextBox = null!;
    private Slider ExhibitStickerTextPositionSlider = null!;
    private TextBlock ExhibitStickerTextPositionValue = null!;
    private Slider ExhibitStickerTextSizeSlider = null!;
    private TextBlock ExhibitStickerTextSizeValue = null!;
    private ComboBox ExhibitStickerStyleComboBox = null!;
    private ComboBox ExhibitStickerLocationComboBox = null!;
    private Slider ExhibitStickerOffsetSlider = null!;
    private Slider ExhibitStickerSizeSlider = null!;
    private Slider ExhibitStickerOpacitySlider = null!;
    private StackPanel VideoRedactionPanel = null!;
    private StackPanel VideoPlaybackPanel = null!;
    private StackPanel SegmentRedactionPanel = null!;
    private StackPanel SegmentPlaybackPanel = null!;
    private StackPanel SegmentAudioPanel = null!;
    private ContentControl VolumeBoostDivider = null!;
    private Grid SegmentVolumeBoostPanel = null!;
    private Grid VolumeBoostPanel = null!;
    private CheckBox PreventClippingCheckBox = null!;
    /// <summary>
    /// Ranges 0 to 400 and starts at 100, matching the "100 %" text VolumeBoostValue shows before
    /// any change.
    /// </summary>
    private Slider VolumeBoostSlider = null!;
    private TextBlock VolumeBoostValue = null!;
    private CheckBox SegmentPreventClippingCheckBox = null!;
    private Slider SegmentVolumeBoostSlider = null!;
    private TextBlock SegmentVolumeBoostValue = null!;
    private RadioButton SegAudioKeep = null!;
    private RadioButton SegAudioSilence = null!;
    private RadioButton SegmentPlaybackNormal = null!;
    private RadioButton SegmentPlaybackFast = null!;
    private RadioButton SegmentPlaybackSlow = null!;
    private RadioButton SegmentPlaybackVerySlow = null!;
    private RadioButton SegmentPlaybackUltraSlow = null!;
    private Button SegmentUltraSlowInfo = null!;
    private RadioButton RedactionTrim = null!;
    private RadioButton RedactionKeep = null!;
    private RadioButton RedactionBlackBox = null!;
    private RadioButton PlaybackNormal = null!;
    private RadioButton PlaybackFast = null!;
    private RadioButton PlaybackSlow = null!;
    private RadioButton PlaybackVerySlow = null!;
    private RadioButton PlaybackUltraSlow = null!;
    private Button UltraSlowInfo = null!;
    private RadioButton RedactionVideoOnly = null!;
    private RadioButton RedactionAudioOnly = null!;
    private RadioButton RedactionAudioVideo = null!;
    private TextBlock RightPanelHeader = null!;
    private Button BackButton = null!;
    /// <summary>
    /// Its pointer handlers are added with handledEventsToo, so they still fire after the slider
    /// handles the press, move and release itself.
    /// </summary>
    private Slider TimelineSlider = null!;
    private Microsoft.UI.Xaml.Controls.Canvas TimelineCanvas = null!;
    private TextBlock WaveformPlaceholder = null!;
    private TextBlock CurrentTimeFrameText = null!;
    private TextBlock VideoDurationText = null!;
    private TextBlock PlaybackRateText = null!;
    private TextBlock VolumeText = null!;
    /// <summary>
    /// SelectedIndex 2 selects the item tagged "1.0". It is set in the initializer, before
    /// PlaybackSpeed_Changed is attached, so that first selection calls no handler.
    /// </summary>
    private ComboBox PlaybackSpeedComboBox = null!;
    private FontIcon SoundIcon = null!;
    private Button PreviousFrameButton = null!;
    private Button PlayPauseButton = null!;
    private Button NextFrameButton = null!;
    private FontIcon PlayPauseIcon = null!;
    private Button PreviewButton = null!;
    private FontIcon PreviewButtonIcon = null!;
    private TextBlock PreviewButtonText = null!;
    private TextBlock CurrentTimeText = null!;
    private TextBlock CurrentFrameText = null!;
    private TextBlock FpsText = null!;
    private TextBlock FramerateTypeText = null!;
    private Microsoft.UI.Xaml.Controls.Image VideoPreviewImage = null!;
    /// <summary>
    /// Starts collapsed and sits above VideoPreviewImage in the same cell, so showing it hides the
    /// picture.
    /// </summary>
    private Border BlackBoxOverlay = null!;
    /// <summary>
    /// Not hit-test visible, so clicks pass through it to the preview below.
    /// </summary>
    private CanvasControl ExhibitStickerCanvas = null!;
    private TextBlock PlaceholderText = null!;
    private Expander BatchSegmentsExpander = null!;
    private Button SaveJPEGsButton = null!;
    private TextBox FrameFromTextBox = null!;
    private TextBox FrameToTextBox = null!;
    /// <summary>
    /// Its item template is parsed from a XAML string at startup, and its height is capped at 320
    /// pixels.
    /// </summary>
    private ListView BatchSegmentsListView = null!;
    private TextBlock EmptySegmentsMessage = null!;
    private Button PreviewSelection = null!;
    private Button AddSelection = null!;
    private Button SetStartButton = null!;
    private Button SetStopButton = null!;
    private TextBox TrimStartFrameTextBox = null!;
    private TextBox TrimStopFrameTextBox = null!;
    private TextBox TrimStartTimeTextBox = null!;
    private TextBox TrimStopTimeTextBox = null!;
    private Microsoft.UI.Xaml.Controls.Image LogoImage = null!;
    private AppBarButton CheckUpdatesButton = null!;
    /// <summary>
    /// Wraps UpdateProgressRing for the command bar and starts collapsed.
    /// </summary>
    private AppBarElementContainer UpdateProgressContainer = null!;
    private TextBlock ProjectNameText = null!;
    private ProgressRing UpdateProgressRing = null!;

    /// <summary>
    /// Creates every named control, attaches its handlers and builds the window's layout from them.
    /// It must run before any field above is read, because each starts as null! and would
    /// throw on first use. Calling it twice would replace the controls and leave the old ones still
    /// wired to the same handlers.
    /// </summary>
    private void InitializeComponent()
    {
        AppTitleBar = new Grid();
        WelcomeOverlay = new Grid();
        LoadingOverlay = new Grid();
        LoadingOverlayProgressRing = new ProgressRing();
        LoadingOverlayMessage = new TextBlock();

        var welcomeOpenMediaButton = new Button();
        welcomeOpenMediaButton.Click += OpenMedia_Click;
        var welcomeOpenProjectButton = new Button();
        welcomeOpenProjectButton.Click += OpenProject_Click;

        ExhibitStickerExpander = new Expander();
        SegmentExhibitStickerExpander = new Expander();

        var exportButton = new Button();
        exportButton.Click += Export_Click;
        ExportFormatComboBox = new ComboBox
        {
            Header = "Format",
            Items = { TaggedItem("MP4 (H.264, AAC)", "MP4"), TaggedItem("MP4 (H.264, ALAC)", "MP4_ALAC"), TaggedItem("MOV", "MOV"), TaggedItem("MOV (ALAC)", "MOV_ALAC"),
                      TaggedItem("MKV", "MKV"), TaggedItem("MKV (ALAC)", "MKV_ALAC"), TaggedItem("AVI", "AVI"), TaggedItem("MP3 (audio only)", "MP3") }
        };
        ExportFormatComboBox.SelectionChanged += ExportFormat_Changed;

        SegmentExhibitStickerSettingsPanel = new StackPanel();
        SegmentExhibitStickerTextBox = new TextBox { Header = "Text" };
        SegmentExhibitStickerTextBox.TextChanged += SegmentExhibitStickerTextBox_TextChanged;
        SegmentExhibitStickerTextPositionSlider = new Slider { Header = "Text position (%)", Minimum = 0, Maximum = 100 };
        SegmentExhibitStickerTextPositionSlider.ValueChanged += SegmentExhibitStickerTextPositionSlider_ValueChanged;
        SegmentExhibitStickerTextPositionValue = new TextBlock();
        SegmentExhibitStickerTextSizeSlider = new Slider { Header = "Text size (% of sticker, 0 = Auto)", Minimum = 0, Maximum = 50 };
        SegmentExhibitStickerTextSizeSlider.ValueChanged += SegmentExhibitStickerTextSizeSlider_ValueChanged;
        SegmentExhibitStickerTextSizeValue = new TextBlock();
        SegmentExhibitStickerStyleComboBox = new ComboBox { Header = "Style", Items = { TaggedItem("No sticker", "None"), TaggedItem("Exhibit", "Exhibit"), TaggedItem("Government Exhibit", "GovernmentExhibit"), TaggedItem("State's Exhibit", "StatesExhibit"), TaggedItem("Plaintiff's Exhibit", "PlaintiffExhibit"), TaggedItem("Defendant's Exhibit", "DefendantsExhibit") } };
        SegmentExhibitStickerStyleComboBox.SelectionChanged += SegmentExhibitStickerStyleComboBox_SelectionChanged;
        SegmentExhibitStickerLocationComboBox = new ComboBox { Header = "Location", Items = { TaggedItem("Top left", "TopLeft"), TaggedItem("Top center", "TopCenter"), TaggedItem("Top right", "TopRight"), TaggedItem("Right middle", "RightMiddle"), TaggedItem("Bottom right", "BottomRight"), TaggedItem("Bottom center", "BottomCenter"), TaggedItem("Bottom left", "BottomLeft"), TaggedItem("Left middle", "LeftMiddle") } };
        SegmentExhibitStickerLocationComboBox.SelectionChanged += SegmentExhibitStickerLocationComboBox_SelectionChanged;
        SegmentExhibitStickerOffsetSlider = new Slider { Header = "Offset (px)", Minimum = 0, Maximum = 200 };
        SegmentExhibitStickerOffsetSlider.ValueChanged += SegmentExhibitStickerOffsetSlider_ValueChanged;
        SegmentExhibitStickerSizeSlider = new Slider { Header = "Size (px)", Minimum = 50, Maximum = 1000 };
        SegmentExhibitStickerSizeSlider.ValueChanged += SegmentExhibitStickerSizeSlider_ValueChanged;
        SegmentExhibitStickerOpacitySlider = new Slider { Header = "Opacity", Minimum = 0, Maximum = 1, StepFrequency = 0.05 };
        SegmentExhibitStickerOpacitySlider.ValueChanged += SegmentExhibitStickerOpacitySlider_ValueChanged;
        SegmentExhibitStickerComboBox = new ComboBox { Items = { TaggedItem("Same as video", "SameAsVideo"), TaggedItem("Custom", "Custom") } };
        SegmentExhibitStickerComboBox.SelectionChanged += SegmentExhibitStickerComboBox_SelectionChanged;

        ExhibitStickerTextBox = new TextBox { Header = "Text" };
        ExhibitStickerTextBox.TextChanged += ExhibitStickerTextBox_TextChanged;
        ExhibitStickerTextPositionSlider = new Slider { Header = "Text position (%)", Minimum = 0, Maximum = 100 };
        ExhibitStickerTextPositionSlider.ValueChanged += ExhibitStickerTextPositionSlider_ValueChanged;
        ExhibitStickerTextPositionValue = new TextBlock();
        ExhibitStickerTextSizeSlider = new Slider { Header = "Text size (% of sticker, 0 = Auto)", Minimum = 0, Maximum = 50 };
        ExhibitStickerTextSizeSlider.ValueChanged += ExhibitStickerTextSizeSlider_ValueChanged;
        ExhibitStickerTextSizeValue = new TextBlock();
        ExhibitStickerStyleComboBox = new ComboBox { Header = "Style", Items = { TaggedItem("No sticker", "None"), TaggedItem("Exhibit", "Exhibit"), TaggedItem("Government Exhibit", "GovernmentExhibit"), TaggedItem("State's Exhibit", "StatesExhibit"), TaggedItem("Plaintiff's Exhibit", "PlaintiffExhibit"), TaggedItem("Defendant's Exhibit", "DefendantsExhibit") } };
        ExhibitStickerStyleComboBox.SelectionChanged += ExhibitStickerStyleComboBox_SelectionChanged;
        ExhibitStickerLocationComboBox = new ComboBox { Header = "Location", Items = { TaggedItem("Top left", "TopLeft"), TaggedItem("Top center", "TopCenter"), TaggedItem("Top right", "TopRight"), TaggedItem("Right middle", "RightMiddle"), TaggedItem("Bottom right", "BottomRight"), TaggedItem("Bottom center", "BottomCenter"), TaggedItem("Bottom left", "BottomLeft"), TaggedItem("Left middle", "LeftMiddle") } };
        ExhibitStickerLocationComboBox.SelectionChanged += ExhibitStickerLocationComboBox_SelectionChanged;
        ExhibitStickerOffsetSlider = new Slider { Header = "Offset (px)", Minimum = 0, Maximum = 200 };
        ExhibitStickerOffsetSlider.ValueChanged += ExhibitStickerOffsetSlider_ValueChanged;
        ExhibitStickerSizeSlider = new Slider { Header = "Size (px)", Minimum = 50, Maximum = 1000 };
        ExhibitStickerSizeSlider.ValueChanged += ExhibitStickerSizeSlider_ValueChanged;
        ExhibitStickerOpacitySlider = new Slider { Header = "Opacity", Minimum = 0, Maximum = 1, StepFrequency = 0.05 };
        ExhibitStickerOpacitySlider.ValueChanged += ExhibitStickerOpacitySlider_ValueChanged;

        VideoRedactionPanel = new StackPanel();
        VideoPlaybackPanel = new StackPanel();
        SegmentRedactionPanel = new StackPanel();
        SegmentPlaybackPanel = new StackPanel();
        SegmentAudioPanel = new StackPanel();
        VolumeBoostDivider = new ContentControl();
        SegmentVolumeBoostPanel = new Grid();
        VolumeBoostPanel = new Grid();

        PreventClippingCheckBox = new CheckBox();
        PreventClippingCheckBox.Checked += PreventClipping_Changed;
        PreventClippingCheckBox.Unchecked += PreventClipping_Changed;
        VolumeBoostSlider = new Slider { Minimum = 0, Maximum = 400, Value = 100 };
        VolumeBoostSlider.ValueChanged += VolumeBoostSlider_ValueChanged;
        VolumeBoostValue = new TextBlock();
        SegmentPreventClippingCheckBox = new CheckBox();
        SegmentPreventClippingCheckBox.Checked += SegmentPreventClipping_Changed;
        SegmentPreventClippingCheckBox.Unchecked += SegmentPreventClipping_Changed;
        SegmentVolumeBoostSlider = new Slider { Minimum = 0, Maximum = 400, Value = 100 };
        SegmentVolumeBoostSlider.ValueChanged += SegmentVolumeBoostSlider_ValueChanged;
        SegmentVolumeBoostValue = new TextBlock();

        SegAudioKeep = new RadioButton();
        SegAudioKeep.Checked += SegmentAudioMode_Changed;
        SegAudioSilence = new RadioButton();
        SegAudioSilence.Checked += SegmentAudioMode_Changed;

        SegmentPlaybackNormal = new RadioButton();
        SegmentPlaybackNormal.Checked += SegmentPlaybackMode_Changed;
        SegmentPlaybackFast = new RadioButton();
        SegmentPlaybackFast.Checked += SegmentPlaybackMode_Changed;
        SegmentPlaybackSlow = new RadioButton();
        SegmentPlaybackSlow.Checked += SegmentPlaybackMode_Changed;
        SegmentPlaybackVerySlow = new RadioButton();
        SegmentPlaybackVerySlow.Checked += SegmentPlaybackMode_Changed;
        SegmentPlaybackUltraSlow = new RadioButton();
        SegmentPlaybackUltraSlow.Checked += SegmentPlaybackMode_Changed;
        SegmentUltraSlowInfo = new Button();
        SegmentUltraSlowInfo.Click += UltraSlowInfo_Click;

        RedactionTrim = new RadioButton();
        RedactionTrim.Checked += SegmentRedactionMode_Changed;
        RedactionKeep = new RadioButton();
        RedactionKeep.Checked += SegmentRedactionMode_Changed;
        RedactionBlackBox = new RadioButton();
        RedactionBlackBox.Checked += SegmentRedactionMode_Changed;

        PlaybackNormal = new RadioButton();
        PlaybackNormal.Checked += VideoPlaybackMode_Changed;
        PlaybackFast = new RadioButton();
        PlaybackFast.Checked += VideoPlaybackMode_Changed;
        PlaybackSlow = new RadioButton();
        PlaybackSlow.Checked += VideoPlaybackMode_Changed;
        PlaybackVerySlow = new RadioButton();
        PlaybackVerySlow.Checked += VideoPlaybackMode_Changed;
        PlaybackUltraSlow = new RadioButton();
        PlaybackUltraSlow.Checked += VideoPlaybackMode_Changed;
        UltraSlowInfo = new Button();
        UltraSlowInfo.Click += UltraSlowInfo_Click;

        RedactionVideoOnly = new RadioButton();
        RedactionVideoOnly.Checked += VideoRedactionMode_Changed;
        RedactionAudioOnly = new RadioButton();
        RedactionAudioOnly.Checked += VideoRedactionMode_Changed;
        RedactionAudioVideo = new RadioButton();
        RedactionAudioVideo.Checked += VideoRedactionMode_Changed;

        RightPanelHeader = new TextBlock();
        BackButton = new Button();
        BackButton.Click += BackButton_Click;

        TimelineSlider = new Slider();
        TimelineSlider.ValueChanged += TimelineSlider_ValueChanged;
        // The slider marks its pointer events handled, so these handlers ask for handled events too.
        TimelineSlider.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(TimelineSlider_PointerPressed), true);
        TimelineSlider.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(TimelineSlider_PointerReleased), true);
        TimelineSlider.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler(TimelineSlider_PointerMoved), true);
        TimelineCanvas = new Microsoft.UI.Xaml.Controls.Canvas();
        WaveformPlaceholder = new TextBlock();
        CurrentTimeFrameText = new TextBlock();
        VideoDurationText = new TextBlock();
        PlaybackRateText = new TextBlock();
        VolumeText = new TextBlock();
        PlaybackSpeedComboBox = new ComboBox
        {
            Items = { TaggedItem("0.25×", "0.25"), TaggedItem("0.5×", "0.5"), TaggedItem("1×", "1.0"), TaggedItem("1.5×", "1.5"), TaggedItem("2×", "2.0") },
            SelectedIndex = 2
        };
        PlaybackSpeedComboBox.SelectionChanged += PlaybackSpeed_Changed;

        var toggleSoundButton = new Button();
        toggleSoundButton.Click += ToggleSound_Click;
        SoundIcon = new FontIcon();

        PreviousFrameButton = new Button();
        PreviousFrameButton.Click += PreviousFrame_Click;
        PlayPauseButton = new Button();
        PlayPauseButton.Click += PlayPause_Click;
        NextFrameButton = new Button();
        NextFrameButton.Click += NextFrame_Click;
        PlayPauseIcon = new FontIcon();
        PreviewButton = new Button();
        PreviewButton.Click += PreviewButton_Click;
        PreviewButtonIcon = new FontIcon();
        PreviewButtonText = new TextBlock();
        CurrentTimeText = new TextBlock();
        CurrentFrameText = new TextBlock();
        FpsText = new TextBlock();
        FramerateTypeText = new TextBlock();

        VideoPreviewImage = new Microsoft.UI.Xaml.Controls.Image();
        BlackBoxOverlay = new Border();
        ExhibitStickerCanvas = new CanvasControl();
        ExhibitStickerCanvas.SizeChanged += ExhibitStickerCanvas_SizeChanged;
        ExhibitStickerCanvas.Draw += ExhibitStickerCanvas_Draw;
        PlaceholderText = new TextBlock();

        BatchSegmentsExpander = new Expander();
        SaveJPEGsButton = new Button();
        SaveJPEGsButton.Click += (s, e) => SaveFramesAsJpeg();
        FrameFromTextBox = new TextBox();
        FrameFromTextBox.TextChanging += FrameFromTextBox_TextChanging;
        FrameFromTextBox.TextChanged += FrameTextBox_TextChanged;
        FrameToTextBox = new TextBox();
        FrameToTextBox.TextChanging += FrameToTextBox_TextChanging;
        FrameToTextBox.TextChanged += FrameTextBox_TextChanged;

        BatchSegmentsListView = new ListView();
        BatchSegmentsListView.SelectionChanged += BatchSegmentsListView_SelectionChanged;
        BatchSegmentsListView.KeyDown += BatchSegmentsListView_KeyDown;
        BatchSegmentsListView.RightTapped += BatchSegmentsListView_RightTapped;
        EmptySegmentsMessage = new TextBlock();

        var exportSegmentsAsClipsButton = new Button();
        exportSegmentsAsClipsButton.Click += ClipSegments_Click;
        var clearAllSegmentsButton = new Button();
        clearAllSegmentsButton.Click += ClearAllSegments_Click;
        var pasteListButton = new Button();
        pasteListButton.Click += OnPasteSegmentsClicked;

        var previewSegmentMenuItem = new MenuFlyoutItem { Text = "Preview Segment", Icon = new SymbolIcon(Symbol.Play) };
        previewSegmentMenuItem.Click += PreviewSegmentContextMenu_Click;
        var deleteSegmentMenuItem = new MenuFlyoutItem { Text = "Delete Segment", Icon = new SymbolIcon(Symbol.Delete) };
        deleteSegmentMenuItem.Click += DeleteSegmentContextMenu_Click;
        var editStartTimeMenuItem = new MenuFlyoutItem { Text = "Edit Start Time", Icon = new SymbolIcon(Symbol.Edit) };
        editStartTimeMenuItem.Click += EditStartTimeContextMenu_Click;
        var editStopTimeMenuItem = new MenuFlyoutItem { Text = "Edit Stop Time", Icon = new SymbolIcon(Symbol.Edit) };
        editStopTimeMenuItem.Click += EditStopTimeContextMenu_Click;
        var segmentContextMenu = new MenuFlyout();
        segmentContextMenu.Items.Add(previewSegmentMenuItem);
        segmentContextMenu.Items.Add(deleteSegmentMenuItem);
        segmentContextMenu.Items.Add(editStartTimeMenuItem);
        segmentContextMenu.Items.Add(editStopTimeMenuItem);
        BatchSegmentsListView.ContextFlyout = segmentContextMenu;

        PreviewSelection = new Button();
        PreviewSelection.Click += PreviewSelection_Click;
        AddSelection = new Button();
        AddSelection.Click += AddSelection_Click;
        SetStartButton = new Button();
        SetStartButton.Click += SetStartToCurrent_Click;
        SetStopButton = new Button();
        SetStopButton.Click += SetStopToCurrent_Click;

        TrimStartFrameTextBox = new TextBox();
        TrimStartFrameTextBox.LostFocus += TrimStartFrameTextBox_LostFocus;
        TrimStartFrameTextBox.KeyDown += TrimTextBox_KeyDown;
        TrimStopFrameTextBox = new TextBox();
        TrimStopFrameTextBox.LostFocus += TrimStopFrameTextBox_LostFocus;
        TrimStopFrameTextBox.KeyDown += TrimTextBox_KeyDown;
        TrimStartTimeTextBox = new TextBox();
        TrimStartTimeTextBox.LostFocus += TrimStartTimeTextBox_LostFocus;
        TrimStartTimeTextBox.KeyDown += TrimTextBox_KeyDown;
        TrimStopTimeTextBox = new TextBox();
        TrimStopTimeTextBox.LostFocus += TrimStopTimeTextBox_LostFocus;
        TrimStopTimeTextBox.KeyDown += TrimTextBox_KeyDown;

        LogoImage = new Microsoft.UI.Xaml.Controls.Image();

        var openMediaAppBarButton = new AppBarButton();
        openMediaAppBarButton.Click += OpenMedia_Click;
        var openProjectAppBarButton = new AppBarButton();
        openProjectAppBarButton.Click += OpenProject_Click;
        var saveProjectAppBarButton = new AppBarButton();
        saveProjectAppBarButton.Click += SaveProject_Click;
        var settingsAppBarButton = new AppBarButton();
        settingsAppBarButton.Click += Settings_Click;
        CheckUpdatesButton = new AppBarButton();
        CheckUpdatesButton.Click += CheckUpdates_Click;
        UpdateProgressContainer = new AppBarElementContainer();
        ProjectNameText = new TextBlock();
        UpdateProgressRing = new ProgressRing();
        AudioCodec = new TextBlock();
        VideoCodec = new TextBlock();

        // ============================================
        // LAYOUT: title bar, preview, transport, timeline, segment list and side panel
        // ============================================
        StackPanel Row(params UIElement[] children)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            foreach (var child in children) panel.Children.Add(child);
            return panel;
        }
        StackPanel Column(params UIElement[] children)
        {
            var panel = new StackPanel { Spacing = 8 };
            foreach (var child in children) panel.Children.Add(child);
            return panel;
        }
        Button IconButton(string glyph, string tip, RoutedEventHandler click)
        {
            var button = new Button { Content = new FontIcon { Glyph = glyph } };
            ToolTipService.SetToolTip(button, tip);
            button.Click += click;
            return button;
        }
        void Radios(string group, params (RadioButton Radio, string Text)[] radios)
        {
            foreach (var (radio, text) in radios) { radio.GroupName = group; radio.Content = text; }
        }
        T At<T>(T element, int row = 0, int column = 0) where T : FrameworkElement
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            return element;
        }

        // Title bar
        AppTitleBar.Height = 48;
        LogoImage.Width = 20;
        LogoImage.Height = 20;
        ProjectNameText.Opacity = 0.7;
        AppTitleBar.Children.Add(Row(LogoImage, new TextBlock { Text = "Audio/Video Editor" }, ProjectNameText));
        AppTitleBar.Padding = new Thickness(12, 0, 0, 0);

        // Command bar
        openMediaAppBarButton.Label = "Open Media";
        openMediaAppBarButton.Icon = new SymbolIcon(Symbol.OpenFile);
        openProjectAppBarButton.Label = "Open Project";
        openProjectAppBarButton.Icon = new SymbolIcon(Symbol.OpenLocal);
        saveProjectAppBarButton.Label = "Save Project";
        saveProjectAppBarButton.Icon = new SymbolIcon(Symbol.Save);
        saveProjectAppBarButton.KeyboardAccelerators.Add(new KeyboardAccelerator { Key = VirtualKey.S, Modifiers = VirtualKeyModifiers.Control });
        settingsAppBarButton.Label = "Settings";
        settingsAppBarButton.Icon = new SymbolIcon(Symbol.Setting);
        CheckUpdatesButton.Label = "Check for Updates";
        CheckUpdatesButton.Icon = new SymbolIcon(Symbol.Refresh);
        UpdateProgressRing.Width = 20;
        UpdateProgressRing.Height = 20;
        UpdateProgressContainer.Content = UpdateProgressRing;
        UpdateProgressContainer.Visibility = Visibility.Collapsed;
        var commandBar = new CommandBar { DefaultLabelPosition = CommandBarDefaultLabelPosition.Right, HorizontalAlignment = HorizontalAlignment.Left };
        commandBar.PrimaryCommands.Add(openMediaAppBarButton);
        commandBar.PrimaryCommands.Add(openProjectAppBarButton);
        commandBar.PrimaryCommands.Add(saveProjectAppBarButton);
        commandBar.PrimaryCommands.Add(new AppBarSeparator());
        commandBar.PrimaryCommands.Add(settingsAppBarButton);
        commandBar.PrimaryCommands.Add(CheckUpdatesButton);
        commandBar.PrimaryCommands.Add(UpdateProgressContainer);

        // Preview area: picture, black box, sticker canvas, placeholder and welcome, one cell
        VideoPreviewImage.Stretch = Stretch.Uniform;
        BlackBoxOverlay.Background = new SolidColorBrush(Colors.Black);
        BlackBoxOverlay.Visibility = Visibility.Collapsed;
        ExhibitStickerCanvas.IsHitTestVisible = false;
        PlaceholderText.Text = "🎬 Video Preview Area";
        PlaceholderText.HorizontalAlignment = HorizontalAlignment.Center;
        PlaceholderText.VerticalAlignment = VerticalAlignment.Center;
        PlaceholderText.TextAlignment = TextAlignment.Center;
        welcomeOpenMediaButton.Content = "Open Media…";
        welcomeOpenProjectButton.Content = "Open Project…";
        var welcome = Column(new TextBlock { Text = "Open a media file or a project to begin.", FontSize = 18 }, Row(welcomeOpenMediaButton, welcomeOpenProjectButton));
        welcome.HorizontalAlignment = HorizontalAlignment.Center;
        welcome.VerticalAlignment = VerticalAlignment.Center;
        WelcomeOverlay.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(230, 32, 32, 32));
        WelcomeOverlay.Children.Add(welcome);
        var previewArea = new Grid { Background = new SolidColorBrush(Colors.Black) };
        previewArea.Children.Add(VideoPreviewImage);
        previewArea.Children.Add(BlackBoxOverlay);
        previewArea.Children.Add(ExhibitStickerCanvas);
        previewArea.Children.Add(PlaceholderText);
        previewArea.Children.Add(WelcomeOverlay);

        // Transport bar
        PlayPauseIcon.Glyph = "\uE768";
        PlayPauseButton.Content = PlayPauseIcon;
        PreviousFrameButton.Content = new FontIcon { Glyph = "\uE892" };
        NextFrameButton.Content = new FontIcon { Glyph = "\uE893" };
        ToolTipService.SetToolTip(PreviousFrameButton, "Previous frame (hold to repeat)");
        ToolTipService.SetToolTip(NextFrameButton, "Next frame (hold to repeat)");
        PreviewButtonIcon.Glyph = "\uE714";
        PreviewButtonText.Text = "PREVIEW";
        PreviewButton.Content = Row(PreviewButtonIcon, PreviewButtonText);
        SoundIcon.Glyph = "\uE767";
        toggleSoundButton.Content = SoundIcon;
        CurrentTimeText.Text = "00:00:00.000";
        CurrentFrameText.Text = "Frame: 1";
        var transport = new Grid { Padding = new Thickness(8, 4, 8, 4) };
        transport.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        transport.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        transport.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        transport.Children.Add(At(Row(CurrentTimeText, CurrentFrameText, VideoDurationText)));
        transport.Children.Add(At(Row(IconButton("\uE76B", "Back 1 s (audio only)", StepBackward_Click), IconButton("\uE72C", "Rewind (audio only)", Rewind_Click),
            PreviousFrameButton, PlayPauseButton, NextFrameButton, IconButton("\uE76C", "Forward 1 s (audio only)", NextButton_Click), PreviewButton), 0, 1));
        var transportRight = Row(toggleSoundButton, PlaybackSpeedComboBox, FpsText, FramerateTypeText, VideoCodec, AudioCodec,
            IconButton("\uE946", "Media information", PreviewInfo_Click), IconButton("\uE740", "Full screen", Fullscreen_Click));
        transportRight.HorizontalAlignment = HorizontalAlignment.Right;
        transport.Children.Add(At(transportRight, 0, 2));

        // Timeline: the slider and the placeholder lie beside the canvas, never inside it
        TimelineCanvas.Height = 100;
        TimelineCanvas.Background = new SolidColorBrush(Colors.Transparent);
        WaveformPlaceholder.Text = "Waveform";
        WaveformPlaceholder.Opacity = 0.5;
        WaveformPlaceholder.IsHitTestVisible = false;
        WaveformPlaceholder.HorizontalAlignment = HorizontalAlignment.Center;
        WaveformPlaceholder.VerticalAlignment = VerticalAlignment.Center;
        var canvasCell = new Grid();
        canvasCell.Children.Add(TimelineCanvas);
        canvasCell.Children.Add(WaveformPlaceholder);
        var timeline = Column(TimelineSlider, canvasCell, Row(CurrentTimeFrameText, PlaybackRateText, VolumeText));
        timeline.Padding = new Thickness(8, 0, 8, 0);

        // Selection bar
        SetStartButton.Content = "Set Start";
        SetStopButton.Content = "Set Stop";
        PreviewSelection.Content = "Preview Selection";
        AddSelection.Content = "Add Selection";
        TrimStartTimeTextBox.Width = TrimStopTimeTextBox.Width = 130;
        TrimStartFrameTextBox.Width = TrimStopFrameTextBox.Width = 90;
        ToolTipService.SetToolTip(TrimStartTimeTextBox, "Start time (hh:mm:ss.fff)");
        ToolTipService.SetToolTip(TrimStopTimeTextBox, "Stop time (hh:mm:ss.fff)");
        ToolTipService.SetToolTip(TrimStartFrameTextBox, "Start frame");
        ToolTipService.SetToolTip(TrimStopFrameTextBox, "Stop frame");
        var selectionBar = Row(SetStartButton, TrimStartTimeTextBox, TrimStartFrameTextBox, SetStopButton, TrimStopTimeTextBox, TrimStopFrameTextBox, PreviewSelection, AddSelection);
        selectionBar.Padding = new Thickness(8);

        var editor = new Grid();
        editor.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        editor.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        editor.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        editor.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        editor.Children.Add(At(previewArea));
        // The transport bar scrolls, as the selection bar does, when the window is too narrow for it.
        editor.Children.Add(At(new ScrollViewer { Content = transport, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled }, 1));
        editor.Children.Add(At(timeline, 2));
        editor.Children.Add(At(new ScrollViewer { Content = selectionBar, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled }, 3));

        // Right-hand panel
        BackButton.Content = new FontIcon { Glyph = "\uE72B" };
        BackButton.Visibility = Visibility.Collapsed;
        RightPanelHeader.Text = "Export";
        RightPanelHeader.FontSize = 18;
        exportButton.Content = "Export";
        exportButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        Radios("VideoRedaction", (RedactionAudioVideo, "Audio and video"), (RedactionVideoOnly, "Video only"), (RedactionAudioOnly, "Audio only"));
        Radios("SegmentRedaction", (RedactionKeep, "Keep"), (RedactionTrim, "Trim (remove this range)"), (RedactionBlackBox, "Black box"));
        Radios("SegmentAudio", (SegAudioKeep, "Keep audio"), (SegAudioSilence, "Silence"));
        Radios("VideoPlayback", (PlaybackNormal, "Normal"), (PlaybackFast, "Fast (2×)"), (PlaybackSlow, "Slow (0.5×)"), (PlaybackVerySlow, "Very slow (0.25×)"), (PlaybackUltraSlow, "Ultra slow"));
        Radios("SegmentPlayback", (SegmentPlaybackNormal, "Normal"), (SegmentPlaybackFast, "Fast (2×)"), (SegmentPlaybackSlow, "Slow (0.5×)"), (SegmentPlaybackVerySlow, "Very slow (0.25×)"), (SegmentPlaybackUltraSlow, "Ultra slow"));
        UltraSlowInfo.Content = new FontIcon { Glyph = "\uE946" };
        SegmentUltraSlowInfo.Content = new FontIcon { Glyph = "\uE946" };
        VideoRedactionPanel.Children.Add(Column(new TextBlock { Text = "Redaction" }, RedactionAudioVideo, RedactionVideoOnly, RedactionAudioOnly));
        SegmentRedactionPanel.Children.Add(Column(new TextBlock { Text = "Segment redaction" }, RedactionKeep, RedactionTrim, RedactionBlackBox));
        SegmentAudioPanel.Children.Add(Column(new TextBlock { Text = "Segment audio" }, SegAudioKeep, SegAudioSilence));
        VideoPlaybackPanel.Children.Add(Column(new TextBlock { Text = "Playback speed" }, PlaybackNormal, PlaybackFast, PlaybackSlow, PlaybackVerySlow, Row(PlaybackUltraSlow, UltraSlowInfo)));
        SegmentPlaybackPanel.Children.Add(Column(new TextBlock { Text = "Segment playback speed" }, SegmentPlaybackNormal, SegmentPlaybackFast, SegmentPlaybackSlow, SegmentPlaybackVerySlow, Row(SegmentPlaybackUltraSlow, SegmentUltraSlowInfo)));
        VolumeBoostDivider.Content = new TextBlock { Text = "Volume (%)" };
        PreventClippingCheckBox.Content = "Prevent clipping";
        SegmentPreventClippingCheckBox.Content = "Prevent clipping";
        VolumeBoostValue.Text = "100 %";
        SegmentVolumeBoostValue.Text = "100 %";
        VolumeBoostPanel.Children.Add(Column(Row(VolumeBoostSlider, VolumeBoostValue), PreventClippingCheckBox));
        SegmentVolumeBoostPanel.Children.Add(Column(Row(SegmentVolumeBoostSlider, SegmentVolumeBoostValue), SegmentPreventClippingCheckBox));
        VolumeBoostSlider.Width = SegmentVolumeBoostSlider.Width = 220;

        ExhibitStickerExpander.Header = "Exhibit sticker (whole video)";
        ExhibitStickerExpander.HorizontalAlignment = HorizontalAlignment.Stretch;
        ExhibitStickerExpander.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        ExhibitStickerExpander.Content = Column(ExhibitStickerStyleComboBox, ExhibitStickerLocationComboBox, ExhibitStickerOffsetSlider, ExhibitStickerSizeSlider,
            ExhibitStickerOpacitySlider, ExhibitStickerTextBox, Row(ExhibitStickerTextSizeSlider, ExhibitStickerTextSizeValue), Row(ExhibitStickerTextPositionSlider, ExhibitStickerTextPositionValue));
        SegmentExhibitStickerExpander.Header = "Exhibit sticker (segment)";
        SegmentExhibitStickerExpander.HorizontalAlignment = HorizontalAlignment.Stretch;
        SegmentExhibitStickerExpander.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        SegmentExhibitStickerSettingsPanel.Spacing = 8;
        SegmentExhibitStickerSettingsPanel.Visibility = Visibility.Collapsed;
        foreach (var control in new UIElement[] { SegmentExhibitStickerStyleComboBox, SegmentExhibitStickerLocationComboBox, SegmentExhibitStickerOffsetSlider, SegmentExhibitStickerSizeSlider,
            SegmentExhibitStickerOpacitySlider, SegmentExhibitStickerTextBox, Row(SegmentExhibitStickerTextSizeSlider, SegmentExhibitStickerTextSizeValue), Row(SegmentExhibitStickerTextPositionSlider, SegmentExhibitStickerTextPositionValue) })
            SegmentExhibitStickerSettingsPanel.Children.Add(control);
        SegmentExhibitStickerExpander.Content = Column(SegmentExhibitStickerComboBox, SegmentExhibitStickerSettingsPanel);
        foreach (var slider in new[] { ExhibitStickerTextSizeSlider, ExhibitStickerTextPositionSlider, SegmentExhibitStickerTextSizeSlider, SegmentExhibitStickerTextPositionSlider })
            slider.Width = 220;

        // Segment list: one row a segment, its times edited in place. The time boxes bind two way
        // but never write back (Explicit), so the local Text that UpdateBatchSegmentsUI writes keeps
        // the binding whose path tells the two boxes apart.
        BatchSegmentsListView.ItemTemplate = (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
            "<StackPanel Orientation=\"Horizontal\" Spacing=\"6\">" +
            "<CheckBox IsChecked=\"{Binding IsSelected, Mode=TwoWay}\" MinWidth=\"0\" />" +
            "<TextBlock Text=\"{Binding Id}\" VerticalAlignment=\"Center\" MinWidth=\"20\" />" +
            "<TextBox Text=\"{Binding StartTimeString, Mode=TwoWay, UpdateSourceTrigger=Explicit}\" Tag=\"{Binding}\" Width=\"110\" />" +
            "<TextBox Text=\"{Binding StopTimeString, Mode=TwoWay, UpdateSourceTrigger=Explicit}\" Tag=\"{Binding}\" Width=\"110\" />" +
            "<Button Content=\"&#xE74D;\" FontFamily=\"Segoe MDL2 Assets\" Tag=\"{Binding Id}\" />" +
            "</StackPanel></DataTemplate>");
        BatchSegmentsListView.ContainerContentChanging += (sender, args) =>
        {
            // Each row's controls get their handlers once, when the row is first made.
            if (args.ItemContainer?.ContentTemplateRoot is StackPanel row && row.Tag == null)
            {
                row.Tag = true;
                foreach (var textBox in row.Children.OfType<TextBox>())
                    AttachSegmentTimeTextBoxHandlers(textBox);
                foreach (var removeButton in row.Children.OfType<Button>())
                    removeButton.Click += RemoveSegment_Click;
            }
        };
        BatchSegmentsListView.MaxHeight = 320;
        EmptySegmentsMessage.Text = "No segments yet. Set a start and stop, then Add Selection.";
        EmptySegmentsMessage.TextWrapping = TextWrapping.Wrap;
        pasteListButton.Content = "Paste list";
        clearAllSegmentsButton.Content = "Clear all";
        var removeCheckedButton = new Button { Content = "Remove checked" };
        removeCheckedButton.Click += RemoveSelectedSegments_Click;
        exportSegmentsAsClipsButton.Content = "Export segments as clips";
        BatchSegmentsExpander.Header = "Segments (0)";
        BatchSegmentsExpander.IsExpanded = true;
        BatchSegmentsExpander.HorizontalAlignment = HorizontalAlignment.Stretch;
        BatchSegmentsExpander.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        BatchSegmentsExpander.Content = Column(BatchSegmentsListView, EmptySegmentsMessage, Row(pasteListButton, clearAllSegmentsButton, removeCheckedButton), exportSegmentsAsClipsButton);

        // Frames saved as JPEGs
        FrameFromTextBox.Header = "From frame";
        FrameToTextBox.Header = "To frame";
        SaveJPEGsButton.Content = "Save JPEGs";
        var framesExpander = new Expander
        {
            Header = "Save frames",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = Column(Row(FrameFromTextBox, FrameToTextBox), SaveJPEGsButton)
        };

        var rightPanel = Column(Row(BackButton, RightPanelHeader), ExportFormatComboBox, exportButton,
            VideoRedactionPanel, SegmentRedactionPanel, SegmentAudioPanel,
            VolumeBoostDivider, VolumeBoostPanel, SegmentVolumeBoostPanel,
            VideoPlaybackPanel, SegmentPlaybackPanel,
            ExhibitStickerExpander, SegmentExhibitStickerExpander, BatchSegmentsExpander, framesExpander);
        rightPanel.Padding = new Thickness(12);

        var main = new Grid();
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
        main.Children.Add(At(editor));
        main.Children.Add(At(new ScrollViewer { Content = rightPanel }, 0, 1));

        // Loading overlay over the whole window
        LoadingOverlay.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(160, 0, 0, 0));
        LoadingOverlay.Visibility = Visibility.Collapsed;
        LoadingOverlayProgressRing.Width = LoadingOverlayProgressRing.Height = 48;
        var loading = Column(LoadingOverlayProgressRing, LoadingOverlayMessage);
        loading.HorizontalAlignment = HorizontalAlignment.Center;
        loading.VerticalAlignment = VerticalAlignment.Center;
        LoadingOverlay.Children.Add(loading);

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(At(AppTitleBar));
        root.Children.Add(At(commandBar, 1));
        root.Children.Add(At(main, 2));
        Grid.SetRowSpan(LoadingOverlay, 3);
        root.Children.Add(At(LoadingOverlay));
        Content = root;
    }

    /// <summary>
    /// Pairs a label with a code; for example, TaggedItem("Top left", "TopLeft") shows "Top left"
    /// while Tag holds "TopLeft".
    /// </summary>
    private static ComboBoxItem TaggedItem(string content, string tag) => new ComboBoxItem { Content = content, Tag = tag };

    /// <summary>
    /// Called once per list row from ContainerContentChanging for each of the row's two TextBoxes,
    /// so the start and stop boxes share the same handlers.
    /// </summary>
    private void AttachSegmentTimeTextBoxHandlers(TextBox textBox)
    {
        textBox.LostFocus += SegmentTimeTextBox_LostFocus;
        // Shares TrimTextBox_KeyDown with the four trim boxes in the selection bar.
        textBox.KeyDown += TrimTextBox_KeyDown;
    }
}
