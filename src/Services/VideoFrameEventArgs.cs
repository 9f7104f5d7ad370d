/*
 * Carries one frame's pixel buffer, with its width and height, to event handlers; the array is
 * kept by reference, not copied.
 */
using System;

namespace AudioVideoEditor.Services
{
    public class VideoFrameEventArgs : EventArgs
    {
        public byte[] FrameData { get; }
        public int Width { get; }
        public int Height { get; }
        
        public VideoFrameEventArgs(byte[] frameData, int width, int height)
        {
            FrameData = frameData;
            Width = width;
            Height = height;
        }
    }
}
