using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using AudioVideoEditor.Models;
using FFmpeg.AutoGen;

namespace AudioVideoEditor.Services
{
    /// <summary>
    /// The renderer behind AdvancedExportAsync and the preview stream: decodes the input, applies
    /// each segment's redaction, audio mode, gain, speed and sticker, and encodes H.264 picture
    /// and the format's audio into the chosen container.
    /// </summary>
    public partial class FFmpegExporter
    {
        // Segments are in source time; a segment's End may be TimeSpan.MaxValue when the input
        // reports no duration, so no arithmetic is done on an End until it is clamped.
        private static readonly TimeSpan Unbounded = TimeSpan.FromDays(365);

        /// <summary>
        /// Never throws. True only when the whole output file has been written; progress goes
        /// from 0 to 1.
        /// </summary>
        private static bool RunAdvancedExport(string inputPath, string outputPath, TimeSpan? startTime, TimeSpan? duration,
            ExportSettings settings, List<ExportSegment> exportSegments, IProgress<double>? progress, CancellationToken cancellationToken)
        {
            try
            {
                // A cancelled export returns false, so its partial file is removed below.
                bool ok = Render(inputPath, outputPath, startTime, duration, settings, exportSegments, progress, cancellationToken, false);
                if (!ok)
                {
                    try { if (File.Exists(outputPath)) File.Delete(outputPath); } catch { }
                }
                return ok;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Export failed: {ex.Message}");
                return false;
            }
            finally
            {
                // The sticker PNGs were made for this export only.
                foreach (var segment in exportSegments)
                    segment.ExhibitSticker?.DeleteTempSticker(segment.PreRenderedStickerPath);
            }
        }

        /// <summary>
        /// Streams the range of the input as MPEG-TS over UDP to 127.0.0.1:port, in real time,
        /// until the range ends or the token is cancelled.
        /// </summary>
        private static void RunPreviewStreamingServer(string inputPath, TimeSpan? startTime, TimeSpan? duration, int port, CancellationToken token)
        {
            var start = startTime ?? TimeSpan.Zero;
            var whole = new ExportSegment
            {
                Start = start,
                End = duration.HasValue ? start + duration.Value : TimeSpan.MaxValue,
                RedactionMode = SegmentRedactionMode.Keep,
                AudioMode = SegmentAudioMode.Keep,
                PlaybackRate = 1.0,
                ExhibitSticker = new SegmentExhibitSticker(),
                VolumeBoostPercent = 1.0,
                PreventClipping = true
            };
            try
            {
                Render(inputPath, $"udp://127.0.0.1:{port}?pkt_size=1316", startTime, duration,
                    new ExportSettings { Format = ExportFormat.MPEGTS }, [whole], null, token, true);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Preview stream ended: {ex.Message}");
            }
        }

        private static string ContainerName(ExportFormat format) => format switch
        {
            ExportFormat.MOV or ExportFormat.MOV_ALAC => "mov",
            ExportFormat.MKV or ExportFormat.MKV_ALAC => "matroska",
            ExportFormat.AVI => "avi",
            ExportFormat.MP3 => "mp3",
            ExportFormat.MPEGTS => "mpegts",
            _ => "mp4",
        };

