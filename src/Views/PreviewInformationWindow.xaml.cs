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
            InfoText.Text =
                $"File: {_video.FilePath}\n" +
                $"Duration: {_video.Duration:hh\\:mm\\:ss\\.fff}\n" +
                $"Size: {_video.Width} × {_video.Height}\n" +
                $"Frame rate: {_video.FrameRate:0.###} fps ({(_video.IsVariableFrameRate ? "VFR" : "CFR")})\n" +
                $"Frames: {_video.TotalFrames}\n" +
                $"Video codec: {_video.VideoCodec}\n" +
                $"Audio codec: {(_video.HasAudio ? _video.AudioCodec : "no audio")}\n" +
                $"Rotation: {_video.Rotation}°";
        }

        public async Task ShowAsync(XamlRoot xamlRoot)
        {
            XamlRoot = xamlRoot;
            await ShowAsync();
        }
    }
}
