using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace CalroTra.Services;

internal static class FrameExtractor
{
    private static string EscapeFilterPathValue(string path)
    {
        // Backslashes must become slashes before the other two replacements, or the escape
        // backslashes added for quotes and colons would turn into slashes too. Example:
        // C:\luts\a.cube becomes C\:/luts/a.cube.
        return path.Replace("\\", "/").Replace("'", "\\'").Replace(":", "\\:");
    }
    public static async Task<string> ExtractAsync(
        string ffmpegPath,
        string videoPath,
        double timeSeconds,
        double fps,
        string lutPath,
        bool lutActive)
    {
        string tempDir = Path.GetTempPath();
        // The cast binds before the division, so whole seconds are used. Example: 125.5 s at 24
        // fps gives 2 m, 5 s and frame round(0.5 × 24) = 12, so the name is frame_02m05s12f.jpg.
        // DefaultFileName uses the same formula, so keep the two in step.
        int minutes = (int)timeSeconds / 60;
        int seconds = (int)timeSeconds % 60;
        int frames = (int)Math.Round((timeSeconds - Math.Floor(timeSeconds)) * fps);
        string fileName = $"frame_{minutes:D2}m{seconds:D2}s{frames:D2}f.jpg";
        string tempPath = Path.Combine(tempDir, fileName);

        // -ss comes before -i so it seeks the input instead of decoding up to the time. -y
        // overwrites an earlier extract with the same name. ffmpeg reads the time only with a
        // dot, so it is written in the invariant culture.
        var args = new List<string>
        {
            "-y", "-ss", timeSeconds.ToString("F6", CultureInfo.InvariantCulture), "-i", videoPath,
            "-map", "0:v:0", "-an", "-vframes", "1"
        };

        if (lutActive && !string.IsNullOrEmpty(lutPath))
        {
            string escaped = EscapeFilterPathValue(lutPath);
            args.AddRange(new[] { "-vf", $"lut3d=file='{escaped}'" });
        }

        args.AddRange(new[] { "-q:v", "2", tempPath });

        var psi = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        // ArgumentList passes each item as its own argument, so paths with spaces need no quoting.
        foreach (string arg in args)
            psi.ArgumentList.Add(arg);

        using var process = Process.Start(psi) ?? throw new Exception("Failed to start ffmpeg");

        // Read stderr concurrently to prevent deadlock if ffmpeg floods the pipe buffer
        Task<string> stderrTask = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(30000))
        {
            process.Kill();
            throw new Exception("ffmpeg timed out (30s)");
        }
        string stderr = await stderrTask;
        if (process.ExitCode != 0)
            throw new Exception($"ffmpeg failed (code={process.ExitCode}): {(stderr.Length > 300 ? stderr[^300..] : stderr)}");

        return tempPath;
    }

    /// <summary>Check if ffmpeg.exe exists at startup path.</summary>
    public static string? FindFfmpeg()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
        return File.Exists(path) ? path : null;
    }

    /// <summary>Default save filename: frame_{mm}m{ss}s{ff}f.jpg</summary>
    public static string DefaultFileName(double timeSeconds, double fps)
    {
        int minutes = (int)timeSeconds / 60;
        int seconds = (int)timeSeconds % 60;
        int frames = (int)Math.Round((timeSeconds - Math.Floor(timeSeconds)) * fps);
        return $"frame_{minutes:D2}m{seconds:D2}s{frames:D2}f.jpg";
    }
}
