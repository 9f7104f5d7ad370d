/*
 * Builds a normalised amplitude envelope of a media file's audio for drawing: one value from 0 to
 * 1 per pixel of the requested width. The async entry runs the FFmpeg work on the thread pool.
 * Packets are read, decoded and resampled to mono float, and reduced to running block peaks as
 * they arrive. Those peaks are then regrouped into width bins and scaled so that the loudest bin
 * is 1. A failure while opening or setting up returns a flat array of the requested width.
 */
using FFmpeg.AutoGen;
using System;
using System.Threading.Tasks;
using Windows.Storage;
using System.Linq;

namespace AudioVideoEditor.Services
{
    public partial class WaveformGenerator
    {
        /// <summary>
        /// With SAMPLES_PER_PIXEL, each stored peak covers 512 / 44100, about 11.6 ms of audio.
        /// </summary>
        private const int SAMPLE_RATE = 44100;
        private const int SAMPLES_PER_PIXEL = 512;

        public static Task<float[]> GenerateWaveformDataAsync(string videoPath, int width)
        {
            return Task.Run(() => GenerateWaveformData(videoPath, width));
        }

        /// <summary>
        /// Decodes the first audio stream, mixed to mono at SAMPLE_RATE, and keeps one absolute
        /// peak per SAMPLES_PER_PIXEL samples, so long files are never held whole. No audio, or
        /// FFmpeg not initialised, gives a flat waveform.
        /// </summary>
        private static unsafe float[] GenerateWaveformData(string videoPath, int width)
        {
            // Zero or negative width gives an empty array; Math.Max keeps the allocation from
            // throwing.
            if (!FFmpegHelper.IsInitialized || width <= 0)
                return new float[Math.Max(0, width)];

            AVFormatContext* formatContext = null;
            AVCodecContext* codecContext = null;
            SwrContext* swr = null;
            AVFrame* frame = null;
            AVPacket* packet = null;
            // peak and inBlock carry across Convert calls, so one block can span several decoded
            // frames.
            var peaks = new System.Collections.Generic.List<float>();
            float peak = 0;
            int inBlock = 0;
            // Scratch buffer for resampled output, reused for every call and grown when a call
            // needs more room.
            float[] output = new float[4096];

            // For example, 1300 samples with 0 already in the block add two peaks and leave 276
            // counted toward the next.
            void Collect(float* data, int count)
            {
                for (int i = 0; i < count; i++)
                {
                    float v = Math.Abs(data[i]);
                    if (v > peak) peak = v;
                    if (++inBlock == SAMPLES_PER_PIXEL)
                    {
                        peaks.Add(peak);
                        peak = 0;
                        inBlock = 0;
                    }
                }
            }

            void Convert(SwrContext* resampler, byte** input, int inSamples)
            {
                // The output has room for all the resampler can give for this input, so one call
                // takes it; with no input the call drains what the resampler still holds.
                int room = ffmpeg.swr_get_out_samples(resampler, inSamples);
                if (room <= 0)
                    return;
                if (room > output.Length)
                    output = new float[room];
                fixed (float* outPtr = output)
                {
                    // Mono packed float has a single plane, so one pointer describes the whole
                    // output.
                    byte* outPlane = (byte*)outPtr;
                    int converted = ffmpeg.swr_convert(resampler, &outPlane, room, input, inSamples);
                    if (converted > 0)
                        Collect(outPtr, converted);
                }
            }

            try
            {
                if (ffmpeg.avformat_open_input(&formatContext, videoPath, null, null) < 0)
                    return new float[width];
                if (ffmpeg.avformat_find_stream_info(formatContext, null) < 0)
                    return new float[width];

                AVCodec* decoder = null;
                // FFmpeg chooses the best audio stream and returns its decoder.
                int streamIndex = ffmpeg.av_find_best_stream(formatContext, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, &decoder, 0);
                if (streamIndex < 0 || decoder == null)
                    return new float[width];

                codecContext = ffmpeg.avcodec_alloc_context3(decoder);
                if (codecContext == null
                    || ffmpeg.avcodec_parameters_to_context(codecContext, formatContext->streams[streamIndex]->codecpar) < 0
                    || ffmpeg.avcodec_open2(codecContext, decoder, null) < 0)
                    return new float[width];

                AVChannelLayout mono;
                ffmpeg.av_channel_layout_default(&mono, 1);
                // The resampler converts from the decoder's layout, format and rate to one-channel
                // float at SAMPLE_RATE.
                if (ffmpeg.swr_alloc_set_opts2(&swr, &mono, AVSampleFormat.AV_SAMPLE_FMT_FLT, SAMPLE_RATE,
                        &codecContext->ch_layout, codecContext->sample_fmt, codecContext->sample_rate, 0, null) < 0
                    || ffmpeg.swr_init(swr) < 0)
                    return new float[width];

                frame = ffmpeg.av_frame_alloc();
                packet = ffmpeg.av_packet_alloc();

                bool draining = false;
                while (true)
                {
                    if (!draining)
                    {
                        int read = ffmpeg.av_read_frame(formatContext, packet);
                        if (read < 0)
                        {
                            draining = true;
                            // A null packet puts the decoder into flush mode so that it releases
                            // the frames it still holds.
                            ffmpeg.avcodec_send_packet(codecContext, null);
                        }
                        else
                        {
                            // Packets from other streams are skipped; each packet is unreferenced
                            // so the same packet struct can be reused.
                            if (packet->stream_index == streamIndex)
                                ffmpeg.avcodec_send_packet(codecContext, packet);
                            ffmpeg.av_packet_unref(packet);
                        }
                    }

                    int ret;
                    while ((ret = ffmpeg.avcodec_receive_frame(codecContext, frame)) >= 0)
                    {
                        // extended_data also reaches every plane of planar audio.
                        Convert(swr, frame->extended_data, frame->nb_samples);
                        ffmpeg.av_frame_unref(frame);
                    }
                    // After the flush the decoder has handed over every frame it held.
                    if (draining)
                        break;
                }

                // Flushes samples still held inside the resampler into the last blocks.
                Convert(swr, null, 0);
                // A partial final block is kept so the end of the audio isn't lost.
                if (inBlock > 0)
                    peaks.Add(peak);
            }
            finally
            {
                // These frees also run after the early returns above, for whatever was allocated
                // so far.
                if (packet != null) ffmpeg.av_packet_free(&packet);
                if (frame != null) ffmpeg.av_frame_free(&frame);
                if (swr != null) ffmpeg.swr_free(&swr);
                if (codecContext != null) ffmpeg.avcodec_free_context(&codecContext);
                if (formatContext != null) ffmpeg.avformat_close_input(&formatContext);
            }

            return GenerateWaveformFromSamples(peaks.ToArray(), width);
        }

