// Stand-in for Win2D (package Microsoft.Graphics.Win2D), which this machine's registry does not serve.
// Only the members the app calls; nothing is drawn, loaded or saved. The app's build file uses the real package.
using System;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Microsoft.Graphics.Canvas
{
    /// <summary>
    /// Canvas.cs
    /// </summary>
    public interface ICanvasResourceCreator { }

    public enum CanvasImageInterpolation { HighQualityCubic }

    public enum CanvasBitmapFileFormat { Png }

    public sealed class CanvasDevice : ICanvasResourceCreator
    {
        private static readonly CanvasDevice Shared = new CanvasDevice();

        public static CanvasDevice GetSharedDevice() => Shared;
    }

    public class CanvasBitmap : IDisposable
    {
        public BitmapSize SizeInPixels { get; protected set; }

        /// <summary>
        /// Returns an empty bitmap without reading the stream, so SizeInPixels stays 0 × 0, unlike
        /// Win2D, which decodes the image from the stream.
        /// </summary>
        public static Task<CanvasBitmap> LoadAsync(ICanvasResourceCreator resourceCreator, IRandomAccessStream stream)
            => Task.FromResult(new CanvasBitmap());

        public void Dispose() { }
    }

    public class CanvasRenderTarget : CanvasBitmap
    {
        public CanvasRenderTarget(ICanvasResourceCreator resourceCreator, float width, float height, float dpi)
        {
            SizeInPixels = new BitmapSize { Width = (uint)Math.Max(0, width * dpi / 96f), Height = (uint)Math.Max(0, height * dpi / 96f) };
        }

        public CanvasDrawingSession CreateDrawingSession() => new CanvasDrawingSession();

        /// <summary>
        /// Writes nothing to the stream, unlike Win2D, which encodes the target in the given
        /// format.
        /// </summary>
        public Task SaveAsync(IRandomAccessStream stream, CanvasBitmapFileFormat format) => Task.CompletedTask;
    }

    public sealed class CanvasDrawingSession : IDisposable
    {
        public System.Numerics.Matrix3x2 Transform { get; set; } = System.Numerics.Matrix3x2.Identity;

        public void Clear(global::Windows.UI.Color color) { }

        public void DrawImage(CanvasBitmap image, Rect destinationRectangle, Rect sourceRectangle, float opacity, CanvasImageInterpolation interpolation) { }

        public void DrawText(string text, float x, float y, global::Windows.UI.Color color, Text.CanvasTextFormat format) { }

        public void Dispose() { }
    }
}

namespace Microsoft.Graphics.Canvas.Text
{
    public enum CanvasHorizontalAlignment { Left, Right, Center }

    public enum CanvasVerticalAlignment { Top, Center, Bottom }

    public enum CanvasWordWrapping { Wrap, NoWrap }

    public sealed class CanvasTextFormat
    {
        public float FontSize { get; set; }
        public CanvasHorizontalAlignment HorizontalAlignment { get; set; }
        public CanvasVerticalAlignment VerticalAlignment { get; set; }
        public CanvasWordWrapping WordWrapping { get; set; }
        public global::Windows.UI.Text.FontWeight FontWeight { get; set; }
    }
}
