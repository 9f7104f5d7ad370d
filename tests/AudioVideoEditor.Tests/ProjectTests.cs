/*
 * Tests that a project survives saving and loading through ProjectManager's JSON, including
 * hand-edited and broken text and segments from older files. Also covers how TrimSegment renumbers
 * and validates, and how AppSettingsStore keeps its defaults in settings.json. The settings tests
 * reset the file and cache so they run from a known start.
 */
using AudioVideoEditor.Models;
using AudioVideoEditor.Services;
using Xunit;
using Color = Windows.UI.Color;

namespace AudioVideoEditor.Tests;

/// <summary>
/// Shares the "Settings" collection because new stickers read their defaults from the settings
/// file.
/// </summary>
[Collection("Settings")]
public class ProjectTests
{
    [Fact]
    public async Task ProjectRoundTripsThroughItsFile()
    {
        TestEnvironment.RestartSettings(null);
        var project = ProjectManager.CreateNewProject("Case 12");
        project.VideoFilePath = "/media/clip.mp4";
        // Every field is set away from its default, so a field lost on save or load changes the
        // result.
        project.VideoInfo = new VideoInfo
        {
            FilePath = "/media/clip.mp4", Duration = TimeSpan.FromSeconds(61.5), Width = 1920, Height = 1080,
            FrameRate = 29.97, TotalFrames = 1843, HasAudio = true, VideoCodec = "h264", AudioCodec = "aac",
            IsVariableFrameRate = true, Rotation = 90
        };
        var sticker = new SegmentExhibitSticker { Enabled = true, Style = ExhibitStyle.PlaintiffExhibit, Location = ExhibitLocation.BottomLeft, Text = "A-1", Opacity = 0.5 };
        project.BatchSegments.Add(new TrimSegment
        {
            Id = 1, StartTime = TimeSpan.FromSeconds(1.25), StopTime = TimeSpan.FromSeconds(4), StartFrame = 38, StopFrame = 121,
            Color = Color.FromArgb(255, 10, 20, 30), SegmentRedactionMode = SegmentRedactionMode.BlackBox,
            SegmentAudioMode = SegmentAudioMode.Silence, PlaybackRate = 0.5, VolumeBoostPercent = 1.5, PreventClipping = false,
            ExhibitSticker = sticker
        });
        project.BatchSegments.Add(new TrimSegment { Id = 2, StartTime = TimeSpan.FromSeconds(10), StopTime = TimeSpan.FromSeconds(12), SegmentRedactionMode = SegmentRedactionMode.Trim });
        project.ExportSettings.Format = ExportFormat.MKV_ALAC;
        project.ExportSettings.RedactionMode = VideoRedactionMode.VideoOnly;
        project.ExportSettings.PlaybackRate = 2;
        project.TrimStopTime = TimeSpan.FromSeconds(33);
        project.JpegQuality = 75;
        // A unique name per run keeps parallel or earlier runs from sharing the file.
        var path = Path.Combine(Path.GetTempPath(), $"round-{Guid.NewGuid()}.vedproj");

        Assert.True(await ProjectManager.SaveProjectAsync(project, path));
        var loaded = ProjectManager.ImportFromJson(File.ReadAllText(path))!;
        File.Delete(path);

        // Comparing the two serialised texts catches any field that is dropped on either the save
        // or the load.
        Assert.Equal(ProjectManager.ExportToJson(project), ProjectManager.ExportToJson(loaded));
    }

    [Fact]
    public void HandEditedFileLoadsAndBrokenFileGivesNull()
    {
        // The text holds a comment, trailing commas and a TimeSpan written as "hh:mm:ss", and
        // ImportFromJson must accept all three.
        var edited = """
            {
              // edited by hand
              "projectName": "Edited",
              "batchSegments": [ { "Id": 3, "StartTime": "00:00:02", "StopTime": "00:00:05", }, ],
            }
            """;
        var project = ProjectManager.ImportFromJson(edited)!;
        Assert.Equal("Edited", project.ProjectName);
        Assert.Equal(TimeSpan.FromSeconds(5), project.BatchSegments.Single().StopTime);

        // Truncated JSON gives null rather than an exception.
        Assert.Null(ProjectManager.ImportFromJson("{ \"projectName\": "));
    }

