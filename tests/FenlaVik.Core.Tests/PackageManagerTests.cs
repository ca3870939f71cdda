/*
 * Checks how PackageManager finds legacy files in folders and zips, how it backs up an original
 * and how it zips an output folder, each inside a TempDir.
 */
using System.IO.Compression;
using FenlaVik.Core.Packaging;

namespace FenlaVik.Core.Tests;

public class PackageManagerTests
{
    /// <summary>
    /// Extensions match regardless of case, as b.XLSX shows, and the array is already in the
    /// case-insensitive order that the discovery test compares against.
    /// </summary>
    private static readonly string[] Legacy = { "a.xls", "b.XLSX", "c.xlsm", "d.mdb", "e.accdb", "f.accdr" };

    [Fact]
    public void DiscoverFiles_finds_the_six_extensions_in_a_folder_and_skips_backups()
    {
        using var dir = new TempDir();
        Directory.CreateDirectory(dir.File("sub"));
        Directory.CreateDirectory(dir.File(PackageManager.BackupDirName));
        foreach (var name in Legacy.Concat(new[] { "notes.txt", "g.csv" }))
            File.WriteAllText(dir.File("sub/" + name), "");
        // A file in the backup folder must not be found again, and notes.txt and g.csv fall
        // outside the six extensions.
        File.WriteAllText(dir.File(PackageManager.BackupDirName + "/old.xls"), "");

        var found = new PackageManager().DiscoverFiles(dir.Path);

        Assert.Equal(Legacy, found.Select(Path.GetFileName).Order(StringComparer.OrdinalIgnoreCase));
    }

    [Fact]
    public void DiscoverFiles_extracts_a_zip_to_a_temp_folder_that_cleanup_removes()
    {
        using var dir = new TempDir();
        var zip = dir.WriteZip("in.zip", ("x/book.xls", ""), ("db.mdb", ""), ("readme.md", ""),
            ($"{PackageManager.BackupDirName}/book.xls", ""));
        var manager = new PackageManager();

        var found = manager.DiscoverFiles(zip);

        Assert.Equal(new[] { "book.xls", "db.mdb" }, found.Select(Path.GetFileName).Order());
        // db.mdb sits at the zip's root, so its folder is the extraction folder itself, while
        // book.xls lies one level down in x.
        var tempDir = Path.GetDirectoryName(found.Single(f => f.EndsWith("db.mdb")))!;
        Assert.StartsWith(Path.GetTempPath(), tempDir);
        manager.CleanupTempDirectories();
        Assert.False(Directory.Exists(tempDir));
    }

    [Fact]
    public void PreserveOriginal_copies_beside_the_source_and_CreateOutputZip_replaces_an_older_zip()
    {
        using var dir = new TempDir();
        var source = dir.File("book.xls");
        File.WriteAllText(source, "original");
        var manager = new PackageManager();

        var backup = manager.PreserveOriginal(source);

        Assert.Equal(dir.File(PackageManager.BackupDirName + "/book.xls"), backup);
        Assert.Equal("original", File.ReadAllText(backup));
        // PreserveOriginal only copies, so the source stays where it was.
        Assert.True(File.Exists(source));

        var output = dir.File("out");
        manager.InitializeOutputPackage(output);
        // Text in <output>.zip is not a valid archive, so the entry check below passes only on a
        // zip written anew at the returned path.
        File.WriteAllText(output + ".zip", "stale");
        File.WriteAllText(Path.Combine(output, "result.xlsx"), "");

        var zipPath = manager.CreateOutputZip(output);

        using var zip = ZipFile.OpenRead(zipPath);
        Assert.Contains(zip.Entries, e => e.FullName == "result.xlsx");
    }
}
