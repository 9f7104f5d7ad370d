using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AudioVideoEditor.Models;

namespace AudioVideoEditor.Views
{
    /// <summary>
    /// Shows the loaded media's details: file, duration, size, frame rate, frames, codecs, audio
    /// and rotation.
    /// </summary>
    public sealed partial class PreviewInformationWindow : ContentDialog
    {
        private readonly VideoInfo _video;

        public PreviewInformationWindow(VideoInfo video)
        {
            InitializeComponent();
            _video = video;
            Refresh();
        }

        /// <summary>
        /// Shows the media's details as they are now, for codecs probed after the window opened.
        /// </summary>
        public void Refresh()
        {
            var video = _video;
            InfoText.Text =
                $"File: {video.FilePath}\n" +
                $"Duration: {video.Duration:hh\\:mm\\:ss\\.fff}\n" +
                $"Size: {video.Width} × {video.Height}\n" +
                $"Frame rate: {video.FrameRate:0.###} fps ({(video.IsVariableFrameRate ? "VFR" : "CFR")})\n" +
                $"Frames: {video.TotalFrames}\n" +
                $"Video codec: {video.VideoCodec}\n" +
                $"Audio codec: {(video.HasAudio ? video.AudioCodec : "no audio")}\n" +
                $"Rotation: {video.Rotation}°";
        }

        public async Task ShowAsync(XamlRoot xamlRoot)
        {
            XamlRoot = xamlRoot;
            await ShowAsync();
        }
    }
}
