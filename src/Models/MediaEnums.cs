namespace AudioVideoEditor.Models
{
    // Projects store these as numbers, so each value is fixed.

    public enum ExhibitStyle
    {
        None = 0,
        Exhibit = 1,
        GovernmentExhibit = 2,
        StatesExhibit = 3,
        PlaintiffExhibit = 4,
        DefendantsExhibit = 5
    }

    public enum ExhibitLocation
    {
        TopLeft = 0,
        TopCenter = 1,
        TopRight = 2,
        RightMiddle = 3,
        BottomRight = 4,
        BottomCenter = 5,
        BottomLeft = 6,
        LeftMiddle = 7
    }

    public enum VideoRedactionMode
    {
        AudioAndVideo = 0,
        VideoOnly = 1,
        AudioOnly = 2
    }

    public enum SegmentRedactionMode
    {
        Keep = 0,
        Trim = 1,
        BlackBox = 2
    }

    public enum SegmentAudioMode
    {
        Keep = 0,
        Silence = 1
    }

    public enum ExportFormat
    {
        MP4_H264 = 0,
        MP4_H264_ALAC = 1,
        MOV = 2,
        MOV_ALAC = 3,
        MKV = 4,
        MKV_ALAC = 5,
        AVI = 6,
        MP3 = 7,
        MPEGTS = 8
    }
}