    [Fact]
    public void SegmentFromAnOlderFileGetsItsDefaults()
    {
        // Zero rates and a null sticker stand for fields that older files don't fill in.
        var segment = ProjectManager.ImportFromJson("""{ "batchSegments": [ { "Id": 1, "PlaybackRate": 0, "VolumeBoostPercent": 0, "ExhibitSticker": null } ] }""")!.BatchSegments[0];
        // EnsureFiveColumnFormat replaces the zeros with 1 and the null with a disabled sticker.
        segment.EnsureFiveColumnFormat();
        Assert.Equal(1d, segment.PlaybackRate);
        Assert.Equal(1d, segment.VolumeBoostPercent);
        Assert.False(segment.ExhibitSticker.Enabled);
    }

    [Fact]
    public void RenumberingKeepsTheEditedSegment()
    {
        var segments = new List<TrimSegment> { new() { Id = 1 }, new() { Id = 2 }, new() { Id = 3 } };
        var third = segments[2];
        segments.RemoveAt(0);
        // After the first segment is removed, the one that had Id 3 moves to position 2. Renumber
        // returns that new Id and writes it into the same object.
        Assert.Equal(2, TrimSegment.Renumber(segments, 3));
        Assert.Equal(2, third.Id);

        segments.Remove(third);
        // The list is now one segment with Id 1, so no segment has Id 2 and Renumber gives -1.
        Assert.Equal(-1, TrimSegment.Renumber(segments, 2));
    }

    [Fact]
    public void ValidateRefusesStopBeforeStart()
    {
        var segment = new TrimSegment { StartTime = TimeSpan.FromSeconds(5), StopTime = TimeSpan.FromSeconds(3) };
        // Validate only records the problem, through HasError and ErrorMessage; it doesn't throw.
        segment.Validate();
        Assert.True(segment.HasError);
        Assert.NotEmpty(segment.ErrorMessage);

        segment.StopTime = TimeSpan.FromSeconds(8);
        // Validating again after the stop time is corrected clears the error.
        segment.Validate();
        Assert.False(segment.HasError);
    }
}

[Collection("Settings")]
public class AppSettingsStoreTests
{
    [Fact]
    public void GivesDefaultsAndPersistsANewDefault()
    {
        TestEnvironment.RestartSettings(null);
        // With no settings file, the store gives its built-in defaults.
        Assert.Equal("None", AppSettingsStore.GetDefaultExhibitStickerStyle());
        Assert.Equal(300d, AppSettingsStore.GetDefaultExhibitStickerSize());

        AppSettingsStore.SetDefaultExhibitStickerStyle("StatesExhibit");
        AppSettingsStore.SetDefaultExhibitStickerSize(420);
        // Reloading from the written file proves the values were stored on disk, not just held in
        // the cache.
        TestEnvironment.RestartSettings(File.ReadAllText(TestEnvironment.SettingsFile));

        var sticker = new ExhibitSticker();
        // A new sticker takes the saved defaults as its starting style and size.
        Assert.Equal(ExhibitStyle.StatesExhibit, sticker.Style);
        Assert.Equal(420d, sticker.Size);
        TestEnvironment.RestartSettings(null);
    }

    [Fact]
    public void RepairsADoublyEncodedFile()
    {
        // The whole file is a JSON string that holds JSON, yet the store still reads the values
        // inside it.
        TestEnvironment.RestartSettings("\"{\\\"DefaultExhibitStickerStyle\\\":\\\"Exhibit\\\",\\\"DefaultExhibitStickerOffset\\\":12}\"");
        Assert.Equal("Exhibit", AppSettingsStore.GetDefaultExhibitStickerStyle());
        Assert.Equal(12d, AppSettingsStore.GetDefaultExhibitStickerOffset());
        TestEnvironment.RestartSettings(null);
    }
}
