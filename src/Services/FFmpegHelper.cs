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
        private static bool _isInitialized = false;

        /// <summary>
        /// Initializes FFmpeg libraries
        /// </summary>
        /// <param name="ffmpegPath">Path to FFmpeg directory containing DLL files</param>
        public static void Initialize(string ffmpegPath)
        {
            if (_isInitialized)
                return;

            try
            {
                // Verify path exists
                if (!Directory.Exists(ffmpegPath))
                {
                    throw new DirectoryNotFoundException($"FFmpeg directory not found: {ffmpegPath}");
                }

                // Verify DLL files are present
                var files = Directory.GetFiles(ffmpegPath, "*.dll");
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
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Converts error code to string
        /// </summary>
        private static unsafe string GetErrorMessage(int error)
        {
            const int bufferSize = 1024;
            byte* errorBuffer = stackalloc byte[bufferSize];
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
