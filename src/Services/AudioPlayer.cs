using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using SharpDX.XAudio2;
using SharpDX.Multimedia;

namespace AudioVideoEditor.Services
{
    /// <summary>
    /// Audio and playback control manager using XAudio2 engine
    /// Implements audio stream playback with XAudio2 and queue management
    /// </summary>
    public class AudioPlayer : IDisposable
    {
        private XAudio2? _xAudio2;
        private MasteringVoice? _masteringVoice;
        private SourceVoice? _sourceVoice;
        private WaveFormat? _waveFormat;
        private bool _isPlaying;
        private bool _isPaused;
        private bool _isDisposed;
        private ConcurrentQueue<AudioBufferData> _audioQueue = new ConcurrentQueue<AudioBufferData>();
        private const int MAX_QUEUED_BUFFERS = 8; // Maximum number of buffers to queue
        private const int MIN_QUEUED_BUFFERS = 2; // Minimum buffers before starting playback

        /// <summary>
        /// Keeps each submitted array with its pinned handle until XAudio2 has finished reading it.
        /// The handle is freed in CleanupProcessedBuffers or Stop.
        /// </summary>
        private class AudioBufferData
        {
            public AudioBuffer? Buffer { get; set; }
            public byte[]? Data { get; set; }
            public GCHandle Handle { get; set; }
        }

