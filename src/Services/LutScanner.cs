/*
 * Collects every .cube file found recursively under the given folders into one flat list; folders
 * that don't exist are skipped. Each entry holds the file name without extension, the full path
 * and a group label.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CalroTra.Services;

internal record LutFileEntry(string Name, string FullPath, string Folder);

internal static class LutScanner
{
    public static List<LutFileEntry> Scan(string[] folders)
    {
        var result = new List<LutFileEntry>();

        foreach (string folder in folders)
        {
            if (!Directory.Exists(folder)) continue;
            var files = Directory.EnumerateFiles(folder, "*.cube", SearchOption.AllDirectories);
            foreach (string filePath in files)
            {
                string rel = Path.GetRelativePath(folder, filePath);
                string[] parts = rel.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
                // For example, folder C:\Luts with file Film\Warm.cube gets the label Film, and
                // deeper nesting still uses the top subfolder. A file directly in C:\Luts gets
                // Luts.
                string relFolder = parts.Length > 1 ? parts[0] : Path.GetFileName(folder);
                string name = Path.GetFileNameWithoutExtension(filePath);

                result.Add(new LutFileEntry(name, filePath, relFolder));
            }
        }

        return result;
    }
}
