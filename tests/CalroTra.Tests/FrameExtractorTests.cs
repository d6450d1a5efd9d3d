/*
 * Runs FrameExtractor.ExtractAsync against the real ffmpeg on the shared test clip and checks the
 * still it writes: its file name and size, whether the LUT is applied, that extraction works under
 * a culture with a decimal comma, and that a failed run throws with ffmpeg's own error text.
 */
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using CalroTra.Services;
using SkiaSharp;
using Xunit;

namespace CalroTra.Tests;

public class FrameExtractorTests
{
    [Fact]
    public async Task ExtractsTheFrameWithTheLutOnlyWhenActive()
    {
        // A LUT that turns every colour pure red.
        string lut = Path.Combine(Path.GetTempPath(), "calrotra-red-" + Path.GetRandomFileName() + ".cube");
        // LUT_3D_SIZE 2 calls for 2×2×2 = 8 table rows, so eight identical "1 0 0" rows map every
        // input colour to red.
        File.WriteAllText(lut, "LUT_3D_SIZE 2\n" + string.Concat(System.Linq.Enumerable.Repeat("1 0 0\n", 8)));
        try
        {
            string withLut = await FrameExtractor.ExtractAsync("ffmpeg", TestMedia.Clip, 1.5, 24, lut, true);
            Assert.Equal(FrameExtractor.DefaultFileName(1.5, 24), Path.GetFileName(withLut));
            using (var bitmap = SKBitmap.Decode(withLut))
            {
                Assert.Equal((TestMedia.Width, TestMedia.Height), (bitmap.Width, bitmap.Height));
                Assert.All(new[] { bitmap.GetPixel(5, 5), bitmap.GetPixel(40, 30) }, c => Assert.True(c.Red > 200 && c.Green < 60 && c.Blue < 60, c.ToString()));
            }

            // Same LUT file but the flag is false, so some pixel must still be strongly green or
            // blue, showing the LUT was not applied.
            string without = await FrameExtractor.ExtractAsync("ffmpeg", TestMedia.Clip, 1.5, 24, lut, false);
            using (var bitmap = SKBitmap.Decode(without))
                Assert.Contains(bitmap.Pixels, c => c.Green > 200 || c.Blue > 200);
        }
        finally
        {
            File.Delete(lut);
        }
    }

    [Fact]
    public async Task ExtractsUnderACultureWithADecimalComma()
    {
        var culture = CultureInfo.CurrentCulture;
        // Under de-DE, 1.5 formats as "1,5", so this passes only if the seconds reach ffmpeg in a
        // form it accepts.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            string path = await FrameExtractor.ExtractAsync("ffmpeg", TestMedia.Clip, 1.5, 24, "", false);
            Assert.True(File.Exists(path));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task ThrowsWithFfmpegsMessageForAMissingVideo()
    {
        var error = await Assert.ThrowsAnyAsync<System.Exception>(
            () => FrameExtractor.ExtractAsync("ffmpeg", "/nonexistent/clip.mp4", 1, 24, "", false));

        Assert.Contains("No such file or directory", error.Message);
    }
}
