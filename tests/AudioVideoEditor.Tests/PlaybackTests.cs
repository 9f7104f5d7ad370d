/*
 * Drives AudioPlayer over the stub XAudio2 voice and reads its private _isPlaying flag by
 * reflection. Chunks that arrive after Pause leave playback stopped, while chunks that arrive
 * after Stop start it again.
 */
using System.Reflection;
using AudioVideoEditor.Services;
using Xunit;

namespace AudioVideoEditor.Tests;

public class AudioPlayerTests
{
    [Fact]
    public void PauseHoldsWhileChunksArriveAndAFlushStartsAgainOnItsOwn()
    {
        using var player = new AudioPlayer();
        Assert.True(player.Initialize(48000, 2));
        // The field name must match AudioPlayer's own. If it is renamed, GetField gives null and
        // the test throws.
        var playing = typeof(AudioPlayer).GetField("_isPlaying", BindingFlags.NonPublic | BindingFlags.Instance)!;

        player.Play();
        player.Pause();
        for (int i = 0; i < 3; i++) player.SubmitAudioData(new byte[4096]);
        Assert.False((bool)playing.GetValue(player)!);

        // A seek while playing flushes the queue; the next chunks start the sound again.
        player.Play();
        player.Stop();
        for (int i = 0; i < 2; i++) player.SubmitAudioData(new byte[4096]);
        Assert.True((bool)playing.GetValue(player)!);
    }
}
