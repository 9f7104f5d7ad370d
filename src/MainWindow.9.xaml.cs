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
    /// Each field is filled only by InitializeComponent. The null! initialiser only quiets the
    /// nullable warnings; it does not check anything at run time.
    /// </summary>
    private Grid AppTitleBar = null!;
    private Grid WelcomeOverlay = null!;
    private Grid LoadingOverlay = null!;
    private ProgressRing LoadingOverlayProgressRing = null!;
    private TextBlock LoadingOverlayMessage = null!;
    private Expander ExhibitStickerExpander = null!;
    private Expander SegmentExhibitStickerExpander = null!;
    private ComboBox ExportFormatComboBox = null!;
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
    private Slider TimelineSlider = null!;
    private Microsoft.UI.Xaml.Controls.Canvas TimelineCanvas = null!;
    private TextBlock WaveformPlaceholder = null!;
    private TextBlock CurrentTimeFrameText = null!;
    private TextBlock VideoDurationText = null!;
    private TextBlock PlaybackRateText = null!;
    private TextBlock VolumeText = null!;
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
    private Border BlackBoxOverlay = null!;
    private CanvasControl ExhibitStickerCanvas = null!;
    private TextBlock PlaceholderText = null!;
    private Expander BatchSegmentsExpander = null!;
    private Button SaveJPEGsButton = null!;
    private TextBox FrameFromTextBox = null!;
    private TextBox FrameToTextBox = null!;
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
    private AppBarElementContainer UpdateProgressContainer = null!;
    private TextBlock ProjectNameText = null!;
    private ProgressRing UpdateProgressRing = null!;

    /// <summary>
    /// Creates every named control and attaches its handlers; nothing here sets layout, parents or
    /// content. It must run before any field above is read, because each starts as null! and would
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
        ExportFormatComboBox = new ComboBox();
        ExportFormatComboBox.SelectionChanged += ExportFormat_Changed;

        SegmentExhibitStickerSettingsPanel = new StackPanel();
        SegmentExhibitStickerTextBox = new TextBox();
        SegmentExhibitStickerTextBox.TextChanged += SegmentExhibitStickerTextBox_TextChanged;
        SegmentExhibitStickerTextPositionSlider = new Slider();
        SegmentExhibitStickerTextPositionSlider.ValueChanged += SegmentExhibitStickerTextPositionSlider_ValueChanged;
        SegmentExhibitStickerTextPositionValue = new TextBlock();
        SegmentExhibitStickerTextSizeSlider = new Slider();
        SegmentExhibitStickerTextSizeSlider.ValueChanged += SegmentExhibitStickerTextSizeSlider_ValueChanged;
        SegmentExhibitStickerTextSizeValue = new TextBlock();
        SegmentExhibitStickerStyleComboBox = new ComboBox();
        SegmentExhibitStickerStyleComboBox.SelectionChanged += SegmentExhibitStickerStyleComboBox_SelectionChanged;
        SegmentExhibitStickerLocationComboBox = new ComboBox();
        SegmentExhibitStickerLocationComboBox.SelectionChanged += SegmentExhibitStickerLocationComboBox_SelectionChanged;
        SegmentExhibitStickerOffsetSlider = new Slider();
        SegmentExhibitStickerOffsetSlider.ValueChanged += SegmentExhibitStickerOffsetSlider_ValueChanged;
        SegmentExhibitStickerSizeSlider = new Slider();
        SegmentExhibitStickerSizeSlider.ValueChanged += SegmentExhibitStickerSizeSlider_ValueChanged;
        SegmentExhibitStickerOpacitySlider = new Slider();
        SegmentExhibitStickerOpacitySlider.ValueChanged += SegmentExhibitStickerOpacitySlider_ValueChanged;
        SegmentExhibitStickerComboBox = new ComboBox();
        SegmentExhibitStickerComboBox.SelectionChanged += SegmentExhibitStickerComboBox_SelectionChanged;

        ExhibitStickerTextBox = new TextBox();
        ExhibitStickerTextBox.TextChanged += ExhibitStickerTextBox_TextChanged;
        ExhibitStickerTextPositionSlider = new Slider();
        ExhibitStickerTextPositionSlider.ValueChanged += ExhibitStickerTextPositionSlider_ValueChanged;
        ExhibitStickerTextPositionValue = new TextBlock();
        ExhibitStickerTextSizeSlider = new Slider();
        ExhibitStickerTextSizeSlider.ValueChanged += ExhibitStickerTextSizeSlider_ValueChanged;
        ExhibitStickerTextSizeValue = new TextBlock();
        ExhibitStickerStyleComboBox = new ComboBox();
        ExhibitStickerStyleComboBox.SelectionChanged += ExhibitStickerStyleComboBox_SelectionChanged;
        ExhibitStickerLocationComboBox = new ComboBox();
        ExhibitStickerLocationComboBox.SelectionChanged += ExhibitStickerLocationComboBox_SelectionChanged;
        ExhibitStickerOffsetSlider = new Slider();
        ExhibitStickerOffsetSlider.ValueChanged += ExhibitStickerOffsetSlider_ValueChanged;
        ExhibitStickerSizeSlider = new Slider();
        ExhibitStickerSizeSlider.ValueChanged += ExhibitStickerSizeSlider_ValueChanged;
        ExhibitStickerOpacitySlider = new Slider();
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
        VolumeBoostSlider = new Slider();
        VolumeBoostSlider.ValueChanged += VolumeBoostSlider_ValueChanged;
        VolumeBoostValue = new TextBlock();
        SegmentPreventClippingCheckBox = new CheckBox();
        SegmentPreventClippingCheckBox.Checked += SegmentPreventClipping_Changed;
        SegmentPreventClippingCheckBox.Unchecked += SegmentPreventClipping_Changed;
        SegmentVolumeBoostSlider = new Slider();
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
        TimelineSlider.PointerPressed += TimelineSlider_PointerPressed;
        TimelineSlider.PointerReleased += TimelineSlider_PointerReleased;
        TimelineSlider.PointerMoved += TimelineSlider_PointerMoved;
        TimelineCanvas = new Microsoft.UI.Xaml.Controls.Canvas();
        WaveformPlaceholder = new TextBlock();
        CurrentTimeFrameText = new TextBlock();
        VideoDurationText = new TextBlock();
        PlaybackRateText = new TextBlock();
        VolumeText = new TextBlock();
        PlaybackSpeedComboBox = new ComboBox();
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
        SaveJPEGsButton.Click += SaveJPEGs_Click;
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
        exportSegmentsAsClipsButton.Click += ExportSegmentsAsClips_Click;
        var clearAllSegmentsButton = new Button();
        clearAllSegmentsButton.Click += ClearAllSegments_Click;
        var pasteListButton = new Button();
        pasteListButton.Click += PasteList_Click;

        var previewSegmentMenuItem = new MenuFlyoutItem();
        previewSegmentMenuItem.Click += PreviewSegmentContextMenu_Click;
        var deleteSegmentMenuItem = new MenuFlyoutItem();
        deleteSegmentMenuItem.Click += DeleteSegmentContextMenu_Click;
        var editStartTimeMenuItem = new MenuFlyoutItem();
        editStartTimeMenuItem.Click += EditStartTimeContextMenu_Click;
        var editStopTimeMenuItem = new MenuFlyoutItem();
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
    }

    /// <summary>
    /// Segment time boxes share TrimTextBox_KeyDown with the four trim boxes, so a key change there
    /// affects both sets. Each call adds handlers, so calling it twice on one box makes every event
    /// run twice.
    /// </summary>
    private void AttachSegmentTimeTextBoxHandlers(TextBox textBox)
    {
        // Edits are applied on LostFocus rather than on each keystroke, so a half-typed time is
        // never parsed.
        textBox.LostFocus += SegmentTimeTextBox_LostFocus;
        textBox.KeyDown += TrimTextBox_KeyDown;
    }
}
