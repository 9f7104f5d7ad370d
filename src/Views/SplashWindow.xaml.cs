/*
 * Shows a borderless, centred splash image that closes itself after a fixed delay. The constructor
 * sizes and places the window before InitializeComponent, loads the image from the app's Assets
 * folder if it exists, and prepares a one-shot timer. The timer only runs once the caller invokes
 * StartTimer, so the splash stays open until then.
 */
using System;
using System.IO;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using WinRT.Interop;

namespace AudioVideoEditor.Views;

internal sealed partial class SplashWindow : Window
{
    private const int SplashWidth = 880;
    private const int SplashHeight = 620;
    /// <summary>
    /// Time from StartTimer until the window closes, here 2.5 seconds.
    /// </summary>
    private const double SplashDurationMs = 2500;

    private readonly DispatcherTimer _timer = new();

    public SplashWindow()
    {
        SetupWindowImmediately();
        InitializeComponent();
        LoadImage();

        _timer.Interval = TimeSpan.FromMilliseconds(SplashDurationMs);
        // Stopping inside the tick makes the timer fire only once.
        _timer.Tick += (_, _) => { _timer.Stop(); Close(); };
    }

    public void StartTimer() => _timer.Start();

    private void SetupWindowImmediately()
    {
        // Any failure in these windowing calls is ignored, leaving the default size, frame and
        // position.
        try
        {
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this));
            var appWindow = AppWindow.GetFromWindowId(windowId);

            var presenter = OverlappedPresenter.Create();
            // Turning off both border and title bar gives a frameless window.
            presenter.SetBorderAndTitleBar(false, false);
            appWindow.SetPresenter(presenter);

            appWindow.Resize(new SizeInt32(SplashWidth, SplashHeight));

            var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Nearest);
            // Centres in the work area, e.g. 1920 wide at X 0 gives (1920 - 880) / 2 = 520.
            var x = displayArea.WorkArea.X + (displayArea.WorkArea.Width - SplashWidth) / 2;
            var y = displayArea.WorkArea.Y + (displayArea.WorkArea.Height - SplashHeight) / 2;
            appWindow.Move(new PointInt32(x, y));
        }
        catch { }
    }

    private void LoadImage()
    {
        try
        {
            var imgPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Branding", "splash_screen.jpeg");
            // A missing image file leaves SplashImage empty instead of throwing.
            if (File.Exists(imgPath))
                SplashImage.Source = new BitmapImage(new Uri(imgPath));
        }
        catch { }
    }
}