        private static unsafe bool Render(string inputPath, string outputPath, TimeSpan? startTime, TimeSpan? duration,
            ExportSettings settings, List<ExportSegment> exportSegments, IProgress<double>? progress, CancellationToken token, bool realTime)
        {
            AVFormatContext* inCtx = null;
            AVFormatContext* outCtx = null;
            AVCodecContext* vDec = null, vEnc = null, aDec = null, aEnc = null;
            AVFilterGraph* vGraph = null;
            AVFilterGraph* aGraph = null;
            AVFilterContext* vSrc = null, vSink = null, aSrc = null, aSink = null;
            AVAudioFifo* fifo = null;
            AVPacket* pkt = ffmpeg.av_packet_alloc();
            AVPacket* encPkt = ffmpeg.av_packet_alloc();
            AVFrame* frame = ffmpeg.av_frame_alloc();
            AVFrame* filtered = ffmpeg.av_frame_alloc();
            bool headerWritten = false;

            try
            {
                int ret = ffmpeg.avformat_open_input(&inCtx, inputPath, null, null);
                if (ret < 0) throw new Exception("Cannot open input: " + ErrStr(ret));
                ret = ffmpeg.avformat_find_stream_info(inCtx, null);
                if (ret < 0) throw new Exception("Cannot read stream info: " + ErrStr(ret));

                // The real duration clamps the open last segment of a full export.
                var realDuration = inCtx->duration > 0 ? TimeSpan.FromSeconds(inCtx->duration / (double)ffmpeg.AV_TIME_BASE) : TimeSpan.MaxValue;
                // Segment times count from the start of the media, frame times from the input's
                // start time (not 0 in MPEG-TS and others), so that is taken off every frame time.
                long startTs = inCtx->start_time != ffmpeg.AV_NOPTS_VALUE ? inCtx->start_time : 0;
                double t0 = startTs / (double)ffmpeg.AV_TIME_BASE;
                var segments = CorrectExportSegments(exportSegments, realDuration);

                var rangeStart = startTime ?? TimeSpan.Zero;
                var rangeEnd = duration.HasValue ? rangeStart + duration.Value : realDuration;
                if (rangeEnd == TimeSpan.MaxValue) rangeEnd = Unbounded;

                // Each segment's part of the range, its speed, and where it starts in output time.
                var segStart = new List<double>();
                var segEnd = new List<double>();
                var segRate = new List<double>();
                var segOut = new List<double>();
                var kept = new List<ExportSegment>();
                double outPos = 0;
                foreach (var s in segments)
                {
                    var a = s.Start < rangeStart ? rangeStart : s.Start;
                    var b = s.End > rangeEnd ? rangeEnd : s.End;
                    if (b <= a) continue;
                    double rate = Math.Max(s.PlaybackRate, 1e-3) * Math.Max(settings.PlaybackRate, 1e-3);
                    kept.Add(s);
                    segStart.Add(a.TotalSeconds);
                    segEnd.Add(b.TotalSeconds);
                    segRate.Add(rate);
                    segOut.Add(outPos);
                    outPos += (b - a).TotalSeconds / rate;
                }
                if (kept.Count == 0) throw new Exception("Nothing to export in the chosen range");

                int SegmentAt(double t)
                {
                    for (int i = 0; i < kept.Count; i++)
                        if (t >= segStart[i] && t < segEnd[i]) return i;
                    return -1;
                }
                double OutputTime(int i, double t) => segOut[i] + (t - segStart[i]) / segRate[i];
                double rangeSeconds = rangeEnd.TotalSeconds - rangeStart.TotalSeconds;
                var clock = Stopwatch.StartNew();
                void Pace(double outSeconds)
                {
                    if (!realTime) return;
                    double wait = outSeconds - clock.Elapsed.TotalSeconds;
                    if (wait > 0) token.WaitHandle.WaitOne(TimeSpan.FromSeconds(wait));
                }

                bool wantVideo = settings.RedactionMode != VideoRedactionMode.AudioOnly && settings.Format != ExportFormat.MP3;
                bool wantAudio = settings.RedactionMode != VideoRedactionMode.VideoOnly;
                int vIndex = wantVideo ? ffmpeg.av_find_best_stream(inCtx, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, null, 0) : -1;
                int aIndex = wantAudio ? ffmpeg.av_find_best_stream(inCtx, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, null, 0) : -1;
                if (vIndex >= 0 && (inCtx->streams[vIndex]->disposition & ffmpeg.AV_DISPOSITION_ATTACHED_PIC) != 0) vIndex = -1;
                if (vIndex < 0 && aIndex < 0) throw new Exception("The input has no stream to export");

                AVFormatContext* newOut = null;
                ret = ffmpeg.avformat_alloc_output_context2(&newOut, null, ContainerName(settings.Format), outputPath);
                outCtx = newOut;
                if (ret < 0 || outCtx == null) throw new Exception("Cannot create output: " + ErrStr(ret));

                AVStream* vIn = null, vOut = null, aIn = null, aOut = null;
                AVRational vEncTb = default;
                double fps = 30;

                if (vIndex >= 0)
                {
                    vIn = inCtx->streams[vIndex];
                    var decoder = ffmpeg.avcodec_find_decoder(vIn->codecpar->codec_id);
                    if (decoder == null) throw new Exception("Cannot find video decoder");
                    vDec = ffmpeg.avcodec_alloc_context3(decoder);
                    ffmpeg.avcodec_parameters_to_context(vDec, vIn->codecpar);
                    vDec->pkt_timebase = vIn->time_base;
                    ret = ffmpeg.avcodec_open2(vDec, decoder, null);
                    if (ret < 0) throw new Exception("Cannot open video decoder: " + ErrStr(ret));

                    AVRational rate = vIn->avg_frame_rate.num > 0 && vIn->avg_frame_rate.den > 0 ? vIn->avg_frame_rate
                        : vIn->r_frame_rate.num > 0 && vIn->r_frame_rate.den > 0 ? vIn->r_frame_rate : new AVRational { num = 30, den = 1 };
                    fps = ffmpeg.av_q2d(rate);

                    var encoder = ffmpeg.avcodec_find_encoder_by_name("libx264");
                    if (encoder == null) encoder = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_H264);
                    if (encoder == null) throw new Exception("Cannot find an H.264 encoder");
                    vEnc = ffmpeg.avcodec_alloc_context3(encoder);
                    // yuv420p needs even dimensions; the graph's scale step makes the picture fit.
                    vEnc->width = vDec->width & ~1;
                    vEnc->height = vDec->height & ~1;
                    vEnc->sample_aspect_ratio = vDec->sample_aspect_ratio;
                    vEnc->pix_fmt = AVPixelFormat.AV_PIX_FMT_YUV420P;
                    vEnc->framerate = rate;
                    vEnc->time_base = ffmpeg.av_inv_q(rate);
                    vEncTb = vEnc->time_base;
                    if ((outCtx->oformat->flags & ffmpeg.AVFMT_GLOBALHEADER) != 0)
                        vEnc->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;
                    if (realTime)
                    {
                        ffmpeg.av_opt_set(vEnc->priv_data, "preset", "ultrafast", 0);
                        ffmpeg.av_opt_set(vEnc->priv_data, "tune", "zerolatency", 0);
                    }
                    ret = ffmpeg.avcodec_open2(vEnc, encoder, null);
                    if (ret < 0) throw new Exception("Cannot open video encoder: " + ErrStr(ret));

                    vOut = ffmpeg.avformat_new_stream(outCtx, null);
                    ffmpeg.avcodec_parameters_from_context(vOut->codecpar, vEnc);
                    vOut->time_base = vEnc->time_base;

                    // The picture is encoded as stored, so the output keeps the input's display
                    // rotation; a sticker is turned against it to stand upright when shown.
                    int clockwise = FFmpegHelper.GetRotation(vIn);
                    if (clockwise != 0)
                    {
                        var src = ffmpeg.av_packet_side_data_get(vIn->codecpar->coded_side_data, vIn->codecpar->nb_coded_side_data, AVPacketSideDataType.AV_PKT_DATA_DISPLAYMATRIX);
                        var dst = ffmpeg.av_packet_side_data_new(&vOut->codecpar->coded_side_data, &vOut->codecpar->nb_coded_side_data,
                            AVPacketSideDataType.AV_PKT_DATA_DISPLAYMATRIX, src->size, 0);
                        if (dst != null) Buffer.MemoryCopy(src->data, dst->data, (long)dst->size, (long)src->size);
                    }
                    int counterClockwise = (360 - clockwise) % 360;

                    // buffer -> scale -> format -> one overlay per sticker segment -> buffersink
                    vGraph = ffmpeg.avfilter_graph_alloc();
                    var sar = vDec->sample_aspect_ratio.num > 0 ? vDec->sample_aspect_ratio : new AVRational { num = 1, den = 1 };
                    string bufferArgs = string.Format(CultureInfo.InvariantCulture, "video_size={0}x{1}:pix_fmt={2}:time_base={3}/{4}:pixel_aspect={5}/{6}",
                        vDec->width, vDec->height, (int)vDec->pix_fmt, vIn->time_base.num, vIn->time_base.den, sar.num, sar.den);
                    AVFilterContext* fmtCtx = null;
                    AVFilterContext* newSrc = null;
                    ret = ffmpeg.avfilter_graph_create_filter(&newSrc, ffmpeg.avfilter_get_by_name("buffer"), "in", bufferArgs, null, vGraph);
                    if (ret < 0) throw new Exception("Video buffer source failed: " + ErrStr(ret));
                    vSrc = newSrc;
                    AVFilterContext* scaleCtx = null;
                    ret = ffmpeg.avfilter_graph_create_filter(&scaleCtx, ffmpeg.avfilter_get_by_name("scale"), "to_even",
                        string.Format(CultureInfo.InvariantCulture, "w={0}:h={1}", vEnc->width, vEnc->height), null, vGraph);
                    if (ret < 0) throw new Exception("Video scale filter failed: " + ErrStr(ret));
                    ret = ffmpeg.avfilter_link(vSrc, 0, scaleCtx, 0);
                    if (ret < 0) throw new Exception("Video link failed: " + ErrStr(ret));
                    ret = ffmpeg.avfilter_graph_create_filter(&fmtCtx, ffmpeg.avfilter_get_by_name("format"), "to_yuv420p", "pix_fmts=yuv420p", null, vGraph);
                    if (ret < 0) throw new Exception("Video format filter failed: " + ErrStr(ret));
                    ret = ffmpeg.avfilter_link(scaleCtx, 0, fmtCtx, 0);
                    if (ret < 0) throw new Exception("Video link failed: " + ErrStr(ret));
                    AVFilterContext* last = fmtCtx;
                    for (int i = 0; i < kept.Count; i++)
                    {
                        var seg = kept[i];
                        if (string.IsNullOrEmpty(seg.PreRenderedStickerPath) || !File.Exists(seg.PreRenderedStickerPath) || seg.ExhibitSticker == null)
                            continue;
                        AVFilterContext* overlay = null;
                        ret = ffmpeg.avfilter_graph_create_filter(&overlay, ffmpeg.avfilter_get_by_name("overlay"), $"sticker{i}",
                            OverlayArgs(seg.ExhibitSticker, counterClockwise, segStart[i] + t0, segEnd[i] + t0), null, vGraph);
                        if (ret < 0) throw new Exception("Sticker overlay failed: " + ErrStr(ret));
                        ret = ffmpeg.avfilter_link(last, 0, overlay, 0);
                        if (ret < 0) throw new Exception("Sticker overlay link failed: " + ErrStr(ret));
                        CreateMovieOverlaySource(vGraph, seg.PreRenderedStickerPath, overlay, $"sticker{i}", fps, counterClockwise, seg.ExhibitSticker);
                        last = overlay;
                    }
                    AVFilterContext* newSink = null;
                    ret = ffmpeg.avfilter_graph_create_filter(&newSink, ffmpeg.avfilter_get_by_name("buffersink"), "out", null, null, vGraph);
                    if (ret < 0) throw new Exception("Video sink failed: " + ErrStr(ret));
                    vSink = newSink;
                    ret = ffmpeg.avfilter_link(last, 0, vSink, 0);
                    if (ret < 0) throw new Exception("Video sink link failed: " + ErrStr(ret));
                    ret = ffmpeg.avfilter_graph_config(vGraph, null);
                    if (ret < 0) throw new Exception("Video filter graph failed: " + ErrStr(ret));
                }

                if (aIndex >= 0)
                {
                    aIn = inCtx->streams[aIndex];
                    aOut = ffmpeg.avformat_new_stream(outCtx, null);
                    SetupAudioCodecs(inCtx, outCtx, aIn, aOut, ref aDec, ref aEnc, settings.Format);
                    fifo = ffmpeg.av_audio_fifo_alloc(aEnc->sample_fmt, aEnc->ch_layout.nb_channels, 1);
                }

                if ((outCtx->oformat->flags & ffmpeg.AVFMT_NOFILE) == 0)
                {
                    ret = ffmpeg.avio_open(&outCtx->pb, outputPath, ffmpeg.AVIO_FLAG_WRITE);
                    if (ret < 0) throw new Exception("Cannot open output file: " + ErrStr(ret));
                }
                ret = ffmpeg.avformat_write_header(outCtx, null);
                if (ret < 0) throw new Exception("Cannot write header: " + ErrStr(ret));
                headerWritten = true;

                if (rangeStart > TimeSpan.Zero)
                {
                    long target = startTs + (long)(rangeStart.TotalSeconds * ffmpeg.AV_TIME_BASE);
                    ffmpeg.av_seek_frame(inCtx, -1, target, ffmpeg.AVSEEK_FLAG_BACKWARD);
                }

                long lastVideoPts = long.MinValue;
                long audioPts = 0;
                int audioSegment = -1;
                bool videoDone = vIndex < 0, audioDone = aIndex < 0;
                int frameSize = aEnc != null && aEnc->frame_size > 0 ? aEnc->frame_size : 1024;

                void EncodeVideo(AVFrame* f)
                {
                    ret = ffmpeg.avcodec_send_frame(vEnc, f);
                    if (ret < 0 && ret != ffmpeg.AVERROR_EOF) throw new Exception("Video encoding failed: " + ErrStr(ret));
                    DrainEncoder(vEnc, encPkt, outCtx, vOut->index, vOut);
                }

                // Filtered pictures carry their source time; each is placed at its output time,
                // and a picture that lands on an output frame already written (sped up) is dropped.
                void PullVideo()
                {
                    while (ffmpeg.av_buffersink_get_frame(vSink, filtered) >= 0)
                    {
                        double t = filtered->pts * ffmpeg.av_q2d(vIn->time_base) - t0;
                        int i = SegmentAt(t);
                        if (i >= 0)
                        {
                            double outT = OutputTime(i, t);
                            long pts = (long)Math.Round(outT / ffmpeg.av_q2d(vEncTb));
                            if (pts > lastVideoPts)
                            {
                                lastVideoPts = pts;
                                filtered->pts = pts;
                                filtered->pict_type = AVPictureType.AV_PICTURE_TYPE_NONE;
                                Pace(outT);
                                EncodeVideo(filtered);
                            }
                            progress?.Report(Math.Clamp((t - rangeStart.TotalSeconds) / rangeSeconds, 0, 1));
                        }
                        ffmpeg.av_frame_unref(filtered);
                    }
                }

                void EncodeAudioFromFifo(bool flush)
                {
                    while (ffmpeg.av_audio_fifo_size(fifo) >= frameSize || (flush && ffmpeg.av_audio_fifo_size(fifo) > 0))
                    {
                        int n = Math.Min(frameSize, ffmpeg.av_audio_fifo_size(fifo));
                        AVFrame* outFrame = ffmpeg.av_frame_alloc();
                        try
                        {
                            outFrame->nb_samples = n;
                            outFrame->format = (int)aEnc->sample_fmt;
                            outFrame->sample_rate = aEnc->sample_rate;
                            ffmpeg.av_channel_layout_copy(&outFrame->ch_layout, &aEnc->ch_layout);
                            ret = ffmpeg.av_frame_get_buffer(outFrame, 0);
                            if (ret < 0) throw new Exception("Audio buffer failed: " + ErrStr(ret));
                            ffmpeg.av_audio_fifo_read(fifo, (void**)outFrame->extended_data, n);
                            outFrame->pts = audioPts;
                            audioPts += n;
                            ret = ffmpeg.avcodec_send_frame(aEnc, outFrame);
                            if (ret < 0) throw new Exception("Audio encoding failed: " + ErrStr(ret));
                            DrainEncoder(aEnc, encPkt, outCtx, aOut->index, aOut);
                        }
                        finally
                        {
                            ffmpeg.av_frame_free(&outFrame);
                        }
                    }
                }

                void PullAudio()
                {
                    while (ffmpeg.av_buffersink_get_frame(aSink, filtered) >= 0)
                    {
                        ffmpeg.av_audio_fifo_write(fifo, (void**)filtered->extended_data, filtered->nb_samples);
                        ffmpeg.av_frame_unref(filtered);
                    }
                    EncodeAudioFromFifo(false);
                }

                void CloseAudioGraph()
                {
                    if (aGraph == null) return;
                    ffmpeg.av_buffersrc_add_frame(aSrc, null);
                    PullAudio();
                    var graph = aGraph;
                    ffmpeg.avfilter_graph_free(&graph);
                    aGraph = null;
                }

                // One audio graph a segment: abuffer -> atempo chain (when sped up or slowed) ->
                // aformat to what the encoder takes -> abuffersink.
                void OpenAudioGraph(int i)
                {
                    aGraph = ffmpeg.avfilter_graph_alloc();
                    var layout = stackalloc byte[128];
                    ffmpeg.av_channel_layout_describe(&aDec->ch_layout, layout, 128);
                    string inLayout = System.Runtime.InteropServices.Marshal.PtrToStringAnsi((IntPtr)layout) ?? "stereo";
                    ffmpeg.av_channel_layout_describe(&aEnc->ch_layout, layout, 128);
                    string outLayout = System.Runtime.InteropServices.Marshal.PtrToStringAnsi((IntPtr)layout) ?? "stereo";
                    string srcArgs = string.Format(CultureInfo.InvariantCulture, "time_base=1/{0}:sample_rate={0}:sample_fmt={1}:channel_layout={2}",
                        aDec->sample_rate, ffmpeg.av_get_sample_fmt_name(aDec->sample_fmt), inLayout);
                    AVFilterContext* src = null;
                    AVFilterContext* sink = null;
                    ret = ffmpeg.avfilter_graph_create_filter(&src, ffmpeg.avfilter_get_by_name("abuffer"), "ain", srcArgs, null, aGraph);
                    if (ret < 0) throw new Exception("Audio buffer source failed: " + ErrStr(ret));
                    ret = ffmpeg.avfilter_graph_create_filter(&sink, ffmpeg.avfilter_get_by_name("abuffersink"), "aout", null, null, aGraph);
                    if (ret < 0) throw new Exception("Audio sink failed: " + ErrStr(ret));
                    aSrc = src;
                    aSink = sink;
                    AVFilterContext* formatCtx = null;
                    string formatArgs = string.Format(CultureInfo.InvariantCulture, "sample_fmts={0}:sample_rates={1}:channel_layouts={2}",
                        ffmpeg.av_get_sample_fmt_name(aEnc->sample_fmt), aEnc->sample_rate, outLayout);
                    ret = ffmpeg.avfilter_graph_create_filter(&formatCtx, ffmpeg.avfilter_get_by_name("aformat"), "aformat", formatArgs, null, aGraph);
                    if (ret < 0) throw new Exception("Audio format filter failed: " + ErrStr(ret));
                    AVFilterContext* head = formatCtx;
                    if (Math.Abs(segRate[i] - 1.0) > 1e-9)
                    {
                        CreateATempoChain(aGraph, $"seg{i}", segRate[i], out var firstAtempo, out var lastAtempo);
                        ret = ffmpeg.avfilter_link(lastAtempo, 0, formatCtx, 0);
                        if (ret < 0) throw new Exception("atempo link failed: " + ErrStr(ret));
                        head = firstAtempo;
                    }
                    ret = ffmpeg.avfilter_link(aSrc, 0, head, 0);
                    if (ret < 0) throw new Exception("Audio link failed: " + ErrStr(ret));
                    ret = ffmpeg.avfilter_link(formatCtx, 0, aSink, 0);
                    if (ret < 0) throw new Exception("Audio link failed: " + ErrStr(ret));
                    ret = ffmpeg.avfilter_graph_config(aGraph, null);
                    if (ret < 0) throw new Exception("Audio filter graph failed: " + ErrStr(ret));
                }

                void HandleAudioFrame(AVFrame* f)
                {
                    double t = f->best_effort_timestamp * ffmpeg.av_q2d(aIn->time_base) - t0;
                    if (t >= rangeEnd.TotalSeconds) { audioDone = true; return; }
                    int i = SegmentAt(t);
                    if (i < 0) return;
                    var seg = kept[i];
                    if (i != audioSegment)
                    {
                        CloseAudioGraph();
                        OpenAudioGraph(i);
                        audioSegment = i;
                    }

                    // The gain matches the preview, which plays segment boost × the whole video's
                    // boost; with PreventClipping it is held under full scale.
                    var fmt = (AVSampleFormat)f->format;
                    double gain = seg.AudioMode == SegmentAudioMode.Silence ? 0.0
                        : VLCPercentToFFmpegGain(seg.VolumeBoostPercent * settings.VolumeBoostPercent);
                    if (gain > 0 && seg.PreventClipping)
                    {
                        double peak = GetFramePeakAbsolute(f, fmt) / FullScale(fmt);
                        if (peak * gain > 1.0) gain = 0.999 / peak;
                    }
                    if (gain != 1.0)
                    {
                        ret = ffmpeg.av_frame_make_writable(f);
                        if (ret < 0) throw new Exception("Audio frame not writable: " + ErrStr(ret));
                        ApplyGain(f, fmt, gain);
                    }
                    f->pts = ffmpeg.av_rescale_q(f->best_effort_timestamp, aIn->time_base, new AVRational { num = 1, den = aDec->sample_rate });
                    ret = ffmpeg.av_buffersrc_add_frame(aSrc, f);
                    if (ret < 0) throw new Exception("Audio filtering failed: " + ErrStr(ret));
                    PullAudio();
                    if (vIndex < 0)
                    {
                        Pace(OutputTime(i, t));
                        progress?.Report(Math.Clamp((t - rangeStart.TotalSeconds) / rangeSeconds, 0, 1));
                    }
                }

                void HandleVideoFrame(AVFrame* f)
                {
                    double t = f->best_effort_timestamp * ffmpeg.av_q2d(vIn->time_base) - t0;
                    if (t >= rangeEnd.TotalSeconds) { videoDone = true; return; }
                    int i = SegmentAt(t);
                    if (i < 0) return;
                    if (kept[i].RedactionMode == SegmentRedactionMode.BlackBox)
                    {
                        ret = ffmpeg.av_frame_make_writable(f);
                        if (ret < 0) throw new Exception("Video frame not writable: " + ErrStr(ret));
                        BlackOutFrame(f, (AVPixelFormat)f->format);
                    }
                    f->pts = f->best_effort_timestamp;
                    ret = ffmpeg.av_buffersrc_add_frame_flags(vSrc, f, 0);
                    if (ret < 0) throw new Exception("Video filtering failed: " + ErrStr(ret));
                    PullVideo();
                }

                void Decode(AVCodecContext* dec, AVPacket* packet, bool isVideo)
                {
                    ret = ffmpeg.avcodec_send_packet(dec, packet);
                    if (ret < 0 && ret != ffmpeg.AVERROR_EOF) return;
                    while (ffmpeg.avcodec_receive_frame(dec, frame) >= 0)
                    {
                        if (isVideo && !videoDone) HandleVideoFrame(frame);
                        else if (!isVideo && !audioDone) HandleAudioFrame(frame);
                        ffmpeg.av_frame_unref(frame);
                    }
                }

                while (!(videoDone && audioDone))
                {
                    if (token.IsCancellationRequested) return false;
                    ret = ffmpeg.av_read_frame(inCtx, pkt);
                    if (ret < 0) break;
                    if (pkt->stream_index == vIndex && !videoDone) Decode(vDec, pkt, true);
                    else if (pkt->stream_index == aIndex && !audioDone) Decode(aDec, pkt, false);
                    ffmpeg.av_packet_unref(pkt);
                }

                // Flush the decoders, the filters and the encoders.
                if (vDec != null)
                {
                    Decode(vDec, null, true);
                    ffmpeg.av_buffersrc_add_frame_flags(vSrc, null, 0);
                    PullVideo();
                    EncodeVideo(null);
                }
                if (aDec != null)
                {
                    Decode(aDec, null, false);
                    CloseAudioGraph();
                    EncodeAudioFromFifo(true);
                    ffmpeg.avcodec_send_frame(aEnc, null);
                    DrainEncoder(aEnc, encPkt, outCtx, aOut->index, aOut);
                }

                ret = ffmpeg.av_write_trailer(outCtx);
                headerWritten = false;
                if (ret < 0) throw new Exception("Cannot finish the output: " + ErrStr(ret));
                progress?.Report(1.0);
                return true;
            }
            finally
            {
                if (headerWritten) ffmpeg.av_write_trailer(outCtx);
                if (outCtx != null)
                {
                    if ((outCtx->oformat->flags & ffmpeg.AVFMT_NOFILE) == 0 && outCtx->pb != null) ffmpeg.avio_closep(&outCtx->pb);
                    ffmpeg.avformat_free_context(outCtx);
                }
                if (fifo != null) ffmpeg.av_audio_fifo_free(fifo);
                // The locals are captured by the local functions above, so each is freed through a copy.
                foreach (var graph in new[] { (IntPtr)aGraph, (IntPtr)vGraph })
                {
                    var g = (AVFilterGraph*)graph;
                    if (g != null) ffmpeg.avfilter_graph_free(&g);
                }
                foreach (var context in new[] { (IntPtr)vDec, (IntPtr)vEnc, (IntPtr)aDec, (IntPtr)aEnc })
                {
                    var c = (AVCodecContext*)context;
                    if (c != null) ffmpeg.avcodec_free_context(&c);
                }
                if (inCtx != null) ffmpeg.avformat_close_input(&inCtx);
                var f1 = frame;
                var f2 = filtered;
                ffmpeg.av_frame_free(&f1);
                ffmpeg.av_frame_free(&f2);
                var p1 = encPkt;
                ffmpeg.av_packet_free(&pkt);
                ffmpeg.av_packet_free(&p1);
            }
        }

