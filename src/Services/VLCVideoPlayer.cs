/*
 * Plays one media file at a time through libVLC and delivers decoded video as BGRA byte arrays
 * instead of drawing to a window. Open first releases any previous instances, then creates a new
 * LibVLC and player. It points libVLC's lock/unlock/display callbacks at a preallocated buffer and
 * reads frame rate and duration from a parse limited to five seconds. libVLC raises its events and
 * callbacks on its own threads, so each one is re-raised on the supplied DispatcherQueue, and
 * exceptions from handlers are swallowed. Seeking a stopped player starts playback, and the
 * Playing handler applies the time and pauses again. Close unhooks events, stops, unpins and
 * disposes media, player and library.
 */
using LibVLCSharp.Shared;
using Microsoft.UI.Dispatching;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace AudioVideoEditor.Services
{
    /// <summary>
    /// Video player using VLC for video decoding and audio playback.
    /// </summary>
    public class VLCVideoPlayer : IDisposable
    {
        /// <summary>
        /// _libVLC, _mediaPlayer and _media are created together in Open and nulled together in
        /// Close; members that touch the player check for null, so calls before Open or after Close
        /// do nothing or return defaults.
        /// </summary>
        private LibVLC? _libVLC;
        private MediaPlayer? _mediaPlayer;
        private Media? _media;
        /// <summary>
        /// Each event is raised through a null-conditional TryEnqueue on this queue, so with a null
        /// queue no event reaches subscribers.
        /// </summary>
        private DispatcherQueue? _dispatcherQueue;
        private bool _isDisposed;
        private double _frameRate;
        /// <summary>
        /// Width and height are the output size requested in Open, not the source's size; libVLC
        /// scales each picture into it.
        /// </summary>
        private int _videoWidth;
        private int _videoHeight;
        /// <summary>
        /// Holds outputWidth * outputHeight * 4 bytes, e.g. 1920 x 1080 gives 8,294,400. libVLC
        /// writes into it between the lock and unlock callbacks; other readers take _frameLock.
        /// </summary>
        private byte[]? _currentFrameBuffer;
        /// <summary>
        /// Pins the buffer while libVLC writes into it; allocated in LockCallback and freed in
        /// UnlockCallback or Close.
        /// </summary>
        private GCHandle _bufferHandle;
        private TimeSpan _duration = TimeSpan.Zero;
        /// <summary>
        /// Guards the buffer and its handle between libVLC's decoding threads and callers on other
        /// threads.
        /// </summary>
        private readonly object _frameLock = new();

        // Events
        public event EventHandler<VideoFrameEventArgs>? FrameReady;
        public event EventHandler<TimeSpan>? PositionChanged;
        public event EventHandler? PlaybackEnded;
        public event EventHandler<string>? ErrorOccurred;
        public event EventHandler? MediaPlaying;
        public event EventHandler? MediaPaused;
        public event EventHandler? MediaStopped;
        /// <summary>
        /// Set by SeekToTimeMs when it has to start a stopped player; MediaPlayer_PlayingForSeek
        /// clears it and pauses.
        /// </summary>
        public bool AutoPlayForSeek;

        // Properties
        public bool IsPlaying => _mediaPlayer?.IsPlaying ?? false;
        /// <summary>
        /// Any state other than Stopped in which the player isn't playing counts as paused, e.g.
        /// while opening or buffering.
        /// </summary>
        public bool IsPaused => _mediaPlayer is not null && !_mediaPlayer.IsPlaying && _mediaPlayer.State != VLCState.Stopped;
        public TimeSpan Duration => _duration;
        public TimeSpan Position => _mediaPlayer is null ? TimeSpan.Zero : TimeSpan.FromMilliseconds(_mediaPlayer.Time);
        public double FrameRate => _frameRate;
        public int Width => _videoWidth;
        public int Height => _videoHeight;
        /// <summary>
        /// Returns true without looking at the file's tracks.
        /// </summary>
        public bool HasAudio => true; // VLC handles audio internally
        public int Rotation { get; private set; }

        public VLCVideoPlayer(DispatcherQueue dispatcherQueue)
        {
            _dispatcherQueue = dispatcherQueue;
            // Loads the libVLC native libraries; this must happen before Open creates a LibVLC
            // instance.
            Core.Initialize();
        }

        /// <summary>
        /// Open a video file
        /// </summary>
        public bool Open(string filePath, int outputWidth = 1920, int outputHeight = 1080, int rotation = 0)
        {
            try
            {
                Rotation = rotation;
                // Releases the previous file's native objects so each Open works on new instances.
                Close();

                // Create LibVLC instance with minimal options
                var options = new[]
                {
                    "--no-osd",
                    "--avcodec-hw=any",
                    "--verbose=0"
                };

                // No on-screen display text, hardware decoding with any available accelerator, and
                // quiet logging.
                _libVLC = new LibVLC(options);
                _mediaPlayer = new MediaPlayer(_libVLC);

                _videoWidth = outputWidth;
                _videoHeight = outputHeight;

                // Pre-allocate frame buffer
                int bufferSize = outputWidth * outputHeight * 4; // BGRA
                _currentFrameBuffer = new byte[bufferSize];

                // Set video format
                _mediaPlayer.SetVideoFormat("BGRA", (uint)outputWidth, (uint)outputHeight, (uint)(outputWidth * 4));
                _mediaPlayer.SetVideoCallbacks(LockCallback, UnlockCallback, DisplayCallback);

                // Subscribe to events
                _mediaPlayer.Playing += MediaPlayer_Playing;
                // Playing has two handlers: one forwards to the queue, the other applies a pending
                // seek directly on libVLC's thread.
                _mediaPlayer.Playing += MediaPlayer_PlayingForSeek;
                _mediaPlayer.Paused += MediaPlayer_Paused;
                _mediaPlayer.Stopped += MediaPlayer_Stopped;
                _mediaPlayer.EndReached += MediaPlayer_EndReached;
                _mediaPlayer.EncounteredError += MediaPlayer_EncounteredError;
                _mediaPlayer.TimeChanged += MediaPlayer_TimeChanged;

                // Create media
                var fileSource = new Uri(filePath);
                _media = new Media(_libVLC, fileSource);
                // Parse returns a task, which Task.Run unwraps, so parseTask completes when
                // parsing does.
                var parseTask = Task.Run(() => _media.Parse(MediaParseOptions.ParseNetwork));

                // Wait for parsing with timeout
                if (parseTask.Wait(5000))
                {
                    var tracks = _media.Tracks;
                    if (tracks is not null && tracks.Length > 0)
                    {
                        foreach (var track in tracks)
                        {
                            if (track.TrackType == TrackType.Video)
                            {
                                if (track.Data.Video.FrameRateNum > 0 && track.Data.Video.FrameRateDen > 0)
                                {
                                    // For example, 30000 / 1001 gives about 29.97 fps.
                                    _frameRate = (double)track.Data.Video.FrameRateNum / track.Data.Video.FrameRateDen;
                                }
                                else
                                {
                                    _frameRate = 30;
                                }
                                // Only the first video track is used.
                                break;
                            }
                        }
                    }
                    _duration = TimeSpan.FromMilliseconds(_media.Duration);
                }
                else
                {
                    _frameRate = 30;
                }

                // Assign media to player
                _mediaPlayer.Media = _media;

                // Returns true even when parsing timed out or found no video track. It returns
                // false only on an exception, which is also reported through ErrorOccurred.
                return true;
            }
            catch (Exception ex)
            {
                OnError($"Failed to open video: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Runs on libVLC's thread. The time is set before the pause so that the frame left on
        /// screen is the one at the target.
        /// </summary>
        private void MediaPlayer_PlayingForSeek(object? sender, EventArgs e)
        {
            // Pause after playback starts when we don't do this, text input won't work!.
            // A time asked for while the player was stopped is set now that it plays.
            if (_pendingSeekMs >= 0 && _mediaPlayer is not null)
            {
                // -1 marks that no seek is pending.
                _mediaPlayer.Time = _pendingSeekMs;
                _pendingSeekMs = -1;
            }
            if (AutoPlayForSeek && _mediaPlayer is not null)
            {
                AutoPlayForSeek = false;
                // libVLC's Pause toggles; here the player is playing, so the call pauses it.
                _mediaPlayer.Pause();
            }
        }

        // VLC Callbacks
        private IntPtr LockCallback(IntPtr opaque, IntPtr planes)
        {
            lock (_frameLock)
            {
                if (_currentFrameBuffer is not null)
                {
                    _bufferHandle = GCHandle.Alloc(_currentFrameBuffer, GCHandleType.Pinned);
                    Marshal.WriteIntPtr(planes, _bufferHandle.AddrOfPinnedObject());
                    return _bufferHandle.AddrOfPinnedObject();
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Unpins once libVLC has finished writing the picture, so the buffer is pinned only while
        /// a picture is being written.
        /// </summary>
        private void UnlockCallback(IntPtr opaque, IntPtr picture, IntPtr planes)
        {
            lock (_frameLock)
            {
                if (_bufferHandle.IsAllocated)
                {
                    _bufferHandle.Free();
                }
            }
        }

        /// <summary>
        /// Copies the buffer under the lock so the next decode can't overwrite bytes the UI is
        /// still reading. This makes one new array per frame, about 8 MB at 1080p.
        /// </summary>
        private void DisplayCallback(IntPtr opaque, IntPtr picture)
        {
            byte[] frameCopy;
            lock (_frameLock)
            {
                if (_currentFrameBuffer is null) return;
                frameCopy = new byte[_currentFrameBuffer.Length];
                Array.Copy(_currentFrameBuffer, frameCopy, _currentFrameBuffer.Length);
            }

            // The result of TryEnqueue is ignored, so a frame the queue refuses is dropped.
            _dispatcherQueue?.TryEnqueue(() =>
            {
                try
                {
                    FrameReady?.Invoke(this, new VideoFrameEventArgs(frameCopy, _videoWidth, _videoHeight));
                }
                catch (Exception)
                {
                    // Ignore UI callback errors
                }
            });
        }

        // VLC Events
        private void MediaPlayer_Playing(object? sender, EventArgs e)
        {
            _dispatcherQueue?.TryEnqueue(() =>
            {
                try
                {
                    MediaPlaying?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception)
                {
                    // Ignore UI callback errors
                }
            });
        }

        private void MediaPlayer_Paused(object? sender, EventArgs e)
        {
            _dispatcherQueue?.TryEnqueue(() =>
            {
                try
                {
                    MediaPaused?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception)
                {
                    // Ignore UI callback errors
                }
            });
        }

        private void MediaPlayer_Stopped(object? sender, EventArgs e)
        {
            _dispatcherQueue?.TryEnqueue(() =>
            {
                try
                {
                    MediaStopped?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception)
                {
                    // Ignore UI callback errors
                }
            });
        }

        private void MediaPlayer_EndReached(object? sender, EventArgs e)
        {
            _dispatcherQueue?.TryEnqueue(() =>
            {
                try
                {
                    // Stopping at the end returns the player to Stopped, so a later seek takes the
                    // play-then-pause path in SeekToTimeMs. Stopped also raises MediaStopped.
                    _mediaPlayer?.Stop();
                    PlaybackEnded?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception)
                {
                    // Ignore UI callback errors
                }
            });
        }

        private void MediaPlayer_EncounteredError(object? sender, EventArgs e)
        {
            // libVLC's error event carries no detail, so the message is generic.
            OnError("VLC playback error");
        }

        private void MediaPlayer_TimeChanged(object? sender, MediaPlayerTimeChangedEventArgs e)
        {
            // Converted before queuing so each queued callback reports its own event's time.
            var position = TimeSpan.FromMilliseconds(e.Time);
            _dispatcherQueue?.TryEnqueue(() =>
            {
                try
                {
                    PositionChanged?.Invoke(this, position);
                }
                catch (Exception)
                {
                    // Ignore UI callback errors
                }
            });
        }



        // Playback control
        public void Play()
        {
            _mediaPlayer?.Play();
        }

        /// <summary>
        /// libVLC's Pause toggles, so calling it on a paused player resumes playback.
        /// </summary>
        public void Pause()
        {
            _mediaPlayer?.Pause();
        }

        public void Resume()
        {
            _mediaPlayer?.Play();
        }

        public void Stop()
        {
            _mediaPlayer?.Stop();
        }

        /// <summary>
        /// -1 means no seek is pending; it is set only when a stopped player is seeked.
        /// </summary>
        private long _pendingSeekMs = -1;

        /// <summary>
        /// True means the request was handed to libVLC, not that the target frame has arrived;
        /// false means no player or an exception.
        /// </summary>
        public bool SeekToTimeMs(long milliseconds)
        {
            if (_mediaPlayer is null) return false;
            try
            {
                // libVLC ignores a time set while nothing plays, so a stopped player is played
                // briefly; the Playing handler sets the time and pauses to show the target frame.
                if (_mediaPlayer.State == VLCState.Stopped)
                {
                    _pendingSeekMs = milliseconds;
                    AutoPlayForSeek = true;
                    _mediaPlayer.Play();
                }
                else
                {
                    // When paused or playing, libVLC takes the time directly.
                    _mediaPlayer.Time = milliseconds;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool Seek(TimeSpan position)
        {
            // The cast drops fractional milliseconds, e.g. 1500.7 ms becomes 1500.
            return SeekToTimeMs((long)position.TotalMilliseconds);
        }

        public void SetVolume(float volume)
        {
            if (_mediaPlayer is not null)
            {
                // Maps a 0-1 fraction to libVLC's percent scale, e.g. 0.5 becomes 50.
                _mediaPlayer.Volume = (int)(volume * 100);
            }
        }

        public float GetVolume()
        {
            if (_mediaPlayer is not null)
            {
                // Inverse of SetVolume: 50 becomes 0.5; 0 when there is no player.
                return _mediaPlayer.Volume / 100f;
            }
            return 0;
        }

        public void SetPlaybackRate(float rate)
        {
            if (_mediaPlayer is not null)
            {
                _mediaPlayer.SetRate(rate);
            }
        }

        /// <summary>
        /// Reports normal speed, 1, when there is no player.
        /// </summary>
        public float GetPlaybackRate()
        {
            return _mediaPlayer?.Rate ?? 1f;
        }

        public bool StepForward()
        {
            // Returns true whether or not there is a player to step.
            _mediaPlayer?.NextFrame();
            return true;
        }

        /// <summary>
        /// libVLC steps only forward, so this seeks one frame duration back. At 25 fps that is 40
        /// ms; from 20 ms the target clamps to zero. It returns false with no player or a zero
        /// frame rate.
        /// </summary>
        public bool StepBackward()
        {
            if (_mediaPlayer is not null && _frameRate > 0)
            {
                var frameDuration = TimeSpan.FromSeconds(1.0 / _frameRate);
                var newPosition = Position - frameDuration;
                if (newPosition < TimeSpan.Zero) newPosition = TimeSpan.Zero;
                return Seek(newPosition);
            }
            return false;
        }

        /// <summary>
        /// Returns false before Open or after Close. Otherwise it copies whatever libVLC last wrote
        /// and passes that with the current Position to JpegHelper.
        /// </summary>
        public Task<bool> SaveCurrentFrameAsJpegAsync(string outputPath, int quality = 90)
        {
            lock (_frameLock)
            {
                if (_currentFrameBuffer is null || _currentFrameBuffer.Length == 0)
                    return Task.FromResult(false);

                var frameCopy = new byte[_currentFrameBuffer.Length];
                Array.Copy(_currentFrameBuffer, frameCopy, _currentFrameBuffer.Length);

                return JpegHelper.SaveFrameAsJpegAsync(frameCopy, _videoWidth, _videoHeight, outputPath, quality, Position);
            }
        }

        public void Close()
        {
            // After Dispose, Close does nothing; Dispose runs Close before it sets the flag.
            if (_isDisposed) return;

            try
            {
                if (_mediaPlayer is not null)
                {
                    // Handlers come off before Stop, so events raised by stopping or by late
                    // callbacks don't reach subscribers.
                    _mediaPlayer.Playing -= MediaPlayer_Playing;
                    _mediaPlayer.Playing -= MediaPlayer_PlayingForSeek;
                    _mediaPlayer.Paused -= MediaPlayer_Paused;
                    _mediaPlayer.Stopped -= MediaPlayer_Stopped;
                    _mediaPlayer.EndReached -= MediaPlayer_EndReached;
                    _mediaPlayer.EncounteredError -= MediaPlayer_EncounteredError;
                    _mediaPlayer.TimeChanged -= MediaPlayer_TimeChanged;
                }

                _mediaPlayer?.Stop();
                System.Threading.Thread.Sleep(50);

                lock (_frameLock)
                {
                    if (_bufferHandle.IsAllocated)
                    {
                        _bufferHandle.Free();
                    }
                }

                // Media and player come from the library, so the library is disposed last.
                _media?.Dispose();
                _media = null;

                _mediaPlayer?.Dispose();
                _mediaPlayer = null;

                _libVLC?.Dispose();
                _libVLC = null;

                // With the buffer null, the lock and display callbacks return early.
                _currentFrameBuffer = null;
            }
            catch (Exception)
            {
                // Ignore disposal errors
            }
        }

        /// <summary>
        /// Errors from Open and from libVLC's thread both go through the queue, so ErrorOccurred
        /// handlers run there like the other events.
        /// </summary>
        private void OnError(string message)
        {
            _dispatcherQueue?.TryEnqueue(() =>
            {
                try
                {
                    ErrorOccurred?.Invoke(this, message);
                }
                catch (Exception)
                {
                    // Ignore UI callback errors
                }
            });
        }

        /// <summary>
        /// Repeated calls do nothing. The class has no finalizer, so native objects are released
        /// only by Dispose or Close.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            Close();
            _isDisposed = true;
        }
    }
}
