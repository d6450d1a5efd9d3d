using System;
using SkiaSharp;

namespace CalroTra.Imaging;

/// <summary>
/// Applies the still editor's adjustments. The same call renders the preview and the saved JPEG,
/// so what is seen is what is saved.
/// </summary>
public static class StillFilters
{
    /// <summary>
    /// Returns a new bitmap of the source's size, which the caller disposes; the source is never
    /// changed. With the default parameters every pixel comes back as it was.
    /// </summary>
    public static SKBitmap Apply(SKBitmap source, AdjustmentParams p)
    {
        int width = source.Width;
        int height = source.Height;
        var result = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        // Reading into unpremultiplied BGRA lets any source format be handled alike, and keeps the
        // colour values apart from alpha, which is left as it is.
        using (var from = source.PeekPixels())
        using (var to = result.PeekPixels())
            from.ReadPixels(to);

        Span<byte> pixels = result.GetPixelSpan();
        double gain = Math.Pow(2, p.Exposure);
        // 6500 K is neutral; warmer settings raise red and lower blue by the same factor.
        double k = (p.Temperature - 6500) / 10000;
        for (int i = 0; i < pixels.Length; i += 4)
        {
            double b = Tone(pixels[i] / 255.0, gain, p);
            double g = Tone(pixels[i + 1] / 255.0, gain, p);
            double r = Tone(pixels[i + 2] / 255.0, gain, p);

            // Saturation scales each channel's distance from the pixel's Rec. 709 luma.
            double luma = 0.2126 * r + 0.7152 * g + 0.0722 * b;
            r = luma + (r - luma) * p.Saturation;
            g = luma + (g - luma) * p.Saturation;
            b = luma + (b - luma) * p.Saturation;

            pixels[i] = ToByte(b * (1 - k));
            pixels[i + 1] = ToByte(g);
            pixels[i + 2] = ToByte(r * (1 + k));
        }

        // With Sharpness 0 the unsharp mask below gives every value back, so it is skipped.
        if (p.Sharpness != 0)
            Sharpen(pixels, width, height, p.Sharpness);
        return result;
    }

    /// <summary>Exposure, brightness, contrast, highlight and shadow on one channel, in that order.</summary>
    private static double Tone(double c, double gain, AdjustmentParams p)
    {
        c *= gain;
        c += p.Brightness;
        c = (c - 0.5) * p.Contrast + 0.5;
        if (c > 0.5) c = 0.5 + (c - 0.5) * p.Highlight;
        if (c < 0.5) c += p.Shadow * (0.5 - c);
        return c;
    }

    /// <summary>
    /// Unsharp mask: each colour value moves away from the 3×3 box blur around it. Pixels past the
    /// border repeat the edge, so a flat image stays flat.
    /// </summary>
    private static void Sharpen(Span<byte> pixels, int width, int height, double amount)
    {
        // The blur reads the values before sharpening, not the ones already written.
        byte[] toned = pixels.ToArray();
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                for (int c = 0; c < 3; c++)
                {
                    int sum = 0;
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                            sum += toned[(Math.Clamp(y + dy, 0, height - 1) * width + Math.Clamp(x + dx, 0, width - 1)) * 4 + c];

                    int index = (y * width + x) * 4 + c;
                    double value = toned[index] / 255.0;
                    pixels[index] = ToByte(value + amount * (value - sum / (9 * 255.0)));
                }
            }
        }
    }

    private static byte ToByte(double c) => (byte)Math.Round(Math.Clamp(c, 0, 1) * 255);
}