        private static float[] GenerateWaveformFromSamples(float[] samples, int targetWidth)
        {
            if (samples.Length == 0) return new float[targetWidth];

            float[] waveform = new float[targetWidth];
            // Pixel i takes the samples from i / targetWidth to (i + 1) / targetWidth of the
            // whole, so the waveform spans the media; with fewer samples than pixels, a sample
            // covers several pixels.
            for (int i = 0; i < targetWidth; i++)
            {
                // With 1000 peaks and width 300, pixel 1 takes peaks 3 to 5. With 100 peaks and
                // width 300, pixels 0 to 2 all take peak 0.
                int start = (int)((long)i * samples.Length / targetWidth);
                int end = Math.Max(start + 1, (int)((long)(i + 1) * samples.Length / targetWidth));

                float max = 0;
                for (int j = start; j < end; j++)
                {
                    if (samples[j] > max) max = samples[j];
                }
                waveform[i] = max;
            }

            // Normalize
            float maxVal = 0;
            for (int i = 0; i < waveform.Length; i++)
                if (waveform[i] > maxVal) maxVal = waveform[i];

            // Silent audio stays all zero; Math.Min keeps rounding from pushing the loudest bin
            // above 1.
            if (maxVal > 0)
            {
                float scale = 1.0f / maxVal;
                for (int i = 0; i < waveform.Length; i++)
                    waveform[i] = Math.Min(1f, waveform[i] * scale);
            }

            return waveform;
        }
    }
}
