using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using FFmpeg.AutoGen;
using Microsoft.UI.Dispatching;

namespace AudioVideoEditor.Services;

/// <summary>
/// Advanced video player using FFmpeg.AutoGen for direct API integration
/// </summary>
public partial class FFmpegVideoPlayer : IDisposable
{
    public event EventHandler<VideoFrameEventArgs>? FrameReady;
    public event EventHandler<TimeSpan>? PositionChanged;
    public event EventHandler? PlaybackEnded;
    public event EventHandler<string>? ErrorOccurred;

    public bool IsPlaying => _isPlaying && !_isPaused;
    public bool IsPaused => _isPaused;
    public TimeSpan Duration => _duration;
    public TimeSpan Position => _currentPosition;
    public double FrameRate => _frameRate;
    public int Width => _outputWidth;
    public int Height => _outputHeight;
    public bool HasAudio => _audioStreamIndex >= 0;

    // FFmpeg context pointers
    private unsafe AVFormatContext* _formatContext = null;
    private unsafe AVCodecContext* _videoCodecContext = null;
    private unsafe AVCodecContext* _audioCodecContext = null;
    private unsafe AVFrame* _frame = null;
    private unsafe AVFrame* _frameRGB = null;
    private unsafe AVFrame* _audioFrame = null;
    private unsafe AVPacket* _packet = null;
    private unsafe SwsContext* _swsContext = null;
    private unsafe SwrContext* _swrContext = null;

    private int _videoStreamIndex = -1;
    private int _audioStreamIndex = -1;
    private double _frameRate = 30.0;
    private TimeSpan _duration = TimeSpan.Zero;
    private TimeSpan _currentPosition = TimeSpan.Zero;
    
    private int _outputWidth = 1920;
    private int _outputHeight = 1080;
    private byte[]? _frameBuffer;
    private byte[]? _audioBuffer;

    private bool _isPlaying =  false;
    private bool _isPaused = false;
    private CancellationTokenSource? _playbackCancellation;
    private Timer? _playbackTimer;
    private Task? _audioDecodingTask;
    private Task? _playbackTask;
    // Both loops read the one demuxer: a packet of the other loop's stream is queued for it, not
    // dropped.
    private readonly ConcurrentQueue<IntPtr> _pendingVideoPackets = new ConcurrentQueue<IntPtr>();
    private readonly ConcurrentQueue<IntPtr> _pendingAudioPackets = new ConcurrentQueue<IntPtr>();
    private readonly object _audioLock = new object();
    private readonly object _seekLock = new object();
    private readonly object _decodeLock = new object();
    private double _audioClock = 0.0;
    private readonly object _audioClockLock = new object();
    private DispatcherQueue? _dispatcherQueue;
    private bool _isDisposed = false;
    private AudioPlayer? _audioPlayer;
    private DateTime _playbackStartTime = DateTime.MinValue;
    private int _audioSampleRate = 48000;
    private int _audioChannels = 2;

    public unsafe FFmpegVideoPlayer(DispatcherQueue dispatcherQueue)
    {
        _dispatcherQueue = dispatcherQueue;
    }