        /// <summary>
        /// Initializes the audio playback engine
        /// </summary>
        public bool Initialize(int sampleRate, int channels)
        {
            // Any failure returns false. Objects created before the failing step stay assigned.
            try
            {
                // Create XAudio2 instance (use default processor)
                _xAudio2 = new XAudio2();

                // Create mastering voice (stereo, 44.1 kHz)
                _masteringVoice = new MasteringVoice(_xAudio2, 2, 44100);

                // Create wave format for audio data
                _waveFormat = new WaveFormat(sampleRate, 16, channels);

                // Create source voice (paused initially)
                _sourceVoice = new SourceVoice(_xAudio2, _waveFormat, true);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Submits audio data to the queue for playback
        /// XAudio2 uses a queue-based approach where buffers are submitted and played in order
        /// </summary>
        public void SubmitAudioData(byte[] audioData)
        {
            // Null arrays, empty arrays and calls made before Initialize are ignored.
            if (_sourceVoice == null || audioData == null || audioData.Length == 0)
                return;

            try
            {
                // Cleanup processed buffers to free memory
                CleanupProcessedBuffers();

                // Check if we're not queuing too many buffers (to prevent memory issues)
                if (_sourceVoice.State.BuffersQueued >= MAX_QUEUED_BUFFERS)
                {
                    // Wait a bit for buffers to be processed
                    Thread.Sleep(10);
                    // The caller waits at most once, for 10 ms. If the voice still holds
                    // MAX_QUEUED_BUFFERS after that, the chunk is dropped, so audio can skip
                    // rather than block.
                    CleanupProcessedBuffers();
                    // If still too many, skip this chunk
                    if (_sourceVoice.State.BuffersQueued >= MAX_QUEUED_BUFFERS)
                    {
                        return; // Skip this chunk
                    }
                }

                // Pin the audio data to ensure it stays in memory during playback
                GCHandle dataHandle = GCHandle.Alloc(audioData, GCHandleType.Pinned);
                // XAudio2 reads from a raw native address. The pin stops the GC from moving the
                // array while the voice reads it.
                var audioBuffer = new AudioBuffer
                {
                    AudioBytes = audioData.Length,
                    Flags = BufferFlags.None,
                    AudioDataPointer = dataHandle.AddrOfPinnedObject()
                };

                // Submit buffer to source voice
                _sourceVoice.SubmitSourceBuffer(audioBuffer, null);

                // Track buffer for cleanup
                _audioQueue.Enqueue(new AudioBufferData
                {
                    Buffer = audioBuffer,
                    Data = audioData,
                    Handle = dataHandle
                });

                // Start playback when we have enough buffers queued, unless paused by Pause
                if (!_isPlaying && !_isPaused && _sourceVoice.State.BuffersQueued >= MIN_QUEUED_BUFFERS)
                {
                    // Playback starts only once MIN_QUEUED_BUFFERS are queued, e.g. with 2 it
                    // waits for the second chunk. A Pause blocks this until Play is called.
                    _sourceVoice.Start();
                    _isPlaying = true;
                }
            }
            catch (Exception)
            {
                // Silently catch exceptions to prevent spam
            }
        }

        /// <summary>
        /// Removes processed buffers from the queue to free memory
        /// </summary>
        private void CleanupProcessedBuffers()
        {
            if (_sourceVoice == null)
                return;

            try
            {
                // XAudio2 plays buffers in submission order, so the oldest tracked entries are the
                // finished ones. For example, 5 tracked and 3 still queued frees the first 2.
                int buffersQueued = _sourceVoice.State.BuffersQueued;
                // Buffers that are no longer queued can be cleaned up
                // We keep only the buffers that are still queued
                int buffersToRemove = _audioQueue.Count - buffersQueued;
                if (buffersToRemove > 0)
                {
                    for (int i = 0; i < buffersToRemove; i++)
                    {
                        if (_audioQueue.TryDequeue(out var bufferData))
                        {
                            // Free the pinned memory
                            if (bufferData.Handle.IsAllocated)
                            {
                                bufferData.Handle.Free();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore cleanup errors
            }
        }

        /// <summary>
        /// Gets the number of queued buffers (for monitoring)
        /// </summary>
        public int GetQueuedBuffersCount()
        {
            // This reports the voice's own count, not _audioQueue, which may still hold finished
            // entries until the next cleanup.
            return _sourceVoice?.State.BuffersQueued ?? 0;
        }

        /// <summary>
        /// Starts audio playback
        /// </summary>
        public void Play()
        {
            // Clearing the flag first lets SubmitAudioData start playback on its own again later.
            _isPaused = false;
            if (_sourceVoice != null && !_isPlaying)
            {
                _sourceVoice.Start();
                _isPlaying = true;
            }
        }

        /// <summary>
        /// Pauses audio playback
        /// </summary>
        public void Pause()
        {
            // Held until Play: submitted chunks do not start playback again.
            _isPaused = true;
            if (_sourceVoice != null && _isPlaying)
            {
                // Stop without a flush keeps the queued buffers, so Play resumes where playback
                // left off.
                _sourceVoice.Stop();
                _isPlaying = false;
            }
        }

        /// <summary>
        /// Stops audio playback and clears the queue
        /// </summary>
        public void Stop()
        {
            // Unlike Pause, this discards queued buffers and frees every pin. _isPaused is left as
            // it was, so an earlier Pause still blocks auto-start.
            if (_sourceVoice != null)
            {
                _sourceVoice.Stop();
                _sourceVoice.FlushSourceBuffers();
                _isPlaying = false;

                // Clear queue and release memory
                while (_audioQueue.TryDequeue(out var bufferData))
                {
                    if (bufferData.Handle.IsAllocated)
                    {
                        try
                        {
                            bufferData.Handle.Free();
                        }
                        catch (Exception)
                        {
                            // Ignore errors when freeing
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adjusts volume (0.0 to 1.0)
        /// </summary>
        public void SetVolume(float volume)
        {
            if (_sourceVoice != null)
            {
                // Values outside 0 to 1 are clamped, e.g. 1.5 plays at 1.0.
                _sourceVoice.SetVolume(Math.Clamp(volume, 0f, 1f));
            }
        }

        public void Dispose()
        {
            // Repeated calls return at once.
            if (_isDisposed)
                return;

            Stop();

            // Teardown order matters: the source voice is destroyed before the mastering voice it
            // feeds, and the engine is disposed last.
            if (_sourceVoice != null)
            {
                _sourceVoice.DestroyVoice();
                _sourceVoice.Dispose();
                _sourceVoice = null;
            }

            if (_masteringVoice != null)
            {
                _masteringVoice.DestroyVoice();
                _masteringVoice.Dispose();
                _masteringVoice = null;
            }

            if (_xAudio2 != null)
            {
                _xAudio2.Dispose();
                _xAudio2 = null;
            }

            _isDisposed = true;
        }
    }
}
