/*
 * Models an exhibit sticker overlay and renders it with Win2D. ExhibitSticker holds the style,
 * placement, size, opacity and caption settings, and raises PropertyChanged through SetProperty
 * only when a value actually changes. DrawStickerOnCanvas picks a PNG template by Style, decodes
 * it from a static byte cache shared by all instances, and draws the caption on top.
 * CreatePreviewStickerImage places that drawing on a transparent frame-sized bitmap.
 * CreateTempPathForSticker writes the sticker alone to a temporary PNG. SegmentExhibitSticker adds
 * an Enabled flag and copies settings from another sticker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.Storage.Streams;
using Color = Windows.UI.Color;

namespace AudioVideoEditor.Models
{
    /// <summary>
    /// Every settable property below goes through SetProperty, so listeners hear about a change
    /// only when the new value differs. Opacity, TextFontSize and TextPosition clamp first, so the
    /// clamped value is what gets compared and stored.
    /// </summary>
    public class ExhibitSticker : INotifyPropertyChanged
    {
        private ExhibitStyle _style;
        private string _text;
        private double _textFontSize;
        private ExhibitLocation _location = ExhibitLocation.TopRight;
        private double _size = 300d;
        private double _opacity = 1d;
        private double _offset = 8d;
        private double _textPosition = 72d;

        /// <summary>
        /// Seeds Style, Offset and Size from the settings store; Location, Opacity, TextPosition
        /// and the rest keep their field initializers. If the stored style string does not parse,
        /// Style keeps its default enum value.
        /// </summary>
        public ExhibitSticker()
        {
            SetStyleFromString(AudioVideoEditor.Services.AppSettingsStore.GetDefaultExhibitStickerStyle());
            Offset = AudioVideoEditor.Services.AppSettingsStore.GetDefaultExhibitStickerOffset();
            Size = AudioVideoEditor.Services.AppSettingsStore.GetDefaultExhibitStickerSize();
        }

        [JsonPropertyName("style")]
        public ExhibitStyle Style
        {
            get => _style;
            set => SetProperty(ref _style, value, nameof(Style));
        }

        /// <summary>
        /// Leaves Style unchanged when the string does not name an ExhibitStyle member;
        /// Enum.TryParse also accepts numeric strings.
        /// </summary>
        public void SetStyleFromString(string styleStr)
        {
            if (Enum.TryParse<ExhibitStyle>(styleStr, out ExhibitStyle style))
            {
                Style = style;
            }
        }

        [JsonPropertyName("location")]
        public ExhibitLocation Location
        {
            get => _location;
            set => SetProperty(ref _location, value, nameof(Location));
        }

        /// <summary>
        /// Same rule as SetStyleFromString: a string that does not parse leaves Location as it was.
        /// </summary>
        public void SetLocationFromString(string locationStr)
        {
            if (Enum.TryParse<ExhibitLocation>(locationStr, out ExhibitLocation location))
            {
                Location = location;
            }
        }

        /// <summary>
        /// Turns the current Location by whole 45-degree steps around the frame for a frame rotated
        /// by rotationDegrees, without changing Location itself. For example, TopRight at 90
        /// degrees moves two steps to BottomRight. At -90 degrees the normalized angle is 270, six
        /// steps, giving TopLeft.
        /// </summary>
        public ExhibitLocation GetLocationForMainRotation(int rotationDegrees)
        {
            // Clockwise order of the locations around the frame, one step per 45 degrees
            List<ExhibitLocation> clockwiseLocations = new List<ExhibitLocation>
            {
                ExhibitLocation.TopRight,
                ExhibitLocation.RightMiddle,
                ExhibitLocation.BottomRight,
                ExhibitLocation.BottomCenter,
                ExhibitLocation.BottomLeft,
                ExhibitLocation.LeftMiddle,
                ExhibitLocation.TopLeft,
                ExhibitLocation.TopCenter
            };
            // Normalizes negative and large angles into 0..359 before dividing, and integer
            // division drops any remainder: 100 degrees gives 2 steps, while -45 becomes 315 and
            // so 7 steps.
            int steps = (rotationDegrees % 360 + 360) % 360 / 45;
            // If Location is not in the list, IndexOf returns -1, and with no steps the index is
            // -1, which throws; callers should keep Location among the eight listed values.
            int index = (clockwiseLocations.IndexOf(Location) + steps) % clockwiseLocations.Count;
            return clockwiseLocations[index];
        }

        /// <summary>
        /// Width of the sticker in pixels; GetStickerSize derives the height from the template's
        /// aspect ratio.
        /// </summary>
        [JsonPropertyName("size")]
        public double Size
        {
            get => _size;
            set => SetProperty(ref _size, value, nameof(Size));
        }

        /// <summary>
        /// Limited to 0..1, so 1.5 is stored as 1 and -0.2 as 0. DrawStickerOnCanvas uses it both
        /// as the template's draw opacity and as the caption's alpha.
        /// </summary>
        [JsonPropertyName("opacity")]
        public double Opacity
        {
            get => _opacity;
            set
            {
                if (value < 0d)
                {
                    value = 0d;
                }
                if (value > 1d)
                {
                    value = 1d;
                }
                SetProperty(ref _opacity, value, nameof(Opacity));
            }
        }

        /// <summary>
        /// Gap in pixels between the sticker and the frame edges it is placed against; an axis on
        /// which the sticker is centered ignores it.
        /// </summary>
        [JsonPropertyName("offset")]
        public double Offset
        {
            get => _offset;
            set => SetProperty(ref _offset, value, nameof(Offset));
        }

        [JsonPropertyName("text")]
        public string Text
        {
            get => _text;
            set => SetProperty(ref _text, value, nameof(Text));
        }

        /// <summary>
        /// Caption height as a percentage of the sticker's height. Negative values are stored as 0,
        /// and 0 makes DrawStickerOnCanvas fall back to 10 percent.
        /// </summary>
        [JsonPropertyName("textFontSize")]
        public double TextFontSize
        {
            get => _textFontSize;
            set => SetProperty(ref _textFontSize, value < 0d ? 0d : value, nameof(TextFontSize));
        }

        /// <summary>
        /// Vertical position of the caption's center as a percentage of the sticker's height from
        /// its top, limited to 0..100; the default 72 puts it about three quarters down.
        /// </summary>
        [JsonPropertyName("textPosition")]
        public double TextPosition
        {
            get => _textPosition;
            set => SetProperty(ref _textPosition, Math.Clamp(value, 0d, 100d), nameof(TextPosition));
        }

        /// <summary>
        /// Relative template path for Style, using forward slashes; the same strings are the keys
        /// of the byte cache. Any style without a case yields an empty string, which IsAvailable
        /// and DrawStickerOnCanvas treat as having no template.
        /// </summary>
        public string AssetName
        {
            get
            {
                switch (Style)
                {
                    case ExhibitStyle.Exhibit:
                        return "Assets/exhibit_template.png";
                    case ExhibitStyle.GovernmentExhibit:
                        return "Assets/government_exhibit_template.png";
                    case ExhibitStyle.StatesExhibit:
                        return "Assets/states_exhibit_template.png";
                    case ExhibitStyle.PlaintiffExhibit:
                        return "Assets/plaintiff_exhibit_template.png";
                    case ExhibitStyle.DefendantsExhibit:
                        return "Assets/defendants_exhibit_template.png";
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Returns the sticker's pixel size with Size as the width, truncating both values to whole
        /// pixels. With Size 300 and the 664x417 template, the height is 300 * 417 / 664 = 188.4,
        /// so the result is 300x188.
        /// </summary>
        public System.Drawing.Size GetStickerSize()
        {
            System.Drawing.Size templateSize;
            // GovernmentExhibit and StatesExhibit use a 796x500 template; every other case,
            // including the default, uses 664x417.
            switch (Style)
            {
                case ExhibitStyle.Exhibit:
                    templateSize = new System.Drawing.Size(664, 417);
                    break;
                case ExhibitStyle.GovernmentExhibit:
                    templateSize = new System.Drawing.Size(796, 500);
                    break;
                case ExhibitStyle.StatesExhibit:
                    templateSize = new System.Drawing.Size(796, 500);
                    break;
                case ExhibitStyle.PlaintiffExhibit:
                    templateSize = new System.Drawing.Size(664, 417);
                    break;
                case ExhibitStyle.DefendantsExhibit:
                    templateSize = new System.Drawing.Size(664, 417);
                    break;
                default:
                    templateSize = new System.Drawing.Size(664, 417);
                    break;
            }
            // Keep the template's aspect ratio with Size as the width
            return new System.Drawing.Size((int)Size, (int)(Size * templateSize.Height / templateSize.Width));
        }

        /// <summary>
        /// Returns a fixed value per style: 150 for GovernmentExhibit and StatesExhibit, and 137.61
        /// for every other style and for the default case.
        /// </summary>
        public float BottomMarginForText()
        {
            switch (Style)
            {
                case ExhibitStyle.Exhibit:
                    return 137.61f;
                case ExhibitStyle.GovernmentExhibit:
                    return 150f;
                case ExhibitStyle.StatesExhibit:
                    return 150f;
                case ExhibitStyle.PlaintiffExhibit:
                    return 137.61f;
                case ExhibitStyle.DefendantsExhibit:
                    return 137.61f;
                default:
                    return 137.61f;
            }
        }

        /// <summary>
        /// True only when Style maps to a template path; it does not check that the file exists.
        /// </summary>
        public bool IsAvailable()
        {
            return !string.IsNullOrEmpty(AssetName);
        }

        /// <summary>
        /// Reads all five templates into the shared cache on a thread-pool task and returns at once
        /// without awaiting it. Each file is handled on its own, so a missing or unreadable file is
        /// skipped and the rest still load. Anything not cached here is read later by
        /// LoadExhibitStickerBitmap.
        /// </summary>
        public static void PreloadAssets()
        {
            Task.Run(() =>
            {
                foreach (string assetRelPath in new string[]
                {
                    "Assets/exhibit_template.png",
                    "Assets/government_exhibit_template.png",
                    "Assets/states_exhibit_template.png",
                    "Assets/plaintiff_exhibit_template.png",
                    "Assets/defendants_exhibit_template.png"
                })
                {
                    try
                    {
                        // Converts the forward-slash relative path to the platform separator and
                        // resolves it against the app's base directory.
                        string fullPath = Path.Combine(AppContext.BaseDirectory, assetRelPath.Replace('/', Path.DirectorySeparatorChar));
                        if (File.Exists(fullPath))
                        {
                            byte[] bytes = File.ReadAllBytes(fullPath);
                            // The lock guards the dictionary against a concurrent render thread,
                            // and the file is read outside it so lookups are not held up by disk
                            // access.
                            lock (_assetCacheLock)
                            {
                                _assetBytesCache[assetRelPath] = bytes;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        /// <summary>
        /// Builds a new CanvasBitmap on the given device from cached bytes, reading and caching the
        /// file on a miss. Only the bytes are cached, so every call decodes a fresh bitmap that the
        /// caller must dispose. Returns null when the file is missing or when reading or decoding
        /// throws.
        /// </summary>
        private CanvasBitmap LoadExhibitStickerBitmap(ICanvasResourceCreator device, string assetRelPath)
        {
            try
            {
                byte[] bytes = null;
                lock (_assetCacheLock)
                {
                    _assetBytesCache.TryGetValue(assetRelPath, out bytes);
                }

                if (bytes == null)
                {
                    string fullPath = Path.Combine(AppContext.BaseDirectory, assetRelPath.Replace('/', Path.DirectorySeparatorChar));
                    if (!File.Exists(fullPath))
                    {
                        return null;
                    }
                    bytes = File.ReadAllBytes(fullPath);
                    // If two threads miss at once, both may read the file; the second write just
                    // replaces the entry with the same content.
                    lock (_assetCacheLock)
                    {
                        _assetBytesCache[assetRelPath] = bytes;
                    }
                }

                using (MemoryStream memoryStream = new MemoryStream(bytes))
                using (IRandomAccessStream randomAccessStream = memoryStream.AsRandomAccessStream())
                {
                    // Blocks on the asynchronous decode, so the streams stay open until it
                    // finishes and are disposed only afterwards.
                    return CanvasBitmap.LoadAsync(device, randomAccessStream).GetAwaiter().GetResult();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Draws the sticker onto a transparent bitmap the size of the video frame, positioned by
        /// Location and Offset. Returns null when the template cannot be drawn. Failures while
        /// encoding or decoding the result are rethrown as InvalidOperationException.
        /// </summary>
        public CanvasBitmap CreatePreviewStickerImage(VideoInfo videoInfo)
        {
            CanvasDevice device = CanvasDevice.GetSharedDevice();
            System.Drawing.Size stickerSize = GetStickerSize();
            // The render target covers the whole video frame, so the result is a transparent
            // frame-sized overlay with the sticker at its placement. At 96 DPI one DIP is one
            // pixel, so the overlay has the frame's pixel size. It is freed on every return.
            using CanvasRenderTarget renderTarget = new CanvasRenderTarget(device, videoInfo.Width, videoInfo.Height, 96f);

            // The drawing session must be closed before the render target is saved, so saving
            // happens only after this block ends.
            using (CanvasDrawingSession session = renderTarget.CreateDrawingSession())
            {
                session.Clear(Color.FromArgb(0, 0, 0, 0));
                double left;
                double top;
                int videoWidth = videoInfo.Width;
                int videoHeight = videoInfo.Height;
                // With a 1920x1080 frame, a 300x188 sticker and Offset 8: TopRight gives left 1920
                // - 300 - 8 = 1612 and top 8. BottomCenter gives left (1920 - 300) / 2 = 810 and
                // top 1080 - 188 - 8 = 884. LeftMiddle gives left 8 and top 446. Unlisted values
                // fall back to TopRight.
                switch (Location)
                {
                    case ExhibitLocation.TopRight:
                        left = videoWidth - stickerSize.Width - Offset;
                        top = Offset;
                        break;
                    case ExhibitLocation.TopCenter:
                        left = (videoWidth - stickerSize.Width) / 2d;
                        top = Offset;
                        break;
                    case ExhibitLocation.TopLeft:
                        left = Offset;
                        top = Offset;
                        break;
                    case ExhibitLocation.BottomRight:
                        left = videoWidth - stickerSize.Width - Offset;
                        top = videoHeight - stickerSize.Height - Offset;
                        break;
                    case ExhibitLocation.BottomCenter:
                        left = (videoWidth - stickerSize.Width) / 2d;
                        top = videoHeight - stickerSize.Height - Offset;
                        break;
                    case ExhibitLocation.BottomLeft:
                        left = Offset;
                        top = videoHeight - stickerSize.Height - Offset;
                        break;
                    case ExhibitLocation.LeftMiddle:
                        left = Offset;
                        top = (videoHeight - stickerSize.Height) / 2d;
                        break;
                    case ExhibitLocation.RightMiddle:
                        left = videoWidth - stickerSize.Width - Offset;
                        top = (videoHeight - stickerSize.Height) / 2d;
                        break;
                    default:
                        left = videoWidth - stickerSize.Width - Offset;
                        top = Offset;
                        break;
                }
                // A sticker wider or taller than the frame would get a negative position, so it is
                // pinned to the top or left edge and overflows right or down instead.
                if (left < 0d)
                {
                    left = 0d;
                }
                if (top < 0d)
                {
                    top = 0d;
                }
                Rect destRect = new Rect(left, top, stickerSize.Width, stickerSize.Height);
                // Ratio 1 draws at the computed rectangle as it is.
                if (!DrawStickerOnCanvas(device, session, destRect, 1f))
                {
                    return null;
                }
            }

            try
            {
                using (InMemoryRandomAccessStream stream = new InMemoryRandomAccessStream())
                {
                    // Round-trips through PNG so the returned bitmap does not depend on the render
                    // target, which is disposed on leaving the method. The stream is rewound
                    // because saving leaves its position at the end.
                    renderTarget.SaveAsync(stream, CanvasBitmapFileFormat.Png).GetAwaiter().GetResult();
                    stream.Seek(0ul);
                    return CanvasBitmap.LoadAsync(device, stream).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed creating preview sticker bitmap", ex);
            }
        }

        /// <summary>
        /// Renders the sticker alone, with no frame around it, into a uniquely named PNG in the
        /// temp folder and returns its path. Returns null before any file is created when drawing
        /// fails. The file stays on disk until it is removed, for example by DeleteTempSticker.
        /// </summary>
        public string CreateTempPathForSticker()
        {
            CanvasDevice device = CanvasDevice.GetSharedDevice();
            System.Drawing.Size stickerSize = GetStickerSize();
            // At 96 DPI one DIP is one pixel, so the PNG has the sticker's size in pixels.
            using CanvasRenderTarget renderTarget = new CanvasRenderTarget(device, stickerSize.Width, stickerSize.Height, 96f);

            using (CanvasDrawingSession session = renderTarget.CreateDrawingSession())
            {
                session.Clear(Color.FromArgb(0, 0, 0, 0));
                Rect destRect = new Rect(0f, 0f, stickerSize.Width, stickerSize.Height);
                if (!DrawStickerOnCanvas(device, session, destRect, 1f))
                {
                    return null;
                }
            }

            // A new GUID in N format, 32 hex digits, keeps concurrent calls from writing to the
            // same file.
            string tempPath = Path.Combine(Path.GetTempPath(), $"sticker_{Guid.NewGuid():N}.png");
            using (FileStream fileStream = File.Open(tempPath, FileMode.Create))
            {
                renderTarget.SaveAsync(fileStream.AsRandomAccessStream(), CanvasBitmapFileFormat.Png).GetAwaiter().GetResult();
            }
            return tempPath;
        }

        /// <summary>
        /// Draws the template scaled by ratio into destRect, then the caption over it. Returns
        /// false instead of throwing when the template is missing, cannot be loaded, or any drawing
        /// step throws. A ratio more than 1.01 renders offscreen at the unscaled size and stretches
        /// the result; any other ratio, including one below 1, draws directly. For example, ratio 2
        /// with a 300x188 rectangle at (10, 10) draws a 600x376 image at (20, 20).
        /// </summary>
        public bool DrawStickerOnCanvas(ICanvasResourceCreator device, CanvasDrawingSession ds, Rect destRect, float ratio)
        {
            string assetName = AssetName;
            if (string.IsNullOrEmpty(assetName))
            {
                return false;
            }

            try
            {
                // Both position and size are scaled, so the incoming rectangle is taken to be in
                // unscaled coordinates.
                destRect = new Rect(destRect.X * ratio, destRect.Y * ratio, destRect.Width * ratio, destRect.Height * ratio);

                if (ratio - 1f > 0.01f)
                {
                    // Render at the unscaled size first, then draw the result scaled up
                    double unscaledWidth = destRect.Width / ratio;
                    double unscaledHeight = destRect.Height / ratio;
                    try
                    {
                        // Disposed in the finally below on every path, including the early false
                        // return.
                        CanvasRenderTarget offscreen = new CanvasRenderTarget(device, (float)unscaledWidth, (float)unscaledHeight, 96f);
                        try
                        {
                            using (CanvasDrawingSession offscreenSession = offscreen.CreateDrawingSession())
                            {
                                // The nested call passes ratio 1, so it takes the direct path and
                                // cannot recurse again; its failure is this call's failure. It
                                // applies Opacity, so the result is drawn here at full opacity.
                                if (!DrawStickerOnCanvas(device, offscreenSession, new Rect(0d, 0d, unscaledWidth, unscaledHeight), 1f))
                                {
                                    return false;
                                }
                            }
                            Rect sourceRect = new Rect(0f, 0f, offscreen.SizeInPixels.Width, offscreen.SizeInPixels.Height);
                            // HighQualityCubic smooths the stretch from the offscreen size up to
                            // the scaled rectangle.
                            ds.DrawImage(offscreen, destRect, sourceRect, 1f, CanvasImageInterpolation.HighQualityCubic);
                        }
                        finally
                        {
                            try
                            {
                                offscreen.Dispose();
                            }
                            catch
                            {
                            }
                        }
                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }

                // Direct path: loads a fresh bitmap, draws it, and disposes it straight after.
                CanvasBitmap bitmap = LoadExhibitStickerBitmap(device, assetName);
                if (bitmap == null)
                {
                    return false;
                }

                try
                {
                    // The whole template image is the source, so it is stretched to destRect
                    // whatever its own pixel size.
                    Rect sourceRect = new Rect(0f, 0f, bitmap.SizeInPixels.Width, bitmap.SizeInPixels.Height);
                    ds.DrawImage(bitmap, destRect, sourceRect, (float)Opacity, CanvasImageInterpolation.HighQualityCubic);
                }
                finally
                {
                    try
                    {
                        bitmap.Dispose();
                    }
                    catch
                    {
                    }
                }

                string text = Text;
                if (!string.IsNullOrEmpty(text))
                {
                    // The caption size follows the drawn height. TextFontSize 10 on a sticker 188
                    // pixels high gives 18.8, and the 10 percent fallback gives the same; either
                    // way the size never drops below 6.
                    float fontSize = TextFontSize > 0d
                        ? (float)Math.Max(6d, destRect.Height * (TextFontSize / 100d))
                        : (float)Math.Max(6d, destRect.Height * 0.1);
                    // NoWrap keeps the caption on one line, so long text can run past the
                    // sticker's sides.
                    CanvasTextFormat textFormat = new CanvasTextFormat
                    {
                        FontSize = fontSize,
                        HorizontalAlignment = CanvasHorizontalAlignment.Center,
                        VerticalAlignment = CanvasVerticalAlignment.Center,
                        WordWrapping = CanvasWordWrapping.NoWrap,
                        FontWeight = Microsoft.UI.Text.FontWeights.Bold
                    };
                    // The caption's alpha follows Opacity: 0.5 gives Math.Round(127.5), which
                    // rounds to the even value 128.
                    Color textColor = Color.FromArgb((byte)Math.Round(255 * Opacity), 33, 30, 28);
                    // Center alignment makes this point the caption's center. With TextPosition 72
                    // on a sticker 188 high at y 0, textY is 135.36.
                    float textX = (float)(destRect.X + destRect.Width / 2d);
                    float textY = (float)(destRect.Y + destRect.Height * (TextPosition / 100d));
                    ds.DrawText(text, textX, textY, textColor, textFormat);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Does nothing for a null, empty or whitespace path or for a file that is already gone,
        /// and ignores any error raised while deleting.
        /// </summary>
        public void DeleteTempSticker(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Copies the eight settings into a new sticker. The constructor first applies the stored
        /// defaults, which the initializer then overrides; PropertyChanged subscribers are not
        /// carried over.
        /// </summary>
        public ExhibitSticker Clone()
        {
            return new ExhibitSticker
            {
                Style = Style,
                Location = Location,
                Size = Size,
                Opacity = Opacity,
                Offset = Offset,
                Text = Text,
                TextFontSize = TextFontSize,
                TextPosition = TextPosition
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Stores the value and raises PropertyChanged only when it differs under the type's
        /// default equality, and returns whether it changed.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Template file bytes keyed by relative asset path, shared by every instance and thread;
        /// entries are only ever added.
        /// </summary>
        private static readonly Dictionary<string, byte[]> _assetBytesCache = new Dictionary<string, byte[]>();
        /// <summary>
        /// Guards every read and write of _assetBytesCache, since PreloadAssets fills it from a
        /// background task.
        /// </summary>
        private static readonly object _assetCacheLock = new object();
    }

    /// <summary>
    /// A per-segment sticker: the base settings plus an Enabled flag.
    /// </summary>
    public class SegmentExhibitSticker : ExhibitSticker
    {
        private bool _enabled;

        [JsonPropertyName("enabled")]
        public bool Enabled
        {
            get => _enabled;
            set => SetProperty(ref _enabled, value, nameof(Enabled));
        }

        /// <summary>
        /// Starts enabled and takes all settings from baseSticker, which must not be null. The base
        /// constructor's defaults run first and are then overwritten.
        /// </summary>
        public SegmentExhibitSticker(ExhibitSticker baseSticker)
        {
            Enabled = true;
            LoadFromBaseSticker(baseSticker);
        }

        /// <summary>
        /// Copies Enabled as well as the settings, unlike the ExhibitSticker overload.
        /// </summary>
        public SegmentExhibitSticker(SegmentExhibitSticker baseSticker)
        {
            Enabled = baseSticker.Enabled;
            LoadFromBaseSticker(baseSticker);
        }

        /// <summary>
        /// Starts disabled, with the defaults the base constructor applies.
        /// </summary>
        public SegmentExhibitSticker()
        {
            Enabled = false;
        }

        /// <summary>
        /// Copies the eight shared settings but not Enabled; each assignment raises PropertyChanged
        /// only when its value changes.
        /// </summary>
        public void LoadFromBaseSticker(ExhibitSticker baseSticker)
        {
            Style = baseSticker.Style;
            Location = baseSticker.Location;
            Size = baseSticker.Size;
            Opacity = baseSticker.Opacity;
            Offset = baseSticker.Offset;
            Text = baseSticker.Text;
            TextFontSize = baseSticker.TextFontSize;
            TextPosition = baseSticker.TextPosition;
        }
    }
}
