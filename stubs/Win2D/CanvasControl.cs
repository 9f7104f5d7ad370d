// Stand-in for Win2D's XAML control (package Microsoft.Graphics.Win2D), which this machine's registry does not serve.
// Invalidate raises Draw with a session that draws nothing. The app's build file uses the real package.
using Windows.Foundation;

namespace Microsoft.Graphics.Canvas.UI.Xaml
{
    public sealed class CanvasDrawEventArgs
    {
        public CanvasDrawEventArgs(CanvasDrawingSession drawingSession) => DrawingSession = drawingSession;

        public CanvasDrawingSession DrawingSession { get; }
    }

    public sealed class CanvasControl : Microsoft.UI.Xaml.Controls.UserControl, ICanvasResourceCreator
    {
        public event TypedEventHandler<CanvasControl, CanvasDrawEventArgs>? Draw;

        public void Invalidate()
        {
            using var session = new CanvasDrawingSession();
            Draw?.Invoke(this, new CanvasDrawEventArgs(session));
        }
    }
}
