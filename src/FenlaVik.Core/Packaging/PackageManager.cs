/*
 * Handles the file side of a migration: it finds legacy Excel and Access files under a folder or
 * inside an extracted zip, and backs each one up beside itself. It also creates the reports
 * folder, zips the output, and deletes the temp extraction folders it created. The list of temp
 * folders lasts across calls until CleanupTempDirectories clears it.
 */
using System.IO.Compression;

namespace FenlaVik.Core.Packaging;

public class PackageManager
{
    /// <summary>
    /// Path.GetExtension includes the dot, so the entries include it too, and case is ignored.
    /// </summary>
    private static readonly HashSet<string> LegacyExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".xls", ".xlsx", ".xlsm",
            ".mdb", ".accdb", ".accdr"
        };

    public const string BackupDirName = "OLD_migration_files";

    private readonly List<string> _tempDirectories = new();

    public List<string> DiscoverFiles(string inputPath)
    {
        if (inputPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && File.Exists(inputPath))
        {
            var tempDir = Path.Combine(Path.GetTempPath(), "ll-extract-" + Guid.NewGuid());
            // Kept before extracting, so CleanupTempDirectories also removes a partly extracted
            // folder; a run that ends early leaves the folder behind.
            _tempDirectories.Add(tempDir);
            ZipFile.ExtractToDirectory(inputPath, tempDir);
            inputPath = tempDir;
        }

        // Searches all subfolders. Any path containing the backup folder name is skipped, so
        // earlier backups are not converted again.
        return Directory.GetFiles(inputPath, "*.*", SearchOption.AllDirectories)
            .Where(f => LegacyExtensions.Contains(Path.GetExtension(f)))
            .Where(f => !f.Contains(BackupDirName))
            .ToList();
    }

    public void CleanupTempDirectories()
    {
        foreach (var dir in _tempDirectories)
        {
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
            catch { }
        }
        _tempDirectories.Clear();
    }

    public void InitializeOutputPackage(string outputDirectory)
    {
        var reportsDir = Path.Combine(outputDirectory, "reports");
        Directory.CreateDirectory(reportsDir);
    }

    /// <summary>
    /// The backup goes into a folder beside the file and replaces any earlier backup with the same
    /// name.
    /// </summary>
    public string PreserveOriginal(string filePath)
    {
        var backupDir = Path.Combine(Path.GetDirectoryName(filePath)!, BackupDirName);
        Directory.CreateDirectory(backupDir);

        var destPath = Path.Combine(backupDir, Path.GetFileName(filePath));
        File.Copy(filePath, destPath, overwrite: true);
        return destPath;
    }

    public string CreateOutputZip(string outputDirectory)
    {
        // For "out/run" or "out/run/" this gives "out/run.zip", and any earlier zip there is
        // replaced.
        var zipPath = Path.TrimEndingDirectorySeparator(outputDirectory) + ".zip";
        if (File.Exists(zipPath))
            File.Delete(zipPath);

        // The zip is written beside the folder rather than inside it, so it does not include
        // itself.
        ZipFile.CreateFromDirectory(outputDirectory, zipPath);
        return zipPath;
    }
}
