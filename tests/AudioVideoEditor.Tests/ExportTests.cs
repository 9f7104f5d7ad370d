/*
 * Tests how FFmpegExporter's ParseSegments turns segment rules into export segments, and how
 * CorrectExportSegments fits those segments to the real duration. Rules are sorted by start. Gaps
 * are filled with kept segments, Trim rules are dropped, and overlaps are cut where the earlier
 * segment ends. A last check maps the player's volume to an FFmpeg gain.
 */
using AudioVideoEditor.Models;
using AudioVideoEditor.Services;
using Xunit;
using static AudioVideoEditor.Services.FFmpegExporter;

namespace AudioVideoEditor.Tests;

/// <summary>
/// Tests that share the "Settings" collection never run in parallel with each other, because they
/// share the settings file and AppSettingsStore's cache.
/// </summary>
[Collection("Settings")]
public class ExportSegmentTests
{
    private static TimeSpan S(double seconds) => TimeSpan.FromSeconds(seconds);

    private static ExportSegmentRule Rule(double start, double end, SegmentRedactionMode mode = SegmentRedactionMode.Keep, double rate = 1)
        => new() { Start = S(start), End = S(end), RedactionMode = mode, PlaybackRate = rate };

    [Fact]
    public void FullExportSegmentsCoverTheVideoWithGapsKeptAndTrimDropped()
    {
        // Deleting the settings file makes every sticker default come from the built-in values.
        TestEnvironment.RestartSettings(null);
        var rules = new List<ExportSegmentRule>
        {
            Rule(40, 50, SegmentRedactionMode.BlackBox, rate: 0),
            Rule(10, 20, SegmentRedactionMode.Trim),
            Rule(45, 55, SegmentRedactionMode.Keep, rate: 2),
        };
        // "Custom" left at style None: the whole video's sticker, as the preview shows it.
        rules[2].ExhibitSticker = new SegmentExhibitSticker { Enabled = true };
        var settings = new ExportSettings { PreventClipping = false, ExhibitStickerSettings = new ExhibitSticker { Style = ExhibitStyle.Exhibit } };

        // As ExportFullVideoAsync parses them: against an open end.
        var segments = ParseSegments(rules, settings, TimeSpan.MaxValue);

        // The 45–55 Keep rule overlaps the 40–50 BlackBox rule, so it starts at 50. The trimmed
        // 10–20 span leaves no segment, and its neighbours 0–10 and 20–40 are filled in as kept
        // gaps.
        Assert.Equal(new[] { (S(0), S(10)), (S(20), S(40)), (S(40), S(50)), (S(50), S(55)), (S(55), TimeSpan.MaxValue) },
            segments.Select(s => (s.Start, s.End)));
        Assert.Equal(SegmentRedactionMode.BlackBox, segments[2].RedactionMode);
        // A rule's rate of 0 comes out as the normal rate of 1.
        Assert.Equal(1.0, segments[2].PlaybackRate);
        Assert.Equal(2.0, segments[3].PlaybackRate);
        Assert.DoesNotContain(segments, s => s.RedactionMode == SegmentRedactionMode.Trim);
        Assert.Equal(SegmentRedactionMode.Keep, segments[1].RedactionMode);
        Assert.Equal(ExhibitStyle.Exhibit, segments[3].ExhibitSticker.Style);
        // Outside any segment the whole video's Prevent clipping holds; a segment keeps its own.
        Assert.Equal((false, true), (segments[1].PreventClipping, segments[3].PreventClipping));

        segments[2] = segments[2] with { PreRenderedStickerPath = "sticker.png" };
        // With a duration of 52 s, the open tail 55–MaxValue is dropped and 50–55 is cut to 50–52.
        var corrected = CorrectExportSegments(segments.Select(s => s with { }).ToList(), S(52));
        Assert.Equal(new[] { (S(0), S(10)), (S(20), S(40)), (S(40), S(50)), (S(50), S(52)) }, corrected.Select(s => (s.Start, s.End)));
        Assert.Equal("sticker.png", corrected[2].PreRenderedStickerPath);
    }

    [Fact]
    public void NoRulesExportTheWholeVideoAsOneKeptSegment()
    {
        TestEnvironment.RestartSettings(null);
        // With no rules, the whole 0–30 s becomes a single Keep segment at a volume factor of 1.
        var segment = Assert.Single(ParseSegments([], new ExportSettings(), S(30)));
        Assert.Equal((TimeSpan.Zero, S(30), SegmentRedactionMode.Keep, 1.0), (segment.Start, segment.End, segment.RedactionMode, segment.VolumeBoostPercent));
    }

    [Fact]
    public void VolumeMatchesThePreviewPlayer()
    {
        Assert.Equal(0.0, VLCPercentToFFmpegGain(0));
        Assert.Equal(1.0, VLCPercentToFFmpegGain(1));
        // The three cases fit a gain equal to the square of the player's percent: 1.5 × 1.5 =
        // 2.25.
        Assert.Equal(2.25, VLCPercentToFFmpegGain(1.5));
    }
}