        /// <summary>
        /// Full scale of a sample format in the units GetFramePeakAbsolute returns.
        /// </summary>
        private static double FullScale(AVSampleFormat format) => format switch
        {
            AVSampleFormat.AV_SAMPLE_FMT_S16 or AVSampleFormat.AV_SAMPLE_FMT_S16P => 32768.0,
            AVSampleFormat.AV_SAMPLE_FMT_S32 or AVSampleFormat.AV_SAMPLE_FMT_S32P => 2147483648.0,
            _ => 1.0,
        };

        /// <summary>
        /// The overlay's place, as the preview puts it: Location and Offset in the displayed
        /// picture, turned onto the stored picture, and shown only inside the segment.
        /// </summary>
        private static string OverlayArgs(ExhibitSticker sticker, int counterClockwise, double start, double end)
        {
            string off = sticker.Offset.ToString(CultureInfo.InvariantCulture);
            string left = off, right = $"W-w-{off}", centerX = "(W-w)/2";
            string top = off, bottom = $"H-h-{off}", middleY = "(H-h)/2";
            (string x, string y) = sticker.GetLocationForMainRotation(counterClockwise) switch
            {
                ExhibitLocation.TopLeft => (left, top),
                ExhibitLocation.TopCenter => (centerX, top),
                ExhibitLocation.RightMiddle => (right, middleY),
                ExhibitLocation.BottomRight => (right, bottom),
                ExhibitLocation.BottomCenter => (centerX, bottom),
                ExhibitLocation.BottomLeft => (left, bottom),
                ExhibitLocation.LeftMiddle => (left, middleY),
                _ => (right, top),
            };
            return string.Format(CultureInfo.InvariantCulture, "x='max(0,{0})':y='max(0,{1})':enable='between(t,{2},{3})'", x, y, start, end);
        }
    }
}
