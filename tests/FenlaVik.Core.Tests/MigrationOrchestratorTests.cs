/*
 * Runs MigrationOrchestrator end to end with the Excel and Access providers over a zip, a folder
 * and a licence that grants no credits. It checks output files, backups, reports and the progress,
 * detail and review-prompt events. Create passes the licence through, and a run with a null
 * licence reports its remaining credits as int.MaxValue.
 */
using System.IO.Compression;
using FenlaVik.Core.Engine;
using FenlaVik.Core.Licensing;
using FenlaVik.Core.Packaging;
using FenlaVik.Core.Providers;
using FenlaVik.Core.Reporting;

namespace FenlaVik.Core.Tests;

public class MigrationOrchestratorTests
{
    private static MigrationOrchestrator Create(ILicenseProvider? license = null) =>
        new(new IFileFormatProvider[] { new ExcelProvider(), new AccessProvider() },
            new SupportContact { Email = "help@fenlavik.test" }, license);

    [Fact]
    public void A_run_over_a_zip_leaves_the_converted_file_and_reports_in_the_output_folder()
    {
        using var dir = new TempDir();
        Directory.CreateDirectory(dir.File("input"));
        dir.WriteXls("input/zipped-book.xls");
        ZipFile.CreateFromDirectory(dir.File("input"), dir.File("input.zip"));
        var output = dir.File("output");

        var summary = Create().Run(dir.File("input.zip"), output);

        Assert.True(File.Exists(Path.Combine(output, "zipped-book.xlsx")));
        Assert.True(File.Exists(Path.Combine(output, "reports/zipped-book-report.md")));
        Assert.Equal(summary, File.ReadAllText(Path.Combine(output, "reports/summary.md")));
        Assert.Contains("| zipped-book.xls | Converted |", summary);
        // The temp path is shared, so the check fails only on an ll-extract-* folder that still
        // holds this run's zipped-book files.
        Assert.Empty(Directory.GetDirectories(Path.GetTempPath(), "ll-extract-*")
            .Where(d => Directory.GetFiles(d, "zipped-book.*", SearchOption.AllDirectories).Length > 0));
    }

    [Fact]
    public void A_run_over_a_folder_converts_backs_up_removes_originals_and_reports_progress()
    {
        using var dir = new TempDir();
        var input = dir.File("input");
        Directory.CreateDirectory(input);
        dir.WriteXls("input/book.xls");
        // This .xlsx copy holds .xls bytes, yet it is treated as modern by its name and copied to
        // the output.
        File.Copy(dir.WriteXls("modern.xls"), Path.Combine(input, "modern.xlsx"));
        var output = dir.File("output");
        var orchestrator = Create();
        var progress = new List<string>();
        var details = new List<string>();
        var prompts = new List<(int, int)>();
        orchestrator.OnProgress += progress.Add;
        orchestrator.OnDetail += details.Add;
        orchestrator.OnReviewPrompt += (done, remaining) => prompts.Add((done, remaining));

        orchestrator.Run(input, output);

        Assert.True(File.Exists(Path.Combine(output, "book.xlsx")));
        Assert.True(File.Exists(Path.Combine(output, "modern.xlsx")));
        // Originals are removed from the input's top level, while copies of both, the modern file
        // included, stay in the backup folder inside it.
        Assert.Empty(Directory.GetFiles(input));
        Assert.Equal(new[] { "book.xls", "modern.xlsx" },
            Directory.GetFiles(Path.Combine(input, PackageManager.BackupDirName)).Select(Path.GetFileName).Order());
        // The found count includes the modern .xlsx, so it reads 2, not 1.
        Assert.Equal("Found 2 legacy files", progress[0]);
        Assert.Contains("Processing: book.xls", progress);
        Assert.Equal("Migration complete", progress[^1]);
        Assert.Contains(details, d => d.Contains("Modern format — no conversion needed"));
        // Two files give one prompt: it comes after the first conversion, and with no licence the
        // remaining credits are given as int.MaxValue.
        Assert.Equal(new[] { (1, int.MaxValue) }, prompts);
    }

    [Fact]
    public void A_run_against_the_licence_server_stand_in_skips_every_file()
    {
        using var dir = new TempDir();
        var input = dir.File("input");
        Directory.CreateDirectory(input);
        dir.WriteXls("input/book.xls");
        File.WriteAllText(Path.Combine(input, "db.mdb"), "");
        var orchestrator = Create(new ServerLicenseProvider(Stubs.Url, "ANY-KEY"));
        var progress = new List<string>();
        orchestrator.OnProgress += progress.Add;

        var summary = orchestrator.Run(input, dir.File("output"));

        // Refused files are neither backed up nor removed, and both count as failed in the
        // summary.
        Assert.Equal(2, progress.Count(p => p.StartsWith("Skipped (no license credits): ")));
        Assert.Contains("**2 files processed** — 0 successful, 2 failed", summary);
        Assert.Equal(2, Directory.GetFiles(input).Length);
        Assert.False(Directory.Exists(Path.Combine(input, PackageManager.BackupDirName)));
    }
}
