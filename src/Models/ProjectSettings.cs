/*
 * Defines the saved project model and how its TimeSpan values are stored in JSON. ProjectSettings
 * gathers the video, trim range, batch segments, export settings and view state under fixed JSON
 * names, and Clone copies it. TimeSpanJsonConverter writes each TimeSpan as its standard string
 * form and reads it back; it is used here and by ExportSegmentRule.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AudioVideoEditor.Models
{
    public class ProjectSettings
    {
        [JsonPropertyName("videoFilePath")]
        public string VideoFilePath { get; set; }

        [JsonPropertyName("videoInfo")]
        public VideoInfo VideoInfo { get; set; }

        [JsonPropertyName("lastOutputDirectory")]
        public string LastOutputDirectory { get; set; }

        [JsonPropertyName("projectName")]
        public string ProjectName { get; set; } = "Untitled Project";

        /// <summary>
        /// Local time at construction; a loaded value replaces it.
        /// </summary>
        [JsonPropertyName("createdDate")]
        public DateTime CreatedDate { get; set; } = DateTime.Now;

        [JsonPropertyName("lastModifiedDate")]
        public DateTime LastModifiedDate { get; set; } = DateTime.Now;

        [JsonPropertyName("version")]
        public string Version { get; set; } = "1.0";

        /// <summary>
        /// The default trim range runs from 10 to 20 seconds.
        /// </summary>
        [JsonPropertyName("trimStartTime")]
        [JsonConverter(typeof(TimeSpanJsonConverter))]
        public TimeSpan TrimStartTime { get; set; } = TimeSpan.FromSeconds(10d);

        [JsonPropertyName("trimStopTime")]
        [JsonConverter(typeof(TimeSpanJsonConverter))]
        public TimeSpan TrimStopTime { get; set; } = TimeSpan.FromSeconds(20d);

        [JsonPropertyName("batchSegments")]
        public List<TrimSegment> BatchSegments { get; set; } = new List<TrimSegment>();

        [JsonPropertyName("exportSettings")]
        public ExportSettings ExportSettings { get; set; } = new ExportSettings();

        [JsonPropertyName("frameExtractionFrom")]
        public int FrameExtractionFrom { get; set; } = 1;

        [JsonPropertyName("frameExtractionTo")]
        public int FrameExtractionTo { get; set; } = 10;

        [JsonPropertyName("currentPosition")]
        [JsonConverter(typeof(TimeSpanJsonConverter))]
        public TimeSpan CurrentPosition { get; set; } = TimeSpan.Zero;

        [JsonPropertyName("timelineZoom")]
        public double TimelineZoom { get; set; } = 1d;

        [JsonPropertyName("jpegQuality")]
        public int JpegQuality { get; set; } = 90;

        /// <summary>
        /// Returns a copy with LastModifiedDate set to now. BatchSegments gets a new list holding
        /// the same elements, while VideoInfo and ExportSettings are the same instances, so
        /// changing those through the copy also changes the original.
        /// </summary>
        public ProjectSettings Clone()
        {
            return new ProjectSettings
            {
                ProjectName = ProjectName,
                CreatedDate = CreatedDate,
                LastModifiedDate = DateTime.Now,
                Version = Version,
                VideoFilePath = VideoFilePath,
                VideoInfo = VideoInfo,
                TrimStartTime = TrimStartTime,
                TrimStopTime = TrimStopTime,
                BatchSegments = new List<TrimSegment>(BatchSegments),
                ExportSettings = ExportSettings,
                FrameExtractionFrom = FrameExtractionFrom,
                FrameExtractionTo = FrameExtractionTo,
                CurrentPosition = CurrentPosition,
                TimelineZoom = TimelineZoom,
                LastOutputDirectory = LastOutputDirectory,
                JpegQuality = JpegQuality
            };
        }
    }

    public class TimeSpanJsonConverter : JsonConverter<TimeSpan>
    {
        /// <summary>
        /// Returns TimeSpan.Zero instead of failing when the string is null or is not a valid
        /// TimeSpan.
        /// </summary>
        public override TimeSpan Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (!TimeSpan.TryParse(reader.GetString(), out TimeSpan value))
            {
                return TimeSpan.Zero;
            }
            return value;
        }

        public override void Write(Utf8JsonWriter writer, TimeSpan value, JsonSerializerOptions options)
        {
            // Uses the invariant constant format, for example 00:01:30 for ninety seconds or
            // 00:00:01.5000000 for 1.5 seconds, which TryParse reads back.
            writer.WriteStringValue(value.ToString());
        }
    }
}
