/*
 * Checks that CommandLineArgs.Parse reads --file, --original-path, --lut and --lut-folders into
 * properties, splits the folder list on '|', skips anything it does not know, and makes
 * OriginalPath default to FilePath.
 */
using CalroTra.Services;
using Xunit;

namespace CalroTra.Tests;

public class CommandLineArgsTests
{
    [Fact]
    public void ParsesTheFourFlags()
    {
        var args = CommandLineArgs.Parse(new[]
        {
            "--file", "/v/proxy.mp4", "--original-path", "/v/orig.mov", "--lut", "/l/a.cube", "--lut-folders", "/l|/m"
        });

        Assert.Equal("/v/proxy.mp4", args.FilePath);
        Assert.Equal("/v/orig.mov", args.OriginalPath);
        Assert.Equal("/l/a.cube", args.LutPath);
        Assert.Equal(new[] { "/l", "/m" }, args.LutFolders);
    }

    [Fact]
    public void SkipsUnknownArgumentsAndIgnoresAFlagWithoutValue()
    {
        // "--verbose" and the stray "extra" are passed over, and the trailing "--lut" has no value
        // after it, so LutPath stays null.
        var args = CommandLineArgs.Parse(new[] { "--verbose", "--file", "/v/a.mp4", "extra", "--lut" });

        Assert.Equal("/v/a.mp4", args.FilePath);
        Assert.Null(args.LutPath);
    }

    [Fact]
    public void DropsEmptyLutFolderPiecesAndFallsBackToTheFile()
    {
        var args = CommandLineArgs.Parse(new[] { "--lut-folders", "a||b|", "--file", "/v/a.mp4" });

        Assert.Equal(new[] { "a", "b" }, args.LutFolders);
        Assert.Equal("/v/a.mp4", args.OriginalPath);
    }
}
