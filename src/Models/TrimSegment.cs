using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;
using Color = Windows.UI.Color;

namespace AudioVideoEditor.Models
{
    /// <summary>
    /// One row of the segment list: the range [StartTime, StopTime) and what the export does with it.
    /// The row's number and delete button follow Id through PropertyChanged.
    /// </summary>
    public class TrimSegment : INotifyPropertyChanged
    {
        private int _id;

        public int Id
        {
            get => _id;
            set
            {
                if (_id == value) return;
                _id = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Id)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        [JsonConverter(typeof(TimeSpanJsonConverter))]
        public TimeSpan StartTime { get; set; }

        [JsonConverter(typeof(TimeSpanJsonConverter))]
        public TimeSpan StopTime { get; set; }

        public int StartFrame { get; set; }

        public int StopFrame { get; set; }

        /// <summary>
        /// A == 0 means no colour has been assigned yet.
        /// </summary>
        public Color Color { get; set; }

        public SegmentRedactionMode SegmentRedactionMode { get; set; } = SegmentRedactionMode.Keep;

        public SegmentAudioMode SegmentAudioMode { get; set; } = SegmentAudioMode.Keep;

        public double PlaybackRate { get; set; } = 1d;

        /// <summary>
        /// A fraction: 1.0 leaves the volume unchanged.
        /// </summary>
        public double VolumeBoostPercent { get; set; } = 1d;

        public bool PreventClipping { get; set; } = true;

        public SegmentExhibitSticker ExhibitSticker { get; set; } = new SegmentExhibitSticker();

        [JsonIgnore]
        public bool IsSelected { get; set; }

        [JsonIgnore]
        public TimeSpan Duration => StopTime - StartTime;

        /// <summary>
        /// The hh:mm:ss.fff text the segment list shows and TimeSpan.TryParse reads back.
        /// </summary>
        [JsonIgnore]
        public string StartTimeString => FormatTime(StartTime);

        [JsonIgnore]
        public string StopTimeString => FormatTime(StopTime);

        [JsonIgnore]
        public bool HasError { get; private set; }

        [JsonIgnore]
        public string ErrorMessage { get; private set; } = string.Empty;

        public void Validate()
        {
            if (StartTime < TimeSpan.Zero)
                ErrorMessage = "Start time cannot be negative.";
            else if (StartTime >= StopTime)
                ErrorMessage = "Start time must be before stop time.";
            else
                ErrorMessage = string.Empty;
            HasError = ErrorMessage.Length > 0;
        }

        /// <summary>
        /// Fills what a segment read from an older project file can lack.
        /// </summary>
        public void EnsureFiveColumnFormat()
        {
            ExhibitSticker ??= new SegmentExhibitSticker();
            if (PlaybackRate <= 0)
                PlaybackRate = 1d;
            if (VolumeBoostPercent <= 0)
                VolumeBoostPercent = 1d;
        }

        /// <summary>
        /// Numbers the segments 1..Count in list order and gives the new id of the segment that had
        /// editingId, or -1 when no segment has it any more.
        /// </summary>
        public static int Renumber(IList<TrimSegment> segments, int editingId)
        {
            var editing = segments.FirstOrDefault(s => s.Id == editingId);
            int count = 1;
            foreach (var segment in segments)
            {
                segment.Id = count++;
            }
            return editing?.Id ?? -1;
        }

        private static string FormatTime(TimeSpan time)
            => $"{(int)time.TotalHours:D2}:{time.Minutes:D2}:{time.Seconds:D2}.{time.Milliseconds:D3}";
    }
}
