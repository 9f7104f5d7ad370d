using FFmpeg.AutoGen;
using System;
using System.Threading.Tasks;
using Windows.Storage;
using System.Linq;

namespace AudioVideoEditor.Services
{
    public partial class WaveformGenerator
    {
        private const int SAMPLE_RATE = 44100;
        private const int SAMPLES_PER_PIXEL = 512;

        public static Task<float[]> GenerateWaveformDataAsync(string videoPath, int width)
        {
            return Task.Run(() => GenerateWaveformData(videoPath, width));
        }

        private static float[] GenerateWaveformFromSamples(float[] samples, int targetWidth)
        {
            if (samples.Length == 0) return new float[targetWidth];

            float[] waveform = new float[targetWidth];
            // Integer division drops the remainder, so trailing samples beyond samplesPerPixel *
            // targetWidth are ignored; with fewer samples than pixels, each pixel takes one sample
            // and the pixels past the end stay 0.
            int samplesPerPixel = Math.Max(1, samples.Length / targetWidth);

            for (int i = 0; i < targetWidth; i++)
            {
                int start = i * samplesPerPixel;
                int end = Math.Min(start + samplesPerPixel, samples.Length);

                // Only positive peaks count, since max starts at 0 and samples are compared
                // without taking the absolute value.
                float max = 0;
                for (int j = start; j < end; j++)
                {
                    if (samples[j] > max) max = samples[j];
                }
                waveform[i] = max;
            }

            // Normalize
            float maxVal = 0;
            for (int i = 0; i < waveform.Length; i++)
                if (waveform[i] > maxVal) maxVal = waveform[i];

            // An all-zero or all-negative input leaves maxVal at 0, and the waveform is returned
            // unscaled as zeros.
            if (maxVal > 0)
            {
                // Scaling by 1 / maxVal maps the largest peak to 1; Min guards against float
                // rounding pushing a value slightly above 1.
                float scale = 1.0f / maxVal;
                for (int i = 0; i < waveform.Length; i++)
                    waveform[i] = Math.Min(1f, waveform[i] * scale);
            }

            return waveform;
        }
    }
}
