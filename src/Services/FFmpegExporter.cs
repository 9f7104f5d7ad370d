/*
 * Turns timed rules into a gap-free list of export segments, starts exports on a background task,
 * and opens preview sessions on a free local port. ParseSegments clamps, sorts and merges the
 * rules and fills uncovered time with plain Keep segments. The export entry points pre-render each
 * segment's sticker PNG before handing the segments to RunAdvancedExport: first through the
 * sticker's own renderer, then through a GDI+ fallback. The unsafe helpers support that export.
 * They open the audio codecs, drain encoded packets to the muxer, black out video frames, scale
 * and measure audio samples, and build atempo and sticker-overlay chains in an FFmpeg filter
 * graph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Collections.Concurrent;
using AudioVideoEditor.Models;
using FFmpeg.AutoGen;
using System.Drawing;
using Microsoft.UI.Windowing;
using System.Runtime.InteropServices;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace AudioVideoEditor.Services
{
    public partial class FFmpegExporter
    {
        /// <summary>
        /// One contiguous time range of the output and how it is treated. It is a mutable struct,
        /// so callers that change a field of an element held in a list must write the changed copy
        /// back into the list.
        /// </summary>
        public struct ExportSegment
        {
            /// <summary>
            /// Position in the source timeline where the range begins. ParseSegments and
            /// CorrectExportSegments clamp it to zero or later.
            /// </summary>
            public TimeSpan Start;
            /// <summary>
            /// Exclusive-looking end of the range. Segments with End at or before Start are dropped
            /// by both ParseSegments and CorrectExportSegments.
            /// </summary>
            public TimeSpan End;
            public SegmentRedactionMode RedactionMode;
            public SegmentAudioMode AudioMode;
            /// <summary>
            /// Speed factor for the range. ParseSegments turns a rule value of exactly 0.0 into
            /// 1.0, but other values pass through unchanged.
            /// </summary>
            public double PlaybackRate;
            public SegmentExhibitSticker ExhibitSticker;
            /// <summary>
            /// Gain factor where 1.0 means unchanged; VolumeBoostApplied compares against that
            /// neutral value.
            /// </summary>
            public double VolumeBoostPercent;
            public bool PreventClipping;

            // Pre-rendered sticker PNG path
            public string? PreRenderedStickerPath;

            /// <summary>
            /// Both flags use a tolerance of 1e-9 rather than exact equality, so a value such as
            /// 1.0000000001 still counts as not applied.
            /// </summary>
            public bool VolumeBoostApplied => Math.Abs(VolumeBoostPercent - 1.0) > 0.000000001;
            public bool PlaybackRateApplied => Math.Abs(PlaybackRate - 1.0) > 0.000000001;
        }

        /// <summary>
        /// Builds an ordered, non-overlapping list that covers 0 to duration. Rules are clamped and
        /// sorted, and time no rule covers becomes a Keep segment with the whole video's sticker.
        /// Overlaps are resolved by starting each rule at the end of the previous one. Example with
        /// duration 10s, a non-Trim rule at 2–4s and a Trim rule at 3–6s: the output is Keep 0–2,
        /// the rule at 2–4, and Keep 6–10, while 4–6 is left out.
        /// </summary>
        public static List<ExportSegment> ParseSegments(List<ExportSegmentRule> segmentRules, ExportSettings exportSettings, TimeSpan duration)
        {
            var exportSegments = new List<ExportSegment>();

            // With no rules, the whole duration becomes one Keep segment that uses the video-wide
            // sticker and clipping settings.
            if (segmentRules == null || segmentRules.Count == 0)
            {
                exportSegments.Add(new ExportSegment
                {
                    Start = TimeSpan.Zero,
                    End = duration,
                    RedactionMode = SegmentRedactionMode.Keep,
                    AudioMode = SegmentAudioMode.Keep,
                    PlaybackRate = 1.0,
                    ExhibitSticker = new SegmentExhibitSticker(exportSettings.ExhibitStickerSettings),
                    VolumeBoostPercent = 1.0,
                    PreventClipping = exportSettings.PreventClipping
                });
                return exportSegments;
            }

            // Start and End are clamped into 0..duration, and rules left empty after clamping are
            // discarded. OrderBy is stable, so rules with equal starts keep their input order.
            var sortedRules = segmentRules
                .Select(r => new
                {
                    Start = r.Start < TimeSpan.Zero ? TimeSpan.Zero : r.Start,
                    End = r.End > duration ? duration : r.End,
                    RedactionMode = r.RedactionMode,
                    AudioMode = r.AudioMode,
                    PlaybackRate = r.PlaybackRate == 0.0 ? 1.0 : r.PlaybackRate,
                    ExhibitSticker = r.ExhibitSticker,
                    VolumeBoostPercent = r.VolumeBoostPercent,
                    PreventClipping = r.PreventClipping
                })
                .Where(x => x.End > x.Start)
                .OrderBy(x => x.Start)
                .ToList();

            // Marks the end of what has been emitted or trimmed so far. Every later segment starts
            // at or after it, which keeps the output free of overlaps.
            TimeSpan currentPos = TimeSpan.Zero;

            foreach (var segment in sortedRules)
            {
                // Fills the hole before this rule with a neutral Keep segment, so uncovered time
                // is exported unchanged.
                if (segment.Start > currentPos)
                {
                    exportSegments.Add(new ExportSegment
                    {
                        Start = currentPos,
                        End = segment.Start,
                        RedactionMode = SegmentRedactionMode.Keep,
                        AudioMode = SegmentAudioMode.Keep,
                        PlaybackRate = 1.0,
                        ExhibitSticker = new SegmentExhibitSticker(exportSettings.ExhibitStickerSettings),
                        VolumeBoostPercent = 1.0,
                        PreventClipping = exportSettings.PreventClipping
                    });
                }

                // A rule that overlaps earlier output is cut to begin at currentPos. A rule that
                // lies wholly inside earlier output fails the next check and is skipped.
                var segStart = segment.Start < currentPos ? currentPos : segment.Start;
                if (segment.End > segStart)
                {
                    // A Trim adds no segment but still moves the position forward, so the trimmed
                    // time is missing from the output and is not refilled by a gap segment.
                    if (segment.RedactionMode == SegmentRedactionMode.Trim)
                    {
                        currentPos = segment.End;
                    }
                    else
                    {
                        exportSegments.Add(new ExportSegment
                        {
                            Start = segStart,
                            End = segment.End,
                            RedactionMode = segment.RedactionMode,
                            AudioMode = segment.AudioMode,
                            PlaybackRate = segment.PlaybackRate,
                            ExhibitSticker = UsesOwnSticker(segment.ExhibitSticker) ? segment.ExhibitSticker : new SegmentExhibitSticker(exportSettings.ExhibitStickerSettings),
                            VolumeBoostPercent = segment.VolumeBoostPercent,
                            PreventClipping = segment.PreventClipping
                        });
                        currentPos = segment.End;
                    }
                }
            }

            // Covers the tail after the last rule. With no rule reaching the end, the output ends
            // with a Keep segment up to duration.
            if (currentPos < duration)
            {
                exportSegments.Add(new ExportSegment
                {
                    Start = currentPos,
                    End = duration,
                    RedactionMode = SegmentRedactionMode.Keep,
                    AudioMode = SegmentAudioMode.Keep,
                    PlaybackRate = 1.0,
                    ExhibitSticker = new SegmentExhibitSticker(exportSettings.ExhibitStickerSettings),
                    VolumeBoostPercent = 1.0,
                    PreventClipping = exportSettings.PreventClipping
                });
            }

            return exportSegments;
        }

        /// <summary>
        /// As the preview draws it: a segment's own sticker only when it is enabled and has a
        /// style; otherwise the whole video's sticker.
        /// </summary>
        private static bool UsesOwnSticker(SegmentExhibitSticker sticker) => sticker.Enabled && sticker.Style != ExhibitStyle.None;

        /// <summary>
        /// Re-clamps segments that are already built to 0..duration and drops any left empty. It
        /// keeps PreRenderedStickerPath, but it neither re-sorts the segments nor fills gaps.
        /// </summary>
        public static List<ExportSegment> CorrectExportSegments(List<ExportSegment> exportSegments, TimeSpan duration)
        {
            return exportSegments
                .Select(s => new ExportSegment
                {
                    Start = s.Start < TimeSpan.Zero ? TimeSpan.Zero : s.Start,
                    End = s.End > duration ? duration : s.End,
                    RedactionMode = s.RedactionMode,
                    AudioMode = s.AudioMode,
                    PlaybackRate = s.PlaybackRate,
                    ExhibitSticker = s.ExhibitSticker,
                    VolumeBoostPercent = s.VolumeBoostPercent,
                    PreventClipping = s.PreventClipping,
                    PreRenderedStickerPath = s.PreRenderedStickerPath
                })
                .Where(s => s.End > s.Start)
                .ToList();
        }

        /// <summary>
        /// Runs RunAdvancedExport on the thread pool and returns its result. The token goes to the
        /// export routine, not to Task.Run, so the work starts even if cancellation was already
        /// requested.
        /// </summary>
        public static Task<bool> AdvancedExportAsync(
            string inputPath,
            string outputPath,
            TimeSpan? startTime,
            TimeSpan? duration,
            ExportSettings settings,
            List<ExportSegment> exportSegments,
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default
        )
        {
            return Task.Run(() => RunAdvancedExport(
                inputPath, outputPath, startTime, duration,
                settings,
                exportSegments,
                progress,
                cancellationToken));
        }

        // Single segment export
        public static Task<bool> ExportSegmentAsync(
            string inputPath,
            string outputPath,
            TimeSpan? startTime,
            TimeSpan? duration,
            ExportSettings settings,
            ExportSegmentRule segmentRule,
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default
        )
        {
            // Builds the single segment straight from the rule, with no gap filling. Trim becomes
            // Keep, because a trimmed single segment would export nothing.
            var exportSegment = new ExportSegment
            {
                Start = segmentRule.Start,
                End = segmentRule.End,
                RedactionMode = segmentRule.RedactionMode == SegmentRedactionMode.Trim ? SegmentRedactionMode.Keep : segmentRule.RedactionMode,
                AudioMode = segmentRule.AudioMode,
                PlaybackRate = segmentRule.PlaybackRate,
                ExhibitSticker = UsesOwnSticker(segmentRule.ExhibitSticker) ? segmentRule.ExhibitSticker : new SegmentExhibitSticker(settings.ExhibitStickerSettings),
                VolumeBoostPercent = segmentRule.VolumeBoostPercent,
                PreventClipping = segmentRule.PreventClipping
            };

            // Stickers are rendered to a PNG before the export starts. A thrown exception or an
            // empty path from the sticker's own renderer leads to the GDI+ fallback, which can
            // itself return null.
            if (exportSegment.ExhibitSticker.IsAvailable())
            {
                try
                {
                    // The struct is a local variable here, so setting the field directly is
                    // enough; no write-back is needed.
                    exportSegment.PreRenderedStickerPath = exportSegment.ExhibitSticker.CreateTempPathForSticker();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"C# sticker render failed, trying fallback: {ex.Message}");
                }

                if (string.IsNullOrWhiteSpace(exportSegment.PreRenderedStickerPath))
                {
                    exportSegment.PreRenderedStickerPath = CreateStickerPngFallback(exportSegment.ExhibitSticker);
                }
            }

            // A collection expression wraps the one segment in the list that AdvancedExportAsync
            // expects.
            return AdvancedExportAsync(
                inputPath, outputPath, startTime, duration,
                settings,
                [exportSegment],
                progress,
                cancellationToken
            );
        }

        // Full Export
        public static Task<bool> ExportFullVideoAsync(string inputPath, string outputPath, ExportSettings settings, IProgress<double>? progress = null, List<ExportSegmentRule>? segmentRules = null, CancellationToken cancellationToken = default)
        {
            // TimeSpan.MaxValue stands for the duration, so no rule end is clamped. Any leading or
            // trailing Keep segment, or the single segment when there are no rules, therefore ends
            // at TimeSpan.MaxValue rather than at the file's real length.
            var exportSegments = ParseSegments(segmentRules ?? [], settings, TimeSpan.MaxValue);

            // Pre-render ALL sticker PNGs BEFORE FFmpeg starts (sync, no thread issues)
            for (int i = 0; i < exportSegments.Count; i++)
            {
                // seg is a copy of the struct, so each change to it is stored back with
                // exportSegments[i] = seg.
                var seg = exportSegments[i];
                if (seg.ExhibitSticker.IsAvailable())
                {
                    try
                    {
                        seg.PreRenderedStickerPath = seg.ExhibitSticker.CreateTempPathForSticker();
                        exportSegments[i] = seg;
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"C# sticker render failed, trying fallback: {ex.Message}");
                    }

                    // This runs after a thrown exception and also after a renderer that returned
                    // an empty or whitespace path.
                    if (string.IsNullOrWhiteSpace(seg.PreRenderedStickerPath))
                    {
                        seg.PreRenderedStickerPath = CreateStickerPngFallback(seg.ExhibitSticker);
                        exportSegments[i] = seg;
                    }
                }
            }

            return AdvancedExportAsync(
                inputPath, outputPath, null, null,
                settings,
                exportSegments,
                progress,
                cancellationToken
            );
        }

        /// <summary>
        /// Sets up the audio decoder (from source) and encoder (for output) and links them to the output stream.
        /// </summary>
        private static unsafe void SetupAudioCodecs(
            AVFormatContext* inCtx, AVFormatContext* outCtx,
            AVStream* inStream, AVStream* outStream,
            ref AVCodecContext* decCtx, ref AVCodecContext* encCtx,
            ExportFormat format = ExportFormat.MP4_H264)
        {
            // The decoder is chosen from the input stream's codec id, and its context is filled
            // from the stream's codec parameters.
            var decCodec = ffmpeg.avcodec_find_decoder((*(*inStream).codecpar).codec_id);
            if (decCodec == null) throw new Exception("Cannot find audio decoder");

            decCtx = ffmpeg.avcodec_alloc_context3(decCodec);
            ffmpeg.avcodec_parameters_to_context(decCtx, (*inStream).codecpar);
            // Passing the stream time base lets the decoder give frame timestamps in the input
            // stream's units.
            decCtx->pkt_timebase = (*inStream).time_base;
            var ret = ffmpeg.avcodec_open2(decCtx, decCodec, null);
            if (ret < 0) throw new Exception("Cannot open audio decoder: " + ErrStr(ret));

            AVCodec* encCodec = null;
            // Encoder choice by output format: AVI and MP3 use libmp3lame and then the built-in
            // MP3 encoder, the ALAC formats use ALAC, and every other format uses AAC. The ALAC
            // and AAC branches fall back to an encoder for the input's own codec.
            if (format == ExportFormat.AVI || format == ExportFormat.MP3)
            {
                encCodec = ffmpeg.avcodec_find_encoder_by_name("libmp3lame");
                if (encCodec == null) encCodec = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_MP3);
                if (encCodec == null) throw new Exception("Cannot find MP3 audio encoder for AVI/MP3");
            }
            else if (format == ExportFormat.MOV_ALAC || format == ExportFormat.MKV_ALAC || format == ExportFormat.MP4_H264_ALAC)
            {
                encCodec = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_ALAC);
                if (encCodec == null) encCodec = ffmpeg.avcodec_find_encoder((*(*inStream).codecpar).codec_id);
                if (encCodec == null) throw new Exception("Cannot find audio encoder");
            }
            else
            {
                encCodec = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_AAC);
                if (encCodec == null) encCodec = ffmpeg.avcodec_find_encoder((*(*inStream).codecpar).codec_id);
                if (encCodec == null) throw new Exception("Cannot find audio encoder");
            }

            encCtx = ffmpeg.avcodec_alloc_context3(encCodec);
            // Sample rate and channel layout come from the decoder, so the encoder sees audio with
            // the same shape as the decoded frames.
            encCtx->sample_rate = decCtx->sample_rate;
            encCtx->ch_layout = decCtx->ch_layout;
            // A time base of 1/sample_rate makes encoder timestamps count samples. At 48000 Hz, a
            // pts of 48000 is one second.
            encCtx->time_base = new AVRational { num = 1, den = decCtx->sample_rate };
            encCtx->sample_fmt = PickSampleFormat(decCtx->sample_fmt, encCodec);

            // Encoders whose codec id falls in 65536..65568 get no bit rate. Every other encoder
            // copies the input bit rate, or uses 128 kb/s for MPEGTS and 192 kb/s otherwise when
            // the input reports none.
            if (!((int)encCodec->id >= 65536 && (int)encCodec->id <= 65568))
            {
                var inBitrate = (*(*inStream).codecpar).bit_rate;
                if (inBitrate > 0)
                    encCtx->bit_rate = inBitrate;
                else
                    encCtx->bit_rate = format == ExportFormat.MPEGTS ? 128_000 : 192_000;
            }

            // When the container asks for global headers, the encoder is told to produce them
            // instead of repeating them in the stream.
            if (((*(*outCtx).oformat).flags & ffmpeg.AVFMT_GLOBALHEADER) != 0)
                encCtx->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;

            ret = ffmpeg.avcodec_open2(encCtx, encCodec, null);
            if (ret < 0) throw new Exception("Cannot open audio encoder: " + ErrStr(ret));

            // After the encoder opens, its parameters and time base are copied to the output
            // stream. DrainEncoder later rescales packets from the encoder's time base to this
            // one.
            ffmpeg.avcodec_parameters_from_context((*outStream).codecpar, encCtx);
            (*outStream).time_base = (*encCtx).time_base;

        }

        /// <summary>
        /// The preferred sample format when the encoder takes it, else the encoder's first.
        /// </summary>
        private static unsafe AVSampleFormat PickSampleFormat(AVSampleFormat preferred, AVCodec* codec)
        {
            // sample_fmts, when present, is a list ended by AV_SAMPLE_FMT_NONE. A null list means
            // the encoder does not declare its formats, so the preferred format is kept.
            AVSampleFormat* formats = codec->sample_fmts;
            if (formats == null)
                return preferred;
            for (AVSampleFormat* f = formats; *f != AVSampleFormat.AV_SAMPLE_FMT_NONE; f++)
            {
                if (*f == preferred)
                    return preferred;
            }
            // When the preferred format is missing, the encoder's first listed format wins. For
            // example, preferred S16 against a list holding only FLTP gives FLTP. An empty list
            // gives preferred.
            return formats[0] != AVSampleFormat.AV_SAMPLE_FMT_NONE ? formats[0] : preferred;
        }

        /// <summary>
        /// Pulls every packet the encoder has ready until avcodec_receive_packet returns a negative
        /// code, which means more input is needed or the stream has ended. It writes each packet to
        /// the muxer and returns how many were written. Calling it after sending a frame, and again
        /// after the flush, empties the encoder.
        /// </summary>
        private static unsafe long DrainEncoder(AVCodecContext* encCtx, AVPacket* encPkt, AVFormatContext* outCtx, int outIndex, AVStream* outStream)
        {
            long written = 0;
            while (ffmpeg.avcodec_receive_packet(encCtx, encPkt) >= 0)
            {
                // Packets carry encoder-time-base timestamps and no stream index. Both are set
                // here before the interleaving muxer sees them.
                encPkt->stream_index = outIndex;
                ffmpeg.av_packet_rescale_ts(encPkt, encCtx->time_base, (*outStream).time_base);
                ffmpeg.av_interleaved_write_frame(outCtx, encPkt);
                written++;
                ffmpeg.av_packet_unref(encPkt);
            }
            return written;
        }

        /// <summary>
        /// Paints the frame black in place by pixel format. Planar YUV and NV12 get luma 0x10 and
        /// chroma 0x80, which is the usual limited-range black. Any other format has up to four
        /// planes zeroed.
        /// </summary>
        private static unsafe void BlackOutFrame(AVFrame* frame, AVPixelFormat fmt)
        {
            var height = frame->height;
            switch (fmt)
            {
                case AVPixelFormat.AV_PIX_FMT_YUV420P:
                case AVPixelFormat.AV_PIX_FMT_YUVJ420P:
                    // The third argument to FillYuv is the vertical chroma divisor. For a 1080-row
                    // 4:2:0 frame, the U and V planes are filled for 540 rows, while 4:2:2 and
                    // 4:4:4 fill full height.
                    FillYuv(frame, height, 2, 2);
                    break;

                case AVPixelFormat.AV_PIX_FMT_YUV422P:
                case AVPixelFormat.AV_PIX_FMT_YUVJ422P:
                    FillYuv(frame, height, 1, 2);
                    break;

                case AVPixelFormat.AV_PIX_FMT_YUV444P:
                case AVPixelFormat.AV_PIX_FMT_YUVJ444P:
                    FillYuv(frame, height, 1, 1);
                    break;

                case AVPixelFormat.AV_PIX_FMT_NV12:
                    // NV12 has a full-height luma plane and one interleaved UV plane of half
                    // height. Setting every UV byte to 0x80 makes both chroma channels neutral.
                    var luma = new Span<byte>(frame->data[0], frame->linesize[0] * height);
                    luma.Fill(0x10);
                    var chroma = new Span<byte>(frame->data[1], frame->linesize[1] * (height / 2));
                    chroma.Fill(0x80);
                    break;

                default:
                    // The loop stops at the first null plane. Plane 0 is treated as full height
                    // and every later plane as half height. A non-positive byte count, as from a
                    // negative linesize, skips that plane.
                    for (uint p = 0; p < 4; p++)
                    {
                        if (frame->data[p] == null) break;
                        int planeH = p == 0 ? height : height / 2;
                        int byteCount = frame->linesize[p] * planeH;
                        if (byteCount <= 0) continue;
                        var span = new Span<byte>(frame->data[p], byteCount);
                        span.Clear();
                    }
                    break;
            }
        }

        /// <summary>
        /// Byte counts are linesize times rows, so padding at the end of each row is filled as
        /// well. The horizontal subsampling shows only through the chroma linesize.
        /// </summary>
        private static unsafe void FillYuv(AVFrame* frame, int h, int uvHDiv, int uvWDiv)
        {
            var y = new Span<byte>(frame->data[0], frame->linesize[0] * h);
            y.Fill(0x10);
            var u = new Span<byte>(frame->data[1], frame->linesize[1] * (h / uvHDiv));
            u.Fill(0x80);
            var v = new Span<byte>(frame->data[2], frame->linesize[2] * (h / uvHDiv));
            v.Fill(0x80);
        }


        /// <summary>
        /// Multiplies every sample by gain in place. Interleaved formats keep all channels in
        /// data[0] as sampleCount × channels values, while planar formats keep one buffer per
        /// channel in data[ch]. Formats not listed, such as unsigned 8-bit, are left untouched.
        /// Example: gain 2.0 turns an S16 sample of 1000 into 2000.
        /// </summary>
        private static unsafe void ApplyGain(AVFrame* frame, AVSampleFormat format, double gain)
        {
            // Exactly 1.0 is neutral, so the frame is left as it is without touching the samples.
            if (gain == 1.0)
                return;

            var chCount = frame->ch_layout.nb_channels;
            var sampleCount = frame->nb_samples;

            switch (format)
            {
                case AVSampleFormat.AV_SAMPLE_FMT_S16:
                    {
                        var buf = (short*)frame->data[0];
                        for (int n = sampleCount * chCount, i = 0; i < n; i++)
                            buf[i] = (short)(buf[i] * gain);
                        break;
                    }
                case AVSampleFormat.AV_SAMPLE_FMT_S16P:
                    for (int ch = 0; ch < chCount; ch++)
                    {
                        var buf = (short*)frame->data[(uint)ch];
                        for (int j = 0; j < sampleCount; j++)
                            buf[j] = (short)(buf[j] * gain);
                    }
                    break;

                case AVSampleFormat.AV_SAMPLE_FMT_S32:
                    {
                        var buf = (int*)frame->data[0];
                        for (int n = sampleCount * chCount, i = 0; i < n; i++)
                            buf[i] = (int)(buf[i] * gain);
                        break;
                    }
                case AVSampleFormat.AV_SAMPLE_FMT_S32P:
                    for (int ch = 0; ch < chCount; ch++)
                    {
                        var buf = (int*)frame->data[(uint)ch];
                        for (int j = 0; j < sampleCount; j++)
                            buf[j] = (int)(buf[j] * gain);
                    }
                    break;

                case AVSampleFormat.AV_SAMPLE_FMT_FLT:
                    {
                        var buf = (float*)frame->data[0];
                        for (int n = sampleCount * chCount, i = 0; i < n; i++)
                            buf[i] = (float)(buf[i] * gain);
                        break;
                    }
                case AVSampleFormat.AV_SAMPLE_FMT_FLTP:
                    for (int ch = 0; ch < chCount; ch++)
                    {
                        var buf = (float*)frame->data[(uint)ch];
                        for (int j = 0; j < sampleCount; j++)
                            buf[j] = (float)(buf[j] * gain);
                    }
                    break;

                case AVSampleFormat.AV_SAMPLE_FMT_DBL:
                    {
                        var buf = (double*)frame->data[0];
                        for (int n = sampleCount * chCount, i = 0; i < n; i++)
                            buf[i] *= gain;
                        break;
                    }
                case AVSampleFormat.AV_SAMPLE_FMT_DBLP:
                    for (int ch = 0; ch < chCount; ch++)
                    {
                        var buf = (double*)frame->data[(uint)ch];
                        for (int j = 0; j < sampleCount; j++)
                            buf[j] *= gain;
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns the largest absolute sample value across all channels, in the format's own
        /// units. That is up to 32768 for S16 and nominally 1.0 for float formats, so a caller has
        /// to compare it against the matching full-scale value. Formats not listed return 0.0.
        /// </summary>
        private static unsafe double GetFramePeakAbsolute(AVFrame* frame, AVSampleFormat format)
        {
            int chCount = frame->ch_layout.nb_channels;
            int sampleCount = frame->nb_samples;
            double peak = 0.0;

            switch (format)
            {
                case AVSampleFormat.AV_SAMPLE_FMT_S16:
                    {
                        var buf = (short*)frame->data[0];
                        for (int n = sampleCount * chCount, i = 0; i < n; i++)
                        {
                            double v = Math.Abs((double)buf[i]);
                            if (v > peak) peak = v;
                        }
                        break;
                    }
                case AVSampleFormat.AV_SAMPLE_FMT_S16P:
                    for (int ch = 0; ch < chCount; ch++)
                    {
                        var buf = (short*)frame->data[(uint)ch];
                        for (int j = 0; j < sampleCount; j++)
                        {
                            double v = Math.Abs((double)buf[j]);
                            if (v > peak) peak = v;
                        }
                    }
                    break;

                case AVSampleFormat.AV_SAMPLE_FMT_S32:
                    {
                        var buf = (int*)frame->data[0];
                        for (int n = sampleCount * chCount, i = 0; i < n; i++)
                        {
                            double v = Math.Abs((double)buf[i]);
                            if (v > peak) peak = v;
                        }
                        break;
                    }
                case AVSampleFormat.AV_SAMPLE_FMT_S32P:
                    for (int ch = 0; ch < chCount; ch++)
                    {
                        var buf = (int*)frame->data[(uint)ch];
                        for (int j = 0; j < sampleCount; j++)
                        {
                            double v = Math.Abs((double)buf[j]);
                            if (v > peak) peak = v;
                        }
                    }
                    break;

                case AVSampleFormat.AV_SAMPLE_FMT_FLT:
                    {
                        var buf = (float*)frame->data[0];
                        for (int n = sampleCount * chCount, i = 0; i < n; i++)
                        {
                            double v = Math.Abs(buf[i]);
                            if (v > peak) peak = v;
                        }
                        break;
                    }
                case AVSampleFormat.AV_SAMPLE_FMT_FLTP:
                    for (int ch = 0; ch < chCount; ch++)
                    {
                        var buf = (float*)frame->data[(uint)ch];
                        for (int j = 0; j < sampleCount; j++)
                        {
                            double v = Math.Abs(buf[j]);
                            if (v > peak) peak = v;
                        }
                    }
                    break;

                case AVSampleFormat.AV_SAMPLE_FMT_DBL:
                    {
                        var buf = (double*)frame->data[0];
                        for (int n = sampleCount * chCount, i = 0; i < n; i++)
                        {
                            double v = Math.Abs(buf[i]);
                            if (v > peak) peak = v;
                        }
                        break;
                    }
                case AVSampleFormat.AV_SAMPLE_FMT_DBLP:
                    for (int ch = 0; ch < chCount; ch++)
                    {
                        var buf = (double*)frame->data[(uint)ch];
                        for (int j = 0; j < sampleCount; j++)
                        {
                            double v = Math.Abs(buf[j]);
                            if (v > peak) peak = v;
                        }
                    }
                    break;
            }

            return peak;
        }

        /// <summary>
        /// Creates a series of atempo filters whose factors multiply to playbackRate, each factor
        /// kept within 0.5..2.0. For example, 5.0 becomes 2.0 × 2.0 × 1.25 and 0.3 becomes 0.5 ×
        /// 0.6. The first and last filters are returned so the caller can connect the chain's input
        /// and output.
        /// </summary>
        private static unsafe void CreateATempoChain(
            AVFilterGraph* graph,
            string name,
            double playbackRate,
            out AVFilterContext* firstAtempo,
            out AVFilterContext* lastAtempo)
        {
            var factors = new System.Collections.Generic.List<double>();
            var remaining = playbackRate;

            while (remaining < 0.5)
            {
                factors.Add(0.5);
                remaining /= 0.5;
            }

            while (remaining > 2.0)
            {
                factors.Add(2.0);
                remaining /= 2.0;
            }

            // The leftover factor always gets its own filter, even when it is exactly 1.0.
            factors.Add(remaining);

            AVFilterContext* first = null;
            AVFilterContext* last = null;
            var ret = 0;

            for (int i = 0; i < factors.Count; i++)
            {
                // Invariant culture keeps a '.' decimal separator, so the filter gets a parseable
                // number under any system locale.
                var args = "tempo=" + factors[i].ToString(System.Globalization.CultureInfo.InvariantCulture);

                var ctx = (AVFilterContext*)null;
                ret = ffmpeg.avfilter_graph_create_filter(
                    &ctx,
                    ffmpeg.avfilter_get_by_name("atempo"),
                    $"{name}_atempo_{i}",
                    args,
                    null,
                    graph);

                if (ret < 0)
                    throw new Exception("Audio atempo creation failed: " + ErrStr(ret));

                if (first == null)
                    first = ctx;

                // Each new filter is linked from the previous one's output pad 0 to its own input
                // pad 0, forming a single chain.
                if (last != null)
                {
                    ret = ffmpeg.avfilter_link(last, 0, ctx, 0);
                    if (ret < 0)
                        throw new Exception("atempo link failed: " + ErrStr(ret));
                }

                last = ctx;
            }

            firstAtempo = first;
            lastAtempo = last;
        }

        /// <summary>
        /// Builds a sticker source chain in the filter graph: movie reading the PNG, then
        /// conversion to RGBA, then an optional transpose for rotation, then a scale to the sticker
        /// size. The chain is linked into input pad 1 of overlayCtx. It returns without doing
        /// anything when the graph, the overlay or the path is missing. Any FFmpeg failure throws.
        /// </summary>
        private static unsafe void CreateMovieOverlaySource(
            AVFilterGraph* graph,
            string? assetPath,
            AVFilterContext* overlayCtx,
            string namePrefix,
            double fps,
            int rotation,
            AudioVideoEditor.Models.ExhibitSticker sticker)
        {
            if (graph == null || overlayCtx == null || string.IsNullOrEmpty(assetPath)) return;

            AVFilterContext* movieCtx = null;
            AVFilterContext* formatCtx = null;

            // The path is wrapped in single quotes inside the filter arguments, so characters such
            // as ':' in it are not taken as option separators.
            string movieArgs = $"filename='{assetPath}':loop=1";
            var ret = ffmpeg.avfilter_graph_create_filter(&movieCtx, ffmpeg.avfilter_get_by_name("movie"), namePrefix + "_movie", movieArgs, null, graph);
            if (ret < 0)
                throw new Exception("Video movie filter creation failed: " + ErrStr(ret));

            // Converting to RGBA keeps the PNG's alpha channel for the overlay.
            ret = ffmpeg.avfilter_graph_create_filter(&formatCtx, ffmpeg.avfilter_get_by_name("format"), namePrefix + "_fmt", "pix_fmts=rgba", null, graph);
            if (ret < 0)
                throw new Exception("Video format filter creation failed: " + ErrStr(ret));

            ret = ffmpeg.avfilter_link(movieCtx, 0, formatCtx, 0);
            if (ret < 0)
                throw new Exception("Video avfilter_link movie->format failed: " + ErrStr(ret));


            var stickerSize = sticker.GetStickerSize();
            var currentFormat = formatCtx;

            // Rotate pre-rendered sticker using FFmpeg transpose filter
            if (rotation != 0)
            {
                // The rotation is normalised into 0..359, so -90 becomes 270. Angles other than
                // 90, 180 and 270 add no transpose.
                int norm = ((rotation % 360) + 360) % 360;
                if (norm == 90)
                {
                    AVFilterContext* transCtx = null;
                    // transpose=1 rotates 90° clockwise, and transpose=2, used for 270, rotates
                    // 90° counter-clockwise.
                    ret = ffmpeg.avfilter_graph_create_filter(&transCtx, ffmpeg.avfilter_get_by_name("transpose"), namePrefix + "_transpose", "1", null, graph);
                    if (ret < 0) throw new Exception("transpose filter creation failed: " + ErrStr(ret));
                    ret = ffmpeg.avfilter_link(formatCtx, 0, transCtx, 0);
                    if (ret < 0) throw new Exception("Video avfilter_link format->transpose failed: " + ErrStr(ret));
                    currentFormat = transCtx;
                }
                else if (norm == 270)
                {
                    AVFilterContext* transCtx = null;
                    ret = ffmpeg.avfilter_graph_create_filter(&transCtx, ffmpeg.avfilter_get_by_name("transpose"), namePrefix + "_transpose", "2", null, graph);
                    if (ret < 0) throw new Exception("transpose filter creation failed: " + ErrStr(ret));
                    ret = ffmpeg.avfilter_link(formatCtx, 0, transCtx, 0);
                    if (ret < 0) throw new Exception("Video avfilter_link format->transpose failed: " + ErrStr(ret));
                    currentFormat = transCtx;
                }
                else if (norm == 180)
                {
                    AVFilterContext* trans1 = null, trans2 = null;
                    // 180° is built from two counter-clockwise quarter turns in sequence.
                    ret = ffmpeg.avfilter_graph_create_filter(&trans1, ffmpeg.avfilter_get_by_name("transpose"), namePrefix + "_transpose1", "2", null, graph);
                    if (ret < 0) throw new Exception("transpose filter creation failed: " + ErrStr(ret));
                    ret = ffmpeg.avfilter_graph_create_filter(&trans2, ffmpeg.avfilter_get_by_name("transpose"), namePrefix + "_transpose2", "2", null, graph);
                    if (ret < 0) throw new Exception("transpose filter creation failed: " + ErrStr(ret));
                    ret = ffmpeg.avfilter_link(formatCtx, 0, trans1, 0);
                    if (ret < 0) throw new Exception("Video avfilter_link format->transpose1 failed: " + ErrStr(ret));
                    ret = ffmpeg.avfilter_link(trans1, 0, trans2, 0);
                    if (ret < 0) throw new Exception("Video avfilter_link transpose1->transpose2 failed: " + ErrStr(ret));
                    currentFormat = trans2;
                }
            }

            AVFilterContext* scaleCtx = null;
            int scaleW = stickerSize.Width;
            int scaleH = stickerSize.Height;
            int normRaw = ((rotation % 360) + 360) % 360;
            // A quarter turn swaps the image's sides, so the scale target is swapped to match. A
            // 200×100 sticker rotated 90° is scaled to 100×200.
            if (normRaw == 90 || normRaw == 270)
            {
                int tmp = scaleW;
                scaleW = scaleH;
                scaleH = tmp;
            }
            var scaleArgs = string.Format(System.Globalization.CultureInfo.InvariantCulture, "w={0}:h={1}", scaleW, scaleH);
            ret = ffmpeg.avfilter_graph_create_filter(&scaleCtx, ffmpeg.avfilter_get_by_name("scale"), namePrefix + "_scale", scaleArgs, null, graph);
            if (ret < 0)
                throw new Exception("scale filter creation failed: " + ErrStr(ret));

            ret = ffmpeg.avfilter_link(currentFormat, 0, scaleCtx, 0);
            if (ret < 0)
                throw new Exception("format/transpose->scale failed: " + ErrStr(ret));

            // Pad 1 is the overlay filter's second input, the one drawn over the main video on pad
            // 0.
            ret = ffmpeg.avfilter_link(scaleCtx, 0, overlayCtx, 1);
            if (ret < 0)
                throw new Exception("Video avfilter_link scale->overlay failed: " + ErrStr(ret));
        }

        /// <summary>
        /// GDI+ fallback renderer. It draws the sticker asset scaled to the sticker size, applies
        /// the opacity, adds the optional text, and saves a PNG to the temp folder under a new GUID
        /// name. It returns null when the sticker is unavailable, the asset is missing, the size is
        /// not positive, or any step throws.
        /// </summary>
        private static string CreateStickerPngFallback(AudioVideoEditor.Models.ExhibitSticker sticker)
        {
            try
            {
                if (sticker == null || !sticker.IsAvailable())
                    return null;

                // The asset name is resolved under the application's base directory, with '/'
                // turned into '\\' for the Windows path.
                var assetPath = sticker.AssetName.Replace('/', '\\');
                var baseDir = AppContext.BaseDirectory;
                var resolvedAssetPath = System.IO.Path.Combine(baseDir, assetPath);
                if (!System.IO.File.Exists(resolvedAssetPath))
                {
                    Debug.WriteLine($"Sticker fallback failed: asset not found: {resolvedAssetPath}");
                    return null;
                }

                var stickerSize = sticker.GetStickerSize();
                if (stickerSize.Width <= 0 || stickerSize.Height <= 0)
                    return null;

                var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"sticker_fb_{Guid.NewGuid():N}.png");

                using var source = new System.Drawing.Bitmap(resolvedAssetPath);
                using var output = new System.Drawing.Bitmap(stickerSize.Width, stickerSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using var g = System.Drawing.Graphics.FromImage(output);

                g.Clear(System.Drawing.Color.Transparent);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                // The sticker's opacity is carried by the PNG, as in the Win2D rendering.
                using var fade = new System.Drawing.Imaging.ImageAttributes();
                // The default ColorMatrix is the identity, so setting only Matrix33 scales alpha
                // by the opacity and leaves the colours unchanged.
                fade.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = (float)sticker.Opacity });
                g.DrawImage(source, new System.Drawing.Rectangle(0, 0, stickerSize.Width, stickerSize.Height), 0, 0, source.Width, source.Height, System.Drawing.GraphicsUnit.Pixel, fade);

                if (!string.IsNullOrWhiteSpace(sticker.Text))
                {
                    // The font size is a percentage of the sticker height, with a minimum of 6. A
                    // 200-pixel-high sticker with TextFontSize 15 gets 30, and without a size set
                    // it gets 10% of the height, which is 20.
                    var fontSize = sticker.TextFontSize > 0
                        ? (float)Math.Max(6.0, stickerSize.Height * (sticker.TextFontSize / 100.0))
                        : Math.Max(6f, stickerSize.Height * 0.1f);

                    using var font = new System.Drawing.Font("Arial", fontSize, System.Drawing.FontStyle.Bold);
                    // The text alpha follows the opacity as well. For example, 0.5 gives
                    // Math.Round(127.5), which is 128.
                    using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb((int)Math.Round(255 * sticker.Opacity), 33, 30, 28));
                    using var format = new System.Drawing.StringFormat
                    {
                        Alignment = System.Drawing.StringAlignment.Center,
                        LineAlignment = System.Drawing.StringAlignment.Center
                    };

                    // The text is centred horizontally and sits with its centre at 72% of the
                    // sticker height, in the lower part of the image.
                    var textX = stickerSize.Width / 2f;
                    var textY = stickerSize.Height * 0.72f;
                    g.DrawString(sticker.Text, font, brush, new System.Drawing.PointF(textX, textY), format);
                }

                output.Save(tempPath, System.Drawing.Imaging.ImageFormat.Png);
                return tempPath;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Sticker fallback render exception: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Turns an FFmpeg error code into its message, using a 1024-byte stack buffer filled by
        /// av_strerror. If no string can be read, the code is formatted as "Error N".
        /// </summary>
        private static unsafe string ErrStr(int error)
        {
            var buf = stackalloc byte[1024];
            ffmpeg.av_strerror(error, buf, 1024);
            return System.Runtime.InteropServices.Marshal.PtrToStringAnsi((IntPtr)buf) ?? $"Error {error}";
        }

        /// <summary>
        /// Squares the input to get a gain factor, and treats zero or negative input as silence.
        /// For example, 1.5 gives 2.25, while 1.0 stays 1.0.
        /// </summary>
        public static double VLCPercentToFFmpegGain(double vlcPercent)
        {
            if (vlcPercent <= 0) return 0.0;
            return vlcPercent * vlcPercent;
        }

        /// <summary>
        /// Serialises preview setup. It is held only while a port is picked and the server task is
        /// started, not for the life of the stream.
        /// </summary>
        private static readonly object _previewLock = new();

        /// <summary>
        /// Picks a free local port, starts RunPreviewStreamingServer on it in a background task,
        /// and returns a PreviewSession that owns the cancellation source and the task. Any failure
        /// during setup is logged and gives null.
        /// </summary>
        public static Task<PreviewSession?> CreateStreamingServerForPreviewer(
            string inputPath,
            TimeSpan? startTime,
            TimeSpan? duration,
            ExportSettings settings,
            List<ExportSegmentRule>? exportSegments
        )
        {
            return Task.Run(() =>
            {
                lock (_previewLock)
                {
                    try
                    {
                        int port;
                        // Binding to port 0 lets the OS assign a free port. The client is disposed
                        // right away, which releases the port for the streaming server to use.
                        using (var listener = new UdpClient(0))
                            port = ((IPEndPoint)listener.Client.LocalEndPoint!).Port;

                        // The session owns this source, and disposing the session cancels the
                        // server task through it.
                        var cts = new CancellationTokenSource();
                        var task = Task.Run(() => RunPreviewStreamingServer(inputPath, startTime, duration, port, cts.Token), cts.Token);
                        return new PreviewSession(port, cts, task);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"CreateStreamingServerForPreviewer failed: {ex.Message}");
                        return null;
                    }
                }
            });
        }

        /// <summary>
        /// Handle for one running preview server. Disposing it stops the server and releases the
        /// cancellation source.
        /// </summary>
        public sealed class PreviewSession : IDisposable
        {
            public int Port { get; }
            private CancellationTokenSource _cts;
            private Task _task;

            internal PreviewSession(int port, CancellationTokenSource cts, Task task)
            {
                Port = port;
                _cts = cts ?? throw new ArgumentNullException(nameof(cts));
                _task = task ?? throw new ArgumentNullException(nameof(task));
            }

            /// <summary>
            /// Cancels the server, waits up to one second for the task to end, and then disposes
            /// the source. Every step swallows its exceptions, so Dispose does not throw and does
            /// not wait beyond that second.
            /// </summary>
            public void Dispose()
            {
                try { if (!_cts.IsCancellationRequested) _cts.Cancel(); } catch { }
                try { _task?.Wait(1000); } catch { }
                try { _cts.Dispose(); } catch { }
            }
        }
    }
}
