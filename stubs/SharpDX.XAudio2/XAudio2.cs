// Stand-in for SharpDX.XAudio2 (Windows' XAudio2 audio engine), which this machine's registry does not serve.
// Only the members AudioPlayer calls: buffers are counted as queued and released by FlushSourceBuffers; no sound is made.
// The app's build file uses the real package.
using System;
using SharpDX.Multimedia;

namespace SharpDX.XAudio2
{
    public enum BufferFlags { None = 0, EndOfStream = 64 }

    public class AudioBuffer
    {
        public int AudioBytes;
        public BufferFlags Flags;
        public IntPtr AudioDataPointer;
    }

    public struct VoiceState
    {
        public int BuffersQueued;
    }

    public class XAudio2 : IDisposable
    {
        public void Dispose() { }
    }

    public class MasteringVoice : IDisposable
    {
        public MasteringVoice(XAudio2 device, int inputChannels = 2, int inputSampleRate = 44100) { }

        public void DestroyVoice() { }

        public void Dispose() { }
    }

    public class SourceVoice : IDisposable
    {
        private int _queued;

        public SourceVoice(XAudio2 device, WaveFormat sourceFormat, bool enableCallbackEvents) { }

        public VoiceState State => new VoiceState { BuffersQueued = _queued };

        public void SubmitSourceBuffer(AudioBuffer buffer, uint[]? decodedXMWAPacketInfo) => _queued++;

        public void Start() { }

        public void Stop() { }

        public void FlushSourceBuffers() => _queued = 0;

        public void SetVolume(float volume, int operationSet = 0) { }

        public void DestroyVoice() { }

        public void Dispose() { }
    }
}
