/*
 * Runs StillFilters.Apply on one-row bitmaps and checks exact pixel values for each
 * AdjustmentParams field on its own: defaults copy the image into a new bitmap without touching
 * the source, each tone rule changes only its part of the range, saturation and temperature act
 * across channels, and sharpness boosts edges but leaves flat areas unchanged.
 */
using System.Linq;
using CalroTra.Imaging;
using SkiaSharp;
using Xunit;

namespace CalroTra.Tests;

public class StillFiltersTests
{
    /// <summary>One row of opaque pixels, as a decoded JPEG has.</summary>
    private static SKBitmap Row(params SKColor[] colors)
    {
        var bitmap = new SKBitmap(colors.Length, 1);
        for (int x = 0; x < colors.Length; x++) bitmap.SetPixel(x, 0, colors[x]);
        return bitmap;
    }

    private static SKBitmap Grays(params byte[] values) => Row(values.Select(v => new SKColor(v, v, v)).ToArray());

    /// <summary>The red value of each pixel after applying p.</summary>
    private static byte[] Reds(SKBitmap source, AdjustmentParams p)
    {
        using var result = StillFilters.Apply(source, p);
        return Enumerable.Range(0, result.Width).Select(x => result.GetPixel(x, 0).Red).ToArray();
    }

    [Fact]
    public void DefaultsGiveAnEqualSeparateBitmapAndLeaveTheSourceAlone()
    {
        var colors = new[] { new SKColor(0, 0, 0), new SKColor(12, 130, 250), new SKColor(255, 255, 255), new SKColor(200, 60, 90) };
        using var source = Row(colors);

        // A filtered render first, so a filter that wrote into its source would show below.
        StillFilters.Apply(source, new AdjustmentParams { Exposure = 1, Sharpness = 1 }).Dispose();
        using var plain = StillFilters.Apply(source, new AdjustmentParams());

        Assert.NotSame(source, plain);
        Assert.Equal(colors, plain.Pixels);
        Assert.Equal(colors, source.Pixels);
    }

    [Fact]
    public void ToneRulesMoveOnlyTheirValues()
    {
        using var grays = Grays(64, 96, 100, 128, 200, 250);

        // Exposure 1 doubles each level and clips at 255, e.g. 128 → 256 → 255.
        Assert.Equal(new byte[] { 128, 192, 200, 255, 255, 255 }, Reds(grays, new AdjustmentParams { Exposure = 1 }));
        // Contrast 2 doubles the distance from 128: 100 → 128 − 56 = 72, and 200 → 272 → 255.
        Assert.Equal(new byte[] { 0, 64, 72, 128, 255, 255 }, Reds(grays, new AdjustmentParams { Contrast = 2 }));
        // Highlight 0.5 leaves levels up to 128 alone and halves the distance above it: 200 → 164,
        // 250 → 189.
        Assert.Equal(new byte[] { 64, 96, 100, 128, 164, 189 }, Reds(grays, new AdjustmentParams { Highlight = 0.5 }));
        // Shadow 1 lifts everything below 128 to 128, while Shadow −1 on the next line doubles the
        // distance below 128 instead (100 → 72); neither moves 200 or 250.
        Assert.Equal(new byte[] { 128, 128, 128, 128, 200, 250 }, Reds(grays, new AdjustmentParams { Shadow = 1 }));
        Assert.Equal(new byte[] { 0, 64, 72, 128, 200, 250 }, Reds(grays, new AdjustmentParams { Shadow = -1 }));
    }

    [Fact]
    public void ColourRulesWorkAcrossChannels()
    {
        using var source = Row(new SKColor(200, 50, 100), new SKColor(128, 128, 128));

        using var gray = StillFilters.Apply(source, new AdjustmentParams { Saturation = 0 });
        var c = gray.GetPixel(0, 0);
        Assert.True(c.Red == c.Green && c.Green == c.Blue, c.ToString());

        using var warm = StillFilters.Apply(source, new AdjustmentParams { Temperature = 9000 });
        // Temperature 9000 moves mid-gray 32 up in red and 32 down in blue, leaving green.
        Assert.Equal(new SKColor(160, 128, 96), warm.GetPixel(1, 0));
    }

    [Fact]
    public void SharpnessRaisesAnEdgeAndKeepsAFlatImage()
    {
        var p = new AdjustmentParams { Sharpness = 1 };

        var edge = Reds(Grays(50, 50, 200, 200), p);
        // Sharpening must undershoot the dark side of the edge and overshoot the bright side.
        Assert.True(edge[1] < 50 && edge[2] > 200, string.Join(",", edge));
        Assert.Equal(new byte[] { 90, 90, 90 }, Reds(Grays(90, 90, 90), p));
    }
}
