/*
 * Drives a whole migration run: it discovers the legacy files, then for each one checks the
 * license, backs it up, converts it, charges a credit on success, and writes a per-file report. At
 * the end it writes a summary report and removes the temp folders. Progress, detail and
 * review-prompt events report this work to the caller as it happens. Run expects a single
 * sequential caller, because the engine, package manager and license provider keep state across
 * files.
 */
using FenlaVik.Core.Configuration;
using FenlaVik.Core.Licensing;
using FenlaVik.Core.Models;
using FenlaVik.Core.Packaging;
using FenlaVik.Core.Providers;
using FenlaVik.Core.Reporting;
using FenlaVik.Core.Reviews;

namespace FenlaVik.Core.Engine;

public class MigrationOrchestrator
{
    private readonly MigrationEngine _engine;
    private readonly PackageManager _packageManager;
    private readonly ReportGenerator _reportGenerator;
    private readonly ILicenseProvider _licenseProvider;

    /// <summary>
    /// Without a license provider, NoOpLicenseProvider lets every file through.
    /// </summary>
    public MigrationOrchestrator(IEnumerable<IFileFormatProvider> providers, SupportContact supportContact, ILicenseProvider? licenseProvider = null)
    {
        _engine = new MigrationEngine(providers);
        _packageManager = new PackageManager();
        _reportGenerator = new ReportGenerator(supportContact);
        _licenseProvider = licenseProvider ?? new NoOpLicenseProvider();
    }

    public event Action<string>? OnProgress;
    public event Action<string>? OnDetail;
    public event Action<int, int>? OnReviewPrompt;

    public string Run(string inputPath, string outputDirectory)
    {
        // The reports folder must exist before any SaveReport call below.
        _packageManager.InitializeOutputPackage(outputDirectory);
        // A .zip input is extracted to a temp folder here, and the paths returned point inside it.
        var legacyFiles = _packageManager.DiscoverFiles(inputPath);

        OnProgress?.Invoke($"Found {legacyFiles.Count} legacy files");

        var results = new List<FileResult>();
        var reportsDir = Path.Combine(outputDirectory, "reports");
        var reportNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int successCount = 0;

        foreach (var filePath in legacyFiles)
        {
            // A skipped file still adds a failed result, so it appears in the summary but gets no
            // per-file report.
            if (!_licenseProvider.CanProcess(filePath))
            {
                OnProgress?.Invoke($"Skipped (no license credits): {Path.GetFileName(filePath)}");
                results.Add(new FileResult
                {
                    ConversionResult = new ConversionResult
                    {
                        Success = false,
                        ErrorMessage = $"No license credits remaining for {Path.GetExtension(filePath)} files"
                    }
                });
                continue;
            }

            OnProgress?.Invoke($"Processing: {Path.GetFileName(filePath)}");

            // Copies the file into OLD_migration_files beside it before conversion, so deleting
            // the original later still leaves a copy.
            _packageManager.PreserveOriginal(filePath);

            // Converted output goes into outputDirectory, so it outlives the temp folder of zip
            // input.
            var result = _engine.ProcessFile(filePath, outputDirectory);

            // Remove the original once a separate converted file exists
            if (result.ConversionResult.Success && result.ConversionResult.OutputPath != null)
            {
                var converted = result.ConversionResult.OutputPath;
                // The paths are compared ignoring case, so a provider that writes its output over
                // the input path never has that path deleted.
                if (File.Exists(converted) && !string.Equals(converted, filePath, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(filePath); }
                    catch { }
                }
            }

            if (!string.IsNullOrEmpty(result.ConversionResult.ErrorMessage))
                OnDetail?.Invoke($"  → {result.ConversionResult.ErrorMessage}");
            if (result.AutoFixResult != null && !string.IsNullOrEmpty(result.AutoFixResult.ErrorMessage))
                OnDetail?.Invoke($"  → AutoFix: {result.AutoFixResult.ErrorMessage}");

            // Consume license credit for successful conversions
            if (result.ConversionResult.Success)
            {
                // ConsumeCredit can throw, for example when the server refuses. That exception is
                // not caught here, so Run ends before the summary is written and before temp
                // cleanup.
                _licenseProvider.ConsumeCredit();
                successCount++;
                var remaining = _licenseProvider.RemainingCredits;
                if (ReviewClient.ShouldPrompt(successCount, remaining))
                    OnReviewPrompt?.Invoke(successCount, remaining);
            }

            results.Add(result);

            var fileReport = _reportGenerator.GenerateFileReport(result);
            // Reports are named by file name alone, so a name already used in this run gets a
            // number, such as "book-2-report.md", instead of overwriting the earlier report.
            var reportName = Path.GetFileNameWithoutExtension(filePath) + "-report.md";
            // For example, "book.xls", "book.xlsx" and "book.xlsm" give "book-report.md",
            // "book-2-report.md" and "book-3-report.md".
            for (int n = 2; !reportNames.Add(reportName); n++)
                reportName = $"{Path.GetFileNameWithoutExtension(filePath)}-{n}-report.md";
            _reportGenerator.SaveReport(fileReport, Path.Combine(reportsDir, reportName));
        }

        var summaryReport = _reportGenerator.GenerateSummaryReport(results);
        _reportGenerator.SaveReport(summaryReport, Path.Combine(reportsDir, "summary.md"));

        // Runs only after every file is done, since the temp files are the inputs.
        _packageManager.CleanupTempDirectories();

        OnProgress?.Invoke("Migration complete");

        return summaryReport;
    }
}
