using System.Diagnostics;
using System.IO;

namespace CalroTra.Tests;

/// <summary>Media made with Debian's ffmpeg for the tests that play or extract frames.</summary>
internal static class TestMedia
{
    public const int Width = 64;
    public const int Height = 48;
    public const double Seconds = 2;

    /// <summary>A 2 s clip of ffmpeg's colour test pattern at 24 fps, made once a run.</summary>
    public static readonly string Clip = MakeClip();

    private static string MakeClip()
    {
        string path = Path.Combine(Path.GetTempPath(), "calrotra-test-" + Path.GetRandomFileName() + ".mp4");
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (string arg in new[] { "-y", "-f", "lavfi", "-i", $"testsrc=size={Width}x{Height}:rate=24:duration={Seconds}", "-pix_fmt", "yuv420p", path })
            psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        string stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new IOException(stderr);
        return path;
    }
}
