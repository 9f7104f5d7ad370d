/*
 * Tests how an ExhibitSticker derives its size, style and turned location, and how
 * WaveformGenerator behaves without FFmpeg. Also tests how it reduces peak samples to one value
 * per pixel.
 */
using System.Reflection;
using AudioVideoEditor.Models;
using AudioVideoEditor.Services;
using Xunit;

namespace AudioVideoEditor.Tests;

[Collection("Settings")]
public class ExhibitStickerTests
{
    /// <summary>
    /// The size is used as the width, and the height follows each template's aspect: 664 gives 417
    /// and 1000 gives 628.
    /// </summary>
    [Theory]
    [InlineData(ExhibitStyle.Exhibit, 664, 664, 417)]
    [InlineData(ExhibitStyle.GovernmentExhibit, 1000, 1000, 628)]
    public void SizeKeepsTheTemplatesAspectWithSizeAsWidth(ExhibitStyle style, double size, int width, int height)
    {
        TestEnvironment.RestartSettings(null);
        var sticker = new ExhibitSticker { Style = style, Size = size };
        Assert.Equal(new System.Drawing.Size(width, height), sticker.GetStickerSize());
        Assert.True(sticker.IsAvailable());
    }

    [Fact]
    public void NoStyleMeansNoSticker()
    {
        TestEnvironment.RestartSettings(null);
        var sticker = new ExhibitSticker();
        Assert.Equal(ExhibitStyle.None, sticker.Style);
        Assert.False(sticker.IsAvailable());
        // A style name given as a string selects the matching style and makes the sticker
        // available.
        sticker.SetStyleFromString("DefendantsExhibit");
        Assert.True(sticker.IsAvailable());
    }

    [Theory]
    [InlineData(ExhibitLocation.TopRight, 0, ExhibitLocation.TopRight)]
    [InlineData(ExhibitLocation.LeftMiddle, -90, ExhibitLocation.BottomCenter)]
    public void LocationTurnsWithThePicture(ExhibitLocation location, int degrees, ExhibitLocation expected)
    {
        TestEnvironment.RestartSettings(null);
        var sticker = new ExhibitSticker { Location = location };
        Assert.Equal(expected, sticker.GetLocationForMainRotation(degrees));
    }
}

public class WaveformTests
{
    [Fact]
    public async Task WithoutFFmpegTheWaveformIsFlat()
    {
        // The test relies on FFmpeg never being initialised in this test process.
        Assert.False(FFmpegHelper.IsInitialized);
        var waveform = await WaveformGenerator.GenerateWaveformDataAsync("missing.mp4", 120);
        Assert.Equal(120, waveform.Length);
        // The waveform has the requested width of 120 and is flat, with no exception.
        Assert.All(waveform, v => Assert.Equal(0f, v));
    }

    [Fact]
    public void PeaksSpanTheWholeWidthScaledToTheLoudest()
    {
        // The reducer is private and static, so the test reaches it by reflection.
        var reduce = typeof(WaveformGenerator).GetMethod("GenerateWaveformFromSamples", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Seven peaks over three pixels: the last pixel takes the last three, the loudest among them.
        var waveform = (float[])reduce.Invoke(null, [new[] { 0.1f, 0.5f, 0.2f, 0.25f, 0f, 0f, 1f }, 3])!;
        // The first pixel takes 0.1 and 0.5 and gives 0.5, and the second takes 0.2 and 0.25 and
        // gives 0.25. The loudest peak is 1, so scaling leaves the values unchanged.
        Assert.Equal(new[] { 0.5f, 0.25f, 1f }, waveform);
    }
}
