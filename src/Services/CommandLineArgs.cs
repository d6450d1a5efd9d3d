/*
 * Turns the argument array into four optional settings by scanning for known flags, each of which
 * takes the next argument as its value. Unknown arguments are skipped, a repeated flag keeps its
 * last value, and the original path falls back to the file path.
 */
using System;

namespace CalroTra.Services
{
    public class CommandLineArgs
    {
        public string? FilePath { get; private set;  }
        public string? OriginalPath { get; private set; }  // 元動画パス（--original-path）
        public string? LutPath { get; private set; }       // 初期LUTパス（--lut）
        public string[] LutFolders { get; private set; } = Array.Empty<string>();

        public static CommandLineArgs Parse(string[] args)
        {
            var result = new CommandLineArgs();

            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--file":
                        // A flag in last position has no value to take and is ignored. The ++i
                        // consumes the value so it is not read again as a flag.
                        if (i + 1 < args.Length) result.FilePath = args[++i];
                        break;
                    case "--lut":
                        if (i + 1 < args.Length) result.LutPath = args[++i];
                        break;
                    case "--original-path":
                        if (i + 1 < args.Length) result.OriginalPath = args[++i];
                        break;
                    case "--lut-folders":
                        // Example: "a|b||c" gives the three folders a, b and c, because empty
                        // pieces are dropped.
                        if (i + 1 < args.Length) result.LutFolders = args[++i].Split('|', StringSplitOptions.RemoveEmptyEntries);
                        break;
                }
            }

            // OriginalPathが指定されていなければFilePathを使う
            result.OriginalPath ??= result.FilePath;

            return result;
        }
    }
}
