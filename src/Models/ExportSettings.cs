/*
 * Holds export options for a whole video and, in ExportSegmentRule, per-segment values for rate,
 * volume, redaction, audio mode and sticker; both are plain settable property bags.
 */
using System;
using System.Text.Json.Serialization;

namespace AudioVideoEditor.Models
{
    public class ExportSettings
    {
        public bool MergeBatchSegments { get; set; }

        /// <summary>
        /// True when VolumeBoostPercent differs from the neutral 1 by more than 1e-9, so rounding
        /// noise does not count as a boost.
        /// </summary>
        public bool VolumeBoostApplied => Math.Abs(VolumeBoostPercent - 1d) > 1e-09;

        public bool PlaybackRateApplied => Math.Abs(PlaybackRate - 1d) > 1e-09;

        public VideoRedactionMode RedactionMode { get; set; } = VideoRedactionMode.AudioAndVideo;

        public double VolumeBoostPercent { get; set; } = 1d;

        public bool PreventClipping { get; set; } = true;

        public ExportFormat Format { get; set; } = ExportFormat.MP4_H264_ALAC;

        public string OutputPath { get; set; } = string.Empty;

        public double PlaybackRate { get; set; } = 1d;

        /// <summary>
        /// Built through the ExhibitSticker constructor, so it starts with the stored sticker
        /// defaults.
        /// </summary>
        public ExhibitSticker ExhibitStickerSettings { get; set; } = new ExhibitSticker();
    }

    public class ExportSegmentRule
    {
        [JsonConverter(typeof(TimeSpanJsonConverter))]
        public TimeSpan Start { get; set; }

        [JsonConverter(typeof(TimeSpanJsonConverter))]
        public TimeSpan End { get; set; }

        public SegmentRedactionMode RedactionMode { get; set; }

        public SegmentAudioMode AudioMode { get; set; }

        public double PlaybackRate { get; set; } = 1d;

        /// <summary>
        /// Starts with Enabled false and the stored sticker defaults.
        /// </summary>
        public SegmentExhibitSticker ExhibitSticker { get; set; } = new SegmentExhibitSticker();

        public double VolumeBoostPercent { get; set; } = 1d;

        public bool PreventClipping { get; set; } = true;
    }
}
