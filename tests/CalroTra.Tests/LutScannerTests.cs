/*
 * Builds a temporary LUT tree and checks LutScanner.Scan: a missing folder is skipped, only .cube
 * files are found, each entry is named by its file name without extension, and its group is the
 * first subfolder under the root or, for files in the root itself, the root's own folder name.
 */
using System.IO;
using System.Linq;
using CalroTra.Services;
using Xunit;

namespace CalroTra.Tests;

public class LutScannerTests
{
    [Fact]
    public void NamesEachLutByItsFirstSubfolderOrTheRoot()
    {
        string root = Path.Combine(Path.GetTempPath(), "calrotra-luts-" + Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(root, "Film", "Warm"));
        File.WriteAllText(Path.Combine(root, "Film", "Warm", "a.cube"), "");
        File.WriteAllText(Path.Combine(root, "b.cube"), "");
        File.WriteAllText(Path.Combine(root, "notes.txt"), "");
        try
        {
            var luts = LutScanner.Scan(new[] { Path.Combine(root, "missing"), root })
                .OrderBy(l => l.Name).ToList();

            Assert.Equal(2, luts.Count);
            Assert.Equal(new LutFileEntry("a", Path.Combine(root, "Film", "Warm", "a.cube"), "Film"), luts[0]);
            Assert.Equal(new LutFileEntry("b", Path.Combine(root, "b.cube"), Path.GetFileName(root)), luts[1]);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
