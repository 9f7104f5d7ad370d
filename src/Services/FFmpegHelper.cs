/*
 * Sets up the native FFmpeg libraries once per process and reads basic facts about a media file
 * through them. Initialize checks that the folder holds DLLs, points FFmpeg.AutoGen at it, touches
 * each library and then sets the shared flag that IsInitialized and GetVersionInfo read.
 * AnalyzeVideo opens the file, scans its streams into a VideoAnalysisResult and closes the input
 * whether or not it throws. It uses GetRotation for the display angle and GetErrorMessage to turn
 * negative FFmpeg return codes into text.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using AudioVideoEditor.Models;
using SharpDX.XAudio2;
using SharpDX.Multimedia;

namespace AudioVideoEditor.Services
{
    /// <summary>
    /// Helper class for FFmpeg initialization
    /// </summary>
    public class FFmpegHelper
    {
        /// <summary>
        /// Set only after every step of Initialize has passed; a throw leaves it false, so a later
        /// call tries again.
        /// </summary>
        private static bool _isInitialized = false;

        /// <summary>
        /// Initializes FFmpeg libraries
        /// </summary>
        /// <param name="ffmpegPath">Path to FFmpeg directory containing DLL files</param>
        public static void Initialize(string ffmpegPath)
        {
            // Later calls return at once, even with a different path, so the first successful path
            // stays in use.
            if (_isInitialized)
                return;

            // Verify path exists
            if (!Directory.Exists(ffmpegPath))
            {
                throw new DirectoryNotFoundException($"FFmpeg directory not found: {ffmpegPath}");
            }

            // Verify DLL files are present
            var files = Directory.GetFiles(ffmpegPath, "*.dll");
            // Only the presence of some .dll is checked, not which libraries they are.
            if (files.Length == 0)
            {
                throw new FileNotFoundException($"No FFmpeg DLL files found in: {ffmpegPath}");
            }

            // Set FFmpeg root path
            ffmpeg.RootPath = ffmpegPath;

            // Initialize FFmpeg
            ffmpeg.avformat_network_init();

            // Touch each library so it gets loaded; failures are ignored
            try
            {
                // A missing or broken library is not reported here; it only surfaces when a later
                // call into it fails.
                _ = ffmpeg.avcodec_version();
                _ = ffmpeg.avformat_version();
                _ = ffmpeg.avutil_version();
                _ = ffmpeg.swscale_version();
                _ = ffmpeg.swresample_version();
            }
            catch (Exception)
            {
            }

            _isInitialized = true;
        }

        /// <summary>
        /// Reads the size, length, frame rate, codecs and rotation of a media file. Throws when the
        /// file cannot be opened or read.
        /// </summary>
        public static unsafe VideoAnalysisResult AnalyzeVideo(string filePath)
        {
            AVFormatContext* formatContext = null;
            // avformat_open_input frees the context itself on failure, so this check sits outside
            // the try and nothing needs closing.
            int ret = ffmpeg.avformat_open_input(&formatContext, filePath, null, null);
            if (ret < 0)
                throw new InvalidOperationException($"Cannot open {filePath}: {GetErrorMessage(ret)}");

            try
            {
                ret = ffmpeg.avformat_find_stream_info(formatContext, null);
                if (ret < 0)
                    throw new InvalidOperationException($"Cannot read stream info: {GetErrorMessage(ret)}");

                var result = new VideoAnalysisResult();
                // duration is in AV_TIME_BASE units (microseconds), so 90,000,000 gives 90 s; an
                // unknown or non-positive duration leaves Duration at its default.
                if (formatContext->duration != ffmpeg.AV_NOPTS_VALUE && formatContext->duration > 0)
                    result.Duration = TimeSpan.FromSeconds(formatContext->duration / (double)ffmpeg.AV_TIME_BASE);

                AVStream* video = null;
                for (int i = 0; i < formatContext->nb_streams; i++)
                {
                    AVStream* stream = formatContext->streams[i];
                    var type = stream->codecpar->codec_type;
                    // The first video stream that is not an attached picture (cover art) is used;
                    // only the first audio stream's codec is recorded.
                    if (type == AVMediaType.AVMEDIA_TYPE_VIDEO && video == null
                        && (stream->disposition & ffmpeg.AV_DISPOSITION_ATTACHED_PIC) == 0)
                    {
                        video = stream;
                    }
                    else if (type == AVMediaType.AVMEDIA_TYPE_AUDIO && !result.HasAudio)
                    {
                        result.HasAudio = true;
                        result.AudioCodec = ffmpeg.avcodec_get_name(stream->codecpar->codec_id);
                    }
                }

                if (video != null)
                {
                    result.Width = video->codecpar->width;
                    result.Height = video->codecpar->height;
                    result.VideoCodec = ffmpeg.avcodec_get_name(video->codecpar->codec_id);

                    AVRational avg = video->avg_frame_rate;
                    AVRational real = video->r_frame_rate;
                    double avgFps = avg.den != 0 ? ffmpeg.av_q2d(avg) : 0;
                    double realFps = real.den != 0 ? ffmpeg.av_q2d(real) : 0;
                    // The average rate is preferred, with r_frame_rate as the fallback; a rational
                    // with a zero denominator counts as 0 so nothing divides by zero.
                    result.FrameRate = avgFps > 0 ? avgFps : realFps;
                    // Marked variable when both rates are known and differ, e.g. an average of
                    // 30000/1001 against a real rate of 30/1.
                    result.IsVariableFrameRate = avgFps > 0 && realFps > 0 && ffmpeg.av_cmp_q(avg, real) != 0;

                    // The container's frame count wins; otherwise it is estimated, e.g. 10 s at
                    // 29.97 fps gives 299.7, rounded to 300.
                    if (video->nb_frames > 0)
                        result.TotalFrames = (int)video->nb_frames;
                    else if (result.FrameRate > 0)
                        result.TotalFrames = (int)Math.Round(result.Duration.TotalSeconds * result.FrameRate);

                    result.Rotation = GetRotation(video);
                }

                return result;
            }
            finally
            {
                // Runs on success and on throw; it frees the context and sets the pointer back to
                // null.
                ffmpeg.avformat_close_input(&formatContext);
            }
        }

        /// <summary>
        /// The clockwise angle, 0, 90, 180 or 270, by which the stream's picture is turned for
        /// display. The display matrix holds the counter-clockwise angle, so its sign is flipped.
        /// </summary>
        internal static unsafe int GetRotation(AVStream* stream)
        {
            AVPacketSideData* sideData = ffmpeg.av_packet_side_data_get(stream->codecpar->coded_side_data,
                stream->codecpar->nb_coded_side_data, AVPacketSideDataType.AV_PKT_DATA_DISPLAYMATRIX);
            // A display matrix is nine 32-bit ints; missing or short side data means no rotation.
            if (sideData == null || sideData->size < 9 * sizeof(int))
                return 0;
            double angle = ffmpeg.av_display_rotation_get(*(int_array9*)sideData->data);
            if (double.IsNaN(angle))
                return 0;
            // Rounds to the nearest quarter turn: a matrix angle of -90 gives 90, and 180 gives
            // -180, which the next line folds to 180.
            int clockwise = (int)Math.Round(-angle / 90.0) * 90;
            // C# % keeps the sign of the dividend, so 360 is added before the second % to bring
            // negatives into 0–359.
            return ((clockwise % 360) + 360) % 360;
        }

        /// <summary>
        /// Converts error code to string
        /// </summary>
        private static unsafe string GetErrorMessage(int error)
        {
            const int bufferSize = 1024;
            byte* errorBuffer = stackalloc byte[bufferSize];
            // Writes a NUL-terminated message into the stack buffer, which is then read back as
            // ANSI text.
            ffmpeg.av_strerror(error, errorBuffer, (ulong)bufferSize);
            return Marshal.PtrToStringAnsi((IntPtr)errorBuffer) ?? $"Error code: {error}";
        }

        /// <summary>
        /// Checks if FFmpeg is initialized
        /// </summary>
        public static bool IsInitialized => _isInitialized;

        /// <summary>
        /// Gets FFmpeg version information
        /// </summary>
        public static string GetVersionInfo()
        {
            if (!_isInitialized)
                return "FFmpeg not initialized";

            try
            {
                uint avcodecVersion = ffmpeg.avcodec_version();
                uint avformatVersion = ffmpeg.avformat_version();
                uint avutilVersion = ffmpeg.avutil_version();

                // Unpacks avcodec's version into major (bits 16 and up), minor (bits 8–15) and
                // micro (low 8 bits).
                return $"FFmpeg {avcodecVersion >> 16}.{((avcodecVersion >> 8) & 0xff)}.{(avcodecVersion & 0xff)} " +
                       $"(avcodec: {avcodecVersion}, avformat: {avformatVersion}, avutil: {avutilVersion})";
            }
            catch
            {
                return "FFmpeg initialized but version info unavailable";
            }
        }
    }
}