    /// <summary>
    /// Opens a video file for playback
    /// </summary>
    public unsafe bool Open(string filePath, int outputWidth = 1920, int outputHeight = 1080)
    {
        try
        {
            // Close any existing file
            Close();

            _outputWidth = outputWidth;
            _outputHeight = outputHeight;

            // Open input file
            AVFormatContext* formatContext = _formatContext;
            int ret = ffmpeg.avformat_open_input(&formatContext, filePath, null, null);
            if (ret < 0)
            {
                OnError($"Failed to open video file: {GetErrorMessage(ret)}");
                return false;
            }
            _formatContext = formatContext;

            // Retrieve stream information
            ret = ffmpeg.avformat_find_stream_info(_formatContext, null);
            if (ret < 0)
            {
                OnError($"Failed to find stream info: {GetErrorMessage(ret)}");
                return false;
            }

            // Find video and audio streams
            for (int i = 0; i < _formatContext->nb_streams; i++)
            {
                AVStream* stream = _formatContext->streams[i];
                // Only the first stream of each type is used. Later video or audio streams are
                // ignored.
                if (stream->codecpar->codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO && _videoStreamIndex < 0)
                {
                    _videoStreamIndex = i;
                    AVRational frameRate = stream->r_frame_rate;
                    // r_frame_rate is a rational. For example, 30000/1001 gives about 29.97 fps.
                    _frameRate = (double)frameRate.num / frameRate.den;
                    
                    if (_formatContext->duration != ffmpeg.AV_NOPTS_VALUE)
                    {
                        // Container duration is in AV_TIME_BASE (microsecond) units. For example,
                        // 90,000,000 gives 90 s.
                        _duration = TimeSpan.FromSeconds(_formatContext->duration / (double)ffmpeg.AV_TIME_BASE);
                    }
                }
                else if (stream->codecpar->codec_type == AVMediaType.AVMEDIA_TYPE_AUDIO && _audioStreamIndex < 0)
                {
                    _audioStreamIndex = i;
                }
            }

            if (_videoStreamIndex < 0)
            {
                OnError("No video stream found");
                return false;
            }

            var videoStream = _formatContext->streams[_videoStreamIndex];
            var codecParams = videoStream->codecpar;

            // Find decoder for the video stream
            var decoder = ffmpeg.avcodec_find_decoder(codecParams->codec_id);
            
            if (decoder == null)
            {
                OnError("Video codec not found");
                return false;
            }

            // Allocate and initialize codec context
            _videoCodecContext = ffmpeg.avcodec_alloc_context3(decoder);
            ffmpeg.avcodec_parameters_to_context(_videoCodecContext, codecParams);

            // Open codec
            ret = ffmpeg.avcodec_open2(_videoCodecContext, decoder, null);
            if (ret < 0)
            {
                OnError($"Failed to open video codec: {GetErrorMessage(ret)}");
                return false;
            }

            // Allocate frame structures
            _frame = ffmpeg.av_frame_alloc();
            _frameRGB = ffmpeg.av_frame_alloc();
            _audioFrame = ffmpeg.av_frame_alloc();
            _packet = ffmpeg.av_packet_alloc();

            // Setup sws context for pixel format conversion
            _swsContext = ffmpeg.sws_getContext(
                _videoCodecContext->width, _videoCodecContext->height, _videoCodecContext->pix_fmt,
                _outputWidth, _outputHeight, AVPixelFormat.AV_PIX_FMT_BGRA,
                ffmpeg.SWS_BILINEAR, null, null, null);

            if (_swsContext == null)
            {
                OnError("Failed to create color conversion context - unsupported pixel format");
                return false;
            }

            // Allocate output buffer
            int bufferSize = ffmpeg.av_image_get_buffer_size(AVPixelFormat.AV_PIX_FMT_BGRA, _outputWidth, _outputHeight, 1);
            _frameBuffer = new byte[bufferSize];

            // Initialize audio if available
            if (_audioStreamIndex >= 0)
            {
                // When InitializeAudio returns false, the file still opens and plays video only.
                if (!InitializeAudio())
                {
                    // Don't fail completely if audio initialization fails, just continue without audio
                    _audioStreamIndex = -1;
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            OnError($"Exception opening video: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Starts or resumes playback from the current position
    /// </summary>
    public unsafe void Play()
    {
        if (_formatContext == null)
        {
            return;
        }

        // Play on a paused player only resumes, keeping the current tasks and clock.
        if (_isPlaying && _isPaused)
        {
            Resume();
            return;
        }

        if (_isPlaying)
        {
            return;
        }

        _isPlaying = true;
        _isPaused = false;
        _playbackCancellation = new CancellationTokenSource();

        // Initialize audio clock and playback start time
        lock (_audioClockLock)
        {
            // The clock restarts at zero until the first audio frame sets it from its PTS.
            _audioClock = 0.0;
            _playbackStartTime = DateTime.Now;
        }

        // Start video playback loop
        _playbackTask = Task.Run(() => PlaybackLoop(_playbackCancellation.Token));

        // Start audio decoding in parallel if audio stream exists
        if (HasAudio && _audioPlayer != null)
        {
            _audioDecodingTask = Task.Run(() => AudioDecodingLoop(_playbackCancellation.Token));
            _audioPlayer.Play();
        }
    }

    /// <summary>
    /// Pauses playback
    /// </summary>
    public void Pause()
    {
        if (!_isPlaying || _isPaused)
        {
            return;
        }

        // Pausing only sets a flag. The loops poll it every 10 ms and keep their place.
        _isPaused = true;
        _audioPlayer?.Pause();
    }

    /// <summary>
    /// Resumes playback from paused state
    /// </summary>
    public void Resume()
    {
        if (!_isPlaying || !_isPaused)
        {
            return;
        }

        _isPaused = false;
        _audioPlayer?.Play();
    }

    /// <summary>
    /// Stops playback
    /// </summary>
    public void Stop()
    {
        if (!_isPlaying && !_isPaused)
        {
            return;
        }

        try
        {
            // Flags are cleared before cancelling so both loops fail their while-condition even
            // before they see the token.
            _isPlaying = false;
            _isPaused = false;

            try
            {
                _playbackCancellation?.Cancel();
            }
            catch (Exception)
            {
                // Ignore cancellation errors
            }

            // Stop audio first with safety checks
            try
            {
                _audioPlayer?.Stop();
            }
            catch (Exception)
            {
                // Ignore audio stop errors
            }

            // The video loop is waited for the same way, so nothing it decodes with is freed
            // under it.
            try
            {
                _playbackTask?.Wait(1000);
            }
            catch (Exception)
            {
                // Ignore cancellation and loop exceptions
            }
            _playbackTask = null;

            // Wait for audio decoding task with timeout
            if (_audioDecodingTask != null)
            {
                try
                {
                    // Waits at most one second for the audio loop, then gives up and drops the
                    // reference.
                    _audioDecodingTask.Wait(1000);
                }
                catch (AggregateException)
                {
                    // Ignore cancellation exceptions
                }
                catch (Exception)
                {
                    // Ignore other exceptions
                }
                _audioDecodingTask = null;
            }
        }
        catch (Exception)
        {
            // Ignore all exceptions during stop
        }
    }

    /// <summary>
    /// Sets the audio volume (0.0 to 1.0)
    /// </summary>
    public void SetVolume(float volume)
    {
        _audioPlayer?.SetVolume(volume);
    }

    /// <summary>
    /// Seeks to a specific time position in milliseconds
    /// </summary>
    public unsafe bool SeekToTimeMs(long milliseconds)
    {
        if (_formatContext == null || _videoStreamIndex < 0)
        {
            return false;
        }

        lock (_seekLock)
        {
            try
            {
                // Convert milliseconds to TimeSpan
                var position = TimeSpan.FromMilliseconds(milliseconds);
                // The request is clamped to [0, Duration]. If the duration was never set from the
                // container it stays zero, and every seek then goes to 0.
                if (position < TimeSpan.Zero)
                    position = TimeSpan.Zero;
                if (position > _duration)
                    position = _duration;

                // AV_TIME_BASE is microseconds. For example, 2.5 s becomes 2,500,000.
                long timestamp = (long)(position.TotalSeconds * ffmpeg.AV_TIME_BASE);
                
                // Stream index -1 means the timestamp is in AV_TIME_BASE units. BACKWARD lands on
                // a keyframe at or before the target, so the first decoded frame may come before
                // the request.
                int ret = ffmpeg.av_seek_frame(_formatContext, -1, timestamp, ffmpeg.AVSEEK_FLAG_BACKWARD);
                if (ret < 0)
                {
                    return false;
                }

                // _decodeLock is taken inside _seekLock, and DecodeNextFrame takes _audioLock
                // inside _decodeLock. Keeping this nesting order the same everywhere avoids
                // lock-order deadlocks.
                lock (_decodeLock)
                {
                    ClearPendingPackets();
                    // Flush codec buffers without locking _audioLock to avoid deadlock
                    // Wrap in try-catch as flush can fail if native buffers are in use
                    if (_videoCodecContext != null)
                    {
                        try
                        {
                            ffmpeg.avcodec_flush_buffers(_videoCodecContext);
                        }
                        catch (Exception)
                        {
                            // Ignore flush errors - can happen during seek
                        }
                    }

                    if (_audioCodecContext != null)
                    {
                        try
                        {
                            ffmpeg.avcodec_flush_buffers(_audioCodecContext);
                        }
                        catch (Exception)
                        {
                            // Ignore flush errors - can happen during seek
                        }
                    }
                }

                // Queued audio from before the seek is dropped so old sound does not play against
                // the new picture.
                _audioPlayer?.Stop();

                // Update current position
                _currentPosition = position;
                OnPositionChanged(_currentPosition);

                // Decode first frame to update video
                try
                {
                    // DecodeNextFrame takes _decodeLock again. The re-entry is allowed because C#
                    // monitors are reentrant, and _decodeLock is already released here anyway.
                    if (DecodeNextFrame())
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    // Ignore decode errors during seek
                }

                return false;
            }
            catch (Exception)
            {
                // Ignore all seek errors
                return false;
            }
        }
    }

    public unsafe bool Seek(TimeSpan position)
    {
        if (_formatContext == null || _videoStreamIndex < 0)
        {
            return false;
        }

        lock (_seekLock)
        {
            try
            {
                // Unlike SeekToTimeMs, only negative values are clamped here, and the upper bound
                // is left to av_seek_frame.
                long timestamp = (long)(position.TotalSeconds * ffmpeg.AV_TIME_BASE);
                if (timestamp < 0)
                    timestamp = 0;

                int ret = ffmpeg.av_seek_frame(_formatContext, -1, timestamp, ffmpeg.AVSEEK_FLAG_BACKWARD);
                if (ret >= 0)
                {
                    lock (_decodeLock)
                    {
                        ClearPendingPackets();
                        if (_videoCodecContext != null)
                        {
                            try
                            {
                                ffmpeg.avcodec_flush_buffers(_videoCodecContext);
                            }
                            catch (Exception)
                            {
                                // Ignore flush errors
                            }
                        }

                        if (_audioCodecContext != null)
                        {
                            try
                            {
                                ffmpeg.avcodec_flush_buffers(_audioCodecContext);
                            }
                            catch (Exception)
                            {
                                // Ignore flush errors
                            }
                        }
                    }

                    try
                    {
                        _audioPlayer?.Stop();
                    }
                    catch (Exception)
                    {
                        // Ignore audio stop errors
                    }

                    // Update current position
                    _currentPosition = position;
                    OnPositionChanged(_currentPosition);

                    // Decode first frame to update video
                    if (DecodeNextFrame())
                    {
                        return true;
                    }
                }
                // The seek itself succeeded, so true is returned even when no frame could be
                // decoded afterwards.
                return ret >= 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Steps forward one frame
    /// </summary>
    public unsafe bool StepForward()
    {
        if (_formatContext == null)
        {
            return false;
        }

        return DecodeNextFrame();
    }

    /// <summary>
    /// Steps backward one frame (requires seeking)
    /// </summary>
    public bool StepBackward()
    {
        // Seek back by a small amount and decode forward
        var frameTime = TimeSpan.FromSeconds(1.0 / _frameRate);
        var target = _currentPosition - frameTime;
        var newPosition = _currentPosition - frameTime * 2; // Go back a bit more to be safe
        if (newPosition < TimeSpan.Zero)
            newPosition = TimeSpan.Zero;

        // Seek lands on a keyframe at or before newPosition, which can be far back, and decodes
        // it; decoding goes on until the frame before the one shown.
        if (!Seek(newPosition))
            return false;
        while (_currentPosition < target - frameTime / 2)
        {
            if (!DecodeNextFrame())
                return false;
        }
        return true;
    }

    /// <summary>
    /// Saves the current frame as a JPEG file
    /// </summary>
    public Task<bool> SaveCurrentFrameAsJpegAsync(string outputPath, int quality = 90)
    {
        if (_frameBuffer == null)
            return Task.FromResult(false);

        if (_frameBuffer.Length == 0)
            return Task.FromResult(false);

        // The copy is taken now, so later decoding cannot change the saved image while it is being
        // encoded.
        var frameCopy = new byte[_frameBuffer.Length];
        Array.Copy(_frameBuffer, frameCopy, _frameBuffer.Length);
        return JpegHelper.SaveFrameAsJpegAsync(frameCopy, _outputWidth, _outputHeight, outputPath, quality, _currentPosition);
    }

    private Task PlaybackLoop(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            var frameTime = TimeSpan.FromSeconds(1.0 / _frameRate);
            var nextFrameTime = DateTime.Now;
            int frameCount = 0;

            while (_isPlaying && !cancellationToken.IsCancellationRequested)
            {
                if (_isPaused)
                {
                    Thread.Sleep(10);
                    // While paused, the reference time is reset so resuming does not try to catch
                    // up on the paused interval.
                    nextFrameTime = DateTime.Now;
                    continue;
                }

                // Decode video frame
                if (!DecodeNextFrame())
                {
                    // Any decode failure, including a read error that is not end of file, ends
                    // playback and raises PlaybackEnded.
                    _isPlaying = false;
                    OnPlaybackEnded();
                    break;
                }

                frameCount++;

                // Sync video frame to audio clock if audio is available
                if (HasAudio)
                {
                    double videoTime = _currentPosition.TotalSeconds;
                    
                    // Get audio clock safely
                    double audioTime;
                    lock (_audioClockLock)
                    {
                        audioTime = _audioClock;
                    }
                    
                    // A positive diff means the video frame is ahead of the audio clock. For
                    // example, video at 5.050 s against audio at 5.000 s sleeps 50 ms.
                    double diff = videoTime - audioTime;
                    
                    // If video is ahead, wait more
                    if (diff > 0)
                    {
                        var waitTime = TimeSpan.FromSeconds(diff);
                        // Waits are capped at 100 ms so a large gap, such as just after a seek,
                        // cannot stall the loop for long.
                        if (waitTime > TimeSpan.FromMilliseconds(100))
                        {
                            waitTime = TimeSpan.FromMilliseconds(100); // Cap wait time
                        }
                        Thread.Sleep(waitTime);
                    }
                    else if (diff >= -0.1)
                    {
                        // Video is slightly behind - yield briefly
                        Thread.Sleep(1);
                    }
                    // If video is far behind, continue immediately without waiting
                }
                else
                {
                    // No audio, sync to frame rate
                    var elapsed = DateTime.Now - nextFrameTime;
                    var sleepTime = frameTime - elapsed;
                    if (sleepTime > TimeSpan.Zero)
                    {
                        Thread.Sleep(sleepTime);
                    }
                    nextFrameTime = DateTime.Now;
                }
            }
        }, cancellationToken);
    }

    private unsafe bool DecodeNextFrame()
    {
        // Lock decode operations to prevent concurrent access while seeking
        lock (_decodeLock)
        {
            if (_formatContext == null || _videoCodecContext == null)
            {
                OnError("Decoder not initialized");
                return false;
            }

            if (_packet == null)
            {
                return false;
            }

            if (_frame == null)
            {
                return false;
            }

            try
            {
                // Read frames until we get a video frame
                int maxAttempts = 100;
                int attempts = 0;
                
                while (attempts < maxAttempts)
                {
                    attempts++;

                    // Lock audio lock when reading frames to prevent conflicts with audio decoder
                    int ret;
                    // av_read_frame is called on the shared format context from both the video
                    // path and the audio loop, so every read on either side takes _audioLock. Only
                    // the read itself is locked, not the decode that follows. A video packet the
                    // audio loop has read comes first.
                    lock (_audioLock)
                    {
                        if (_formatContext == null)
                        {
                            return false;
                        }
                        // Read packet
                        ret = TakePendingPacket(_pendingVideoPackets, _packet) ? 0 : ffmpeg.av_read_frame(_formatContext, _packet);
                    }
                    if (ret < 0)
                    {
                        if (ret == ffmpeg.AVERROR_EOF)
                        {
                            // End of file reached: the blank packet goes to the decoder as the
                            // flush packet, so the frames it still holds are drained and shown.
                            _packet->stream_index = _videoStreamIndex;
                        }
                        else
                        {
                            // Error reading frame (but not EOF) - just return false
                            return false;
                        }
                    }

                    // Check if this is a video packet
                    if (_packet->stream_index == _videoStreamIndex)
                    {
                        if (_videoCodecContext == null)
                        {
                            ffmpeg.av_packet_unref(_packet);
                            return false;
                        }
                        
                        // Decode video packet with access violation protection
                        try
                        {
                            ret = ffmpeg.avcodec_send_packet(_videoCodecContext, _packet);
                        }
                        catch (AccessViolationException)
                        {
                            // Access violation in native code - unref and return false
                            ffmpeg.av_packet_unref(_packet);
                            return false;
                        }
                        catch (Exception)
                        {
                            // Other exceptions - unref and return false
                            ffmpeg.av_packet_unref(_packet);
                            return false;
                        }
                        
                        // EAGAIN means the decoder is still holding output, and EOF that it is
                        // being drained. Reading that output below is still valid, so only other
                        // errors skip the packet.
                        if (ret < 0 && ret != ffmpeg.AVERROR(ffmpeg.EAGAIN) && ret != ffmpeg.AVERROR_EOF)
                        {
                            ffmpeg.av_packet_unref(_packet);
                            // Continue to next packet instead of failing
                            continue;
                        }

                        // Read available frame
                        ret = ffmpeg.avcodec_receive_frame(_videoCodecContext, _frame);
                        // The packet is released once it has been sent, whatever the receive
                        // result. Only one frame is received per packet here.
                        ffmpeg.av_packet_unref(_packet);
                        
                        if (ret == 0)
                        {
                            // Successfully decoded a frame
                            try
                            {
                                // Update position based on PTS immediately after decoding
                                if (_formatContext != null)
                                {
                                    var stream = _formatContext->streams[_videoStreamIndex];
                                    if (_frame->pts != ffmpeg.AV_NOPTS_VALUE)
                                    {
                                        // Position follows the frame PTS in stream time base
                                        // units. For example, pts 3003 at 1/30000 gives 0.1001 s.
                                        double timestamp = _frame->pts * ffmpeg.av_q2d(stream->time_base);
                                        _currentPosition = TimeSpan.FromSeconds(timestamp);
                                    }
                                    else
                                    {
                                        // No timestamp - estimate based on frame rate
                                        _currentPosition = _currentPosition + TimeSpan.FromSeconds(1.0 / _frameRate);
                                    }
                                }

                                ConvertFrameToBGRA();
                                OnPositionChanged(_currentPosition);
                                return true;
                            }
                            catch (Exception)
                            {
                                // Continue to next packet instead of failing
                                continue;
                            }
                        }
                        else if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                        {
                            // Need more data - continue reading
                            continue;
                        }
                        else if (ret == ffmpeg.AVERROR_EOF)
                        {
                            return false;
                        }
                        else
                        {
                            // Some other error - continue reading
                            continue;
                        }
                    }
                    else
                    {
                        // Not a video packet - audio goes to the dedicated audio decoder while it
                        // runs
                        if (_packet->stream_index == _audioStreamIndex && _audioDecodingTask != null)
                        {
                            _pendingAudioPackets.Enqueue((IntPtr)ffmpeg.av_packet_clone(_packet));
                        }
                        ffmpeg.av_packet_unref(_packet);
                    }
                }

                // Exhausted attempts - return false
                return false;
            }
            catch (Exception ex)
            {
                OnError($"Decode exception: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }
    }


    /// <summary>
    /// Audio decoding loop that reads audio packets and decodes them independently
    /// </summary>
    private unsafe Task AudioDecodingLoop(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            AVPacket* audioPacket = ffmpeg.av_packet_alloc();
            if (audioPacket == null)
                return;

            try
            {
                while (_isPlaying && !cancellationToken.IsCancellationRequested)
                {
                    if (_isPaused)
                    {
                        Thread.Sleep(10);
                        continue;
                    }

                    // Feed more audio data - only wait if we have plenty queued
                    // Check queue size to avoid unnecessary waiting
                    if (_audioPlayer != null)
                    {
                        // Throttles decoding: with six or more buffers already queued, the loop
                        // sleeps 20 ms instead of reading further ahead.
                        int queued = _audioPlayer.GetQueuedBuffersCount();
                        if (queued >= 6)
                        {
                            Thread.Sleep(20);
                            continue;
                        }
                    }

                    // Read packet with proper locking
                    int ret;
                    // This is the same lock the video path takes around its reads. A shared
                    // demuxer must not be read by two threads at once.
                    lock (_audioLock)
                    {
                        if (_formatContext == null)
                            break;
                        
                        // Read packet, an audio packet the video path has read first
                        ret = TakePendingPacket(_pendingAudioPackets, audioPacket) ? 0 : ffmpeg.av_read_frame(_formatContext, audioPacket);
                    }
                    
                    if (ret < 0)
                    {
                        if (ret == ffmpeg.AVERROR_EOF)
                        {
                            // End of file - stop decoding audio
                            break;
                        }
                        else
                        {
                            // Error reading - stop
                            break;
                        }
                    }

                    // Check if this is an audio packet
                    if (audioPacket->stream_index == _audioStreamIndex)
                    {
                        DecodeAudioPacket(audioPacket);
                    }
                    else if (audioPacket->stream_index == _videoStreamIndex)
                    {
                        _pendingVideoPackets.Enqueue((IntPtr)ffmpeg.av_packet_clone(audioPacket));
                    }

                    ffmpeg.av_packet_unref(audioPacket);
                }
            }
            catch (Exception)
            {
                // Ignore audio decoding errors
            }
            finally
            {
                ffmpeg.av_packet_free(&audioPacket);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Opens the decoder of the chosen audio stream and a resampler to the packed 16-bit stereo
    /// that DecodeAudioPacket and AudioPlayer expect. False, with everything freed, on failure.
    /// </summary>
    private unsafe bool InitializeAudio()
    {
        try
        {
            AVStream* stream = _formatContext->streams[_audioStreamIndex];
            AVCodec* decoder = ffmpeg.avcodec_find_decoder(stream->codecpar->codec_id);
            if (decoder == null)
                return FailAudio();

            _audioCodecContext = ffmpeg.avcodec_alloc_context3(decoder);
            if (_audioCodecContext == null
                || ffmpeg.avcodec_parameters_to_context(_audioCodecContext, stream->codecpar) < 0)
                return FailAudio();
            _audioCodecContext->pkt_timebase = stream->time_base;
            if (ffmpeg.avcodec_open2(_audioCodecContext, decoder, null) < 0)
                return FailAudio();

            _audioChannels = 2;
            _audioSampleRate = _audioCodecContext->sample_rate > 0 ? _audioCodecContext->sample_rate : 48000;
            AVChannelLayout stereo;
            ffmpeg.av_channel_layout_default(&stereo, _audioChannels);
            SwrContext* swr = null;
            if (ffmpeg.swr_alloc_set_opts2(&swr, &stereo, AVSampleFormat.AV_SAMPLE_FMT_S16, _audioSampleRate,
                    &_audioCodecContext->ch_layout, _audioCodecContext->sample_fmt, _audioCodecContext->sample_rate, 0, null) < 0)
                return FailAudio();
            _swrContext = swr;
            if (ffmpeg.swr_init(_swrContext) < 0)
                return FailAudio();

            // DecodeAudioPacket converts up to 100 000 samples a frame into this buffer.
            _audioBuffer = new byte[100000 * _audioChannels * 2];

            _audioPlayer = new AudioPlayer();
            if (!_audioPlayer.Initialize(_audioSampleRate, _audioChannels))
                return FailAudio();

            return true;
        }
        catch (Exception)
        {
            return FailAudio();
        }
    }

    private unsafe bool FailAudio()
    {
        _audioPlayer?.Dispose();
        _audioPlayer = null;
        _audioBuffer = null;
        if (_swrContext != null)
        {
            var swr = _swrContext;
            ffmpeg.swr_free(&swr);
            _swrContext = null;
        }
        if (_audioCodecContext != null)
        {
            var ctx = _audioCodecContext;
            ffmpeg.avcodec_free_context(&ctx);
            _audioCodecContext = null;
        }
        return false;
    }

    /// <summary>
    /// Moves the oldest packet of <paramref name="queue"/> into <paramref name="packet"/>; false
    /// when none waits.
    /// </summary>
    private static unsafe bool TakePendingPacket(ConcurrentQueue<IntPtr> queue, AVPacket* packet)
    {
        if (!queue.TryDequeue(out var pending))
            return false;
        var pendingPacket = (AVPacket*)pending;
        ffmpeg.av_packet_move_ref(packet, pendingPacket);
        ffmpeg.av_packet_free(&pendingPacket);
        return true;
    }

    /// <summary>
    /// Frees the packets that wait for either loop, as after a seek they belong to the old place.
    /// </summary>
    private unsafe void ClearPendingPackets()
    {
        foreach (var queue in new[] { _pendingVideoPackets, _pendingAudioPackets })
        {
            while (queue.TryDequeue(out var pending))
            {
                var pendingPacket = (AVPacket*)pending;
                ffmpeg.av_packet_free(&pendingPacket);
            }
        }
    }

    /// <summary>
    /// Decodes a single audio packet and submits audio data to the player
    /// </summary>
    private unsafe void DecodeAudioPacket(AVPacket* packet)
    {
        if (_audioCodecContext == null || _audioPlayer == null || _swrContext == null || _audioFrame == null || _audioBuffer == null)
            return;

        try
        {
            // Send packet to decoder
            int ret = ffmpeg.avcodec_send_packet(_audioCodecContext, packet);
            if (ret < 0 && ret != ffmpeg.AVERROR(ffmpeg.EAGAIN))
            {
                return;
            }

            // Read all available frames
            while (true)
            {
                ret = ffmpeg.avcodec_receive_frame(_audioCodecContext, _audioFrame);
                if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF || ret < 0)
                {
                    break;
                }

                // Update audio clock BEFORE resampling to ensure accurate timing
                if (_audioFrame->pts != ffmpeg.AV_NOPTS_VALUE)
                {
                    var stream = _formatContext->streams[_audioStreamIndex];
                    // PTS is scaled by the stream time base. For example, pts 96000 with a 1/48000
                    // time base gives 2.0 s.
                    double pts = _audioFrame->pts * ffmpeg.av_q2d(stream->time_base);
                    lock (_audioClockLock)
                    {
                        _audioClock = pts;
                    }
                }

                // Resample audio to S16 format
                int outSamples = ffmpeg.swr_get_out_samples(_swrContext, _audioFrame->nb_samples);
                if (outSamples <= 0)
                    continue;

                // Oversized or non-positive estimates skip this frame without converting it, which
                // drops that audio.
                if (outSamples >= 100000) // Sanity check
                    continue;

                fixed (byte* bufferPtr = _audioBuffer)
                {
                    if (bufferPtr == null)
                        break;

                    // Packed S16 output has a single plane, so swr_convert gets a one-entry
                    // pointer array aimed at the pinned _audioBuffer.
                    byte** outputData = stackalloc byte*[1];
                    *outputData = bufferPtr;

                    int samplesConverted = ffmpeg.swr_convert(_swrContext, outputData, outSamples,
                        _audioFrame->extended_data, _audioFrame->nb_samples);
                    if (samplesConverted <= 0)
                        continue;

                    // Output is interleaved S16, so the size is samples × channels × 2. For
                    // example, 1024 samples × 2 channels × 2 gives 4096 bytes.
                    int bytesRead = samplesConverted * _audioChannels * 2; // 2 bytes per sample (S16)
                    
                    // Guards against writing past _audioBuffer when the converted count exceeds
                    // its capacity.
                    if (bytesRead <= 0 || bytesRead > _audioBuffer.Length)
                        continue;

                    // Copy audio data to byte array
                    byte[] audioData = new byte[bytesRead];
                    Marshal.Copy((nint)bufferPtr, audioData, 0, bytesRead);
                    
                    // Submit to audio player
                    _audioPlayer.SubmitAudioData(audioData);

                    // Update audio clock to match actual samples written
                    // This ensures audio clock accurately reflects what's been queued
                    double samplesDuration = (double)samplesConverted / _audioSampleRate;
                    lock (_audioClockLock)
                    {
                        _audioClock += samplesDuration;
                    }
                }
            }
        }
        catch (AccessViolationException)
        {
            // Access violation in audio decoding - disable audio and continue without it
            _audioPlayer?.Dispose();
            _audioPlayer = null;
            _audioStreamIndex = -1; // Disable audio
        }
        catch (Exception)
        {
            // Ignore audio decoding errors
        }
    }

    private unsafe void ConvertFrameToBGRA()
    {
        if (_frameBuffer == null || _swsContext == null || _frame == null || _frameRGB == null || _videoCodecContext == null)
            return;

        try
        {
            // Copy of the converted frame handed to the UI thread
            byte[] frameCopy;
            
            fixed (byte* buffer = _frameBuffer)
            {
                if (buffer == null)
                    return;

                // Setup destination frame with BGRA data using av_image_fill_arrays
                byte_ptrArray4 dstData = new byte_ptrArray4();
                int_array4 dstLinesize = new int_array4();
                
                try
                {
                    // Points the destination planes at the pinned _frameBuffer, so sws_scale
                    // writes straight into the managed array.
                    int fillResult = ffmpeg.av_image_fill_arrays(ref dstData, ref dstLinesize, 
                        buffer, AVPixelFormat.AV_PIX_FMT_BGRA, _outputWidth, _outputHeight, 1);
                    if (fillResult < 0)
                    {
                        // Failed to fill arrays - skip this frame
                        return;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception($"av_image_fill_arrays failed: {ex.Message}", ex);
                }
                
                // Assign the filled arrays to _frameRGB
                try
                {
                    _frameRGB->data.UpdateFrom(dstData);
                    _frameRGB->linesize.UpdateFrom(dstLinesize);
                }
                catch (Exception ex)
                {
                    throw new Exception($"Frame data update failed: {ex.Message}", ex);
                }

                // Convert to BGRA using the decoder's source height
                int codecHeight = _videoCodecContext->height;
                
                try
                {
                    int result = ffmpeg.sws_scale(_swsContext,
                        _frame->data, _frame->linesize, 0, codecHeight,
                        _frameRGB->data, _frameRGB->linesize);

                    if (result < 0)
                    {
                        // Color conversion failed - skip frame
                        return;
                    }
                }
                catch (COMException)
                {
                    // COM error from native call - skip frame
                    return;
                }
                catch (AccessViolationException)
                {
                    // Native library error - skip frame
                    return;
                }
                catch (SEHException)
                {
                    // Structured exception - skip frame
                    return;
                }
                catch (Exception)
                {
                    // Other exceptions - skip frame
                    return;
                }
                
                // Create a complete copy of the frame buffer now
                try
                {
                    // The UI thread gets its own copy because _frameBuffer is overwritten by the
                    // next decoded frame.
                    frameCopy = new byte[_frameBuffer.Length];
                    Buffer.BlockCopy(_frameBuffer, 0, frameCopy, 0, _frameBuffer.Length);
                }
                catch (Exception ex)
                {
                    throw new Exception($"Buffer copy failed: {ex.Message}", ex);
                }
                
                // Now fire event with stable buffer
                try
                {
                    // FrameReady is always raised on the dispatcher thread, after this method has
                    // returned.
                    _dispatcherQueue?.TryEnqueue(() =>
                    {
                        try
                        {
                            OnFrameReady(frameCopy, _outputWidth, _outputHeight);
                        }
                        catch (COMException)
                        {
                            // Dispatcher not available - ignore silently during disposal
                        }
                        catch (Exception)
                        {
                            // Ignore other errors - not critical during disposal
                        }
                    });
                }
                catch (COMException)
                {
                    // Dispatcher not available during disposal - ignore silently
                }
                catch (Exception)
                {
                    // Ignore other dispatch errors during disposal
                }
            }
        }
        catch (COMException)
        {
            // COM exception during conversion - skip frame rather than crash
            return;
        }
        catch (AccessViolationException)
        {
            // Access violation during conversion - skip frame
            return;
        }
        catch (Exception ex)
        {
            OnError($"Exception converting frame: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Releases all resources
    /// </summary>
    public unsafe void Close()
    {
        if (_isDisposed)
            return;

        try
        {
            Stop();
        }
        catch (Exception)
        {
            // Ignore stop errors during close
        }
        ClearPendingPackets();

        // Close audio player first with safety checks
        if (_audioPlayer != null)
        {
            try
            {
                _audioPlayer.Dispose();
                _audioPlayer = null;
            }
            catch (Exception)
            {
                // Ignore dispose errors
            }
        }

        if (_swrContext != null)
        {
            try
            {
                // The free calls null the pointer through a local copy, and the field is cleared
                // afterwards.
                var swrContext = _swrContext;
                ffmpeg.swr_free(&swrContext);
                _swrContext = null;
            }
            catch (Exception)
            {
                // Ignore swr free errors
            }
        }

        if (_audioCodecContext != null)
        {
            try
            {
                var audioCodecContext = _audioCodecContext;
                ffmpeg.avcodec_free_context(&audioCodecContext);
                _audioCodecContext = null;
            }
            catch (Exception)
            {
                // Ignore codec free errors
            }
        }

        if (_audioFrame != null)
        {
            try
            {
                var audioFrame = _audioFrame;
                ffmpeg.av_frame_free(&audioFrame);
                _audioFrame = null;
            }
            catch (Exception)
            {
                // Ignore frame free errors
            }
        }

        if (_packet != null)
        {
            try
            {
                var packet = _packet;
                ffmpeg.av_packet_free(&packet);
                _packet = null;
            }
            catch (Exception)
            {
                // Ignore packet free errors
            }
        }

        if (_frame != null)
        {
            try
            {
                var frame = _frame;
                ffmpeg.av_frame_free(&frame);
                _frame = null;
            }
            catch (Exception)
            {
                // Ignore frame free errors
            }
        }

        if (_frameRGB != null)
        {
            try
            {
                var frameRGB = _frameRGB;
                ffmpeg.av_frame_free(&frameRGB);
                _frameRGB = null;
            }
            catch (Exception)
            {
                // Ignore frame free errors
            }
        }

        if (_swsContext != null)
        {
            try
            {
                ffmpeg.sws_freeContext(_swsContext);
                _swsContext = null;
            }
            catch (Exception)
            {
                // Ignore sws free errors
            }
        }

        if (_videoCodecContext != null)
        {
            try
            {
                var videoCodecContext = _videoCodecContext;
                ffmpeg.avcodec_free_context(&videoCodecContext);
                _videoCodecContext = null;
            }
            catch (Exception)
            {
                // Ignore codec free errors
            }
        }

        if (_formatContext != null)
        {
            try
            {
                var formatContext = _formatContext;
                ffmpeg.avformat_close_input(&formatContext);
                _formatContext = null;
            }
            catch (Exception)
            {
                // Ignore format close errors
            }
        }

        _frameBuffer = null;
        _audioBuffer = null;
        // The next file's streams are looked up afresh.
        _videoStreamIndex = -1;
        _audioStreamIndex = -1;
    }

    private unsafe string GetErrorMessage(int error)
    {
        const int bufferSize = 1024;
        byte* buffer = stackalloc byte[bufferSize];
        ffmpeg.av_strerror(error, buffer, bufferSize);
        // av_strerror writes a null-terminated string into the stack buffer. If that yields null,
        // the numeric code is used instead.
        return Marshal.PtrToStringAnsi((IntPtr)buffer) ?? $"Error code: {error}";
    }

    private void OnFrameReady(byte[] frameData, int width, int height)
    {
        FrameReady?.Invoke(this, new VideoFrameEventArgs(frameData, width, height));
    }

    private void OnPositionChanged(TimeSpan position)
    {
        try
        {
            // All events are posted to the dispatcher queue, so handlers run on the UI thread and
            // never on the decode threads.
            _dispatcherQueue?.TryEnqueue(() =>
            {
                try
                {
                    PositionChanged?.Invoke(this, position);
                }
                catch (Exception)
                {
                    // Event handler exceptions should be caught
                }
            });
        }
        catch (Exception)
        {
            // Exceptions in dispatcher queue should be caught
        }
    }

    private void OnPlaybackEnded()
    {
        try
        {
            _dispatcherQueue?.TryEnqueue(() =>
            {
                try
                {
                    PlaybackEnded?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception)
                {
                    // Event handler exceptions should be caught
                }
            });
        }
        catch (Exception)
        {
            // Exceptions in dispatcher queue should be caught
        }
    }

    private void OnError(string message)
    {
        try
        {
            _dispatcherQueue?.TryEnqueue(() =>
            {
                try
                {
                    ErrorOccurred?.Invoke(this, message);
                }
                catch (Exception)
                {
                    // Event handler exceptions should be caught
                }
            });
        }
        catch (Exception)
        {
            // Exceptions in dispatcher queue should be caught
        }
    }

    public void Dispose()
    {
        if (_isDisposed)
            return;

        try
        {
            Close();
        }
        catch (Exception)
        {
            // Ignore close errors during dispose
        }

        // Set after Close has run (Close returns at once once it is set), so repeated Dispose
        // calls return at once.
        _isDisposed = true;

        try
        {
            _playbackCancellation?.Dispose();
            _playbackCancellation = null;
        }
        catch (Exception)
        {
            // Ignore cancellation dispose errors
        }

        try
        {
            _playbackTimer?.Dispose();
            _playbackTimer = null;
        }
        catch (Exception)
        {
            // Ignore timer dispose errors
        }
    }
}
