/*
 * Encodes a raw BGRA frame to a JPEG file through the WinRT storage and imaging APIs. The path is
 * split into a folder, which is opened by path, and a file name, which is created or overwritten.
 * The pixel buffer then goes to a JPEG encoder and is flushed, and every failure comes back as
 * false instead of an exception.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace AudioVideoEditor.Services
{
    public static class JpegHelper
    {
        /// <summary>
        /// Save BGRA frame data as JPEG file
        /// </summary>
        public static async Task<bool> SaveFrameAsJpegAsync(
            byte[] frameData,
            int width,
            int height,
            string outputPath,
            int quality = 90,
            TimeSpan? position = null)
        {
            try
            {
                // Split path into folder and file name
                var dir = System.IO.Path.GetDirectoryName(outputPath);
                var fileName = System.IO.Path.GetFileName(outputPath);
                
                // A bare name such as "frame.jpg" has an empty directory part and is rejected
                // here, as is a root path with no file name.
                if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(fileName))
                    return false;

                var folder = await StorageFolder.GetFolderFromPathAsync(dir);
                var file = await folder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);

                // Quality is divided by 100, so the default 90 becomes 0.9. frameData must hold
                // width × height × 4 bytes in B, G, R, A order, for example 8,294,400 bytes for
                // 1920 × 1080, and its alpha bytes are ignored.
                using (var stream = await file.OpenAsync(FileAccessMode.ReadWrite))
                {
                    // Create encoder; the JPEG quality is an encoding option, taken only here and
                    // only as a Single.
                    var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream,
                        new BitmapPropertySet
                        {
                            { "ImageQuality", new BitmapTypedValue(quality / 100f, PropertyType.Single) }
                        });
                    
                    // Set pixel data
                    encoder.SetPixelData(
                        BitmapPixelFormat.Bgra8,
                        BitmapAlphaMode.Ignore,
                        (uint)width,
                        (uint)height,
                        96, // DPI
                        96,
                        frameData);

                    // Flush and encode
                    await encoder.FlushAsync();
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
