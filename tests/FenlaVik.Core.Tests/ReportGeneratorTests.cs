/*
 * Checks the Markdown that ReportGenerator writes for one file and for a whole run. It also checks
 * that AppSettings writes a default settings file when none exists and reads a saved support
 * contact back.
 */
using FenlaVik.Core.Configuration;
using FenlaVik.Core.Engine;
using FenlaVik.Core.Models;
using FenlaVik.Core.Reporting;

namespace FenlaVik.Core.Tests;

public class ReportGeneratorTests
{
    /// <summary>
    /// Every issue gets the description x, so the issues differ only in component, severity and the
    /// auto-fix flag.
    /// </summary>
    private static CompatibilityIssue Issue(string? component, IssueSeverity severity, bool autoFixable = false) =>
        new() { Description = "x", Component = component, Severity = severity, AutoFixable = autoFixable };

    [Fact]
    public void GenerateFileReport_orders_components_by_worst_issue_and_counts_them()
    {
        var generator = new ReportGenerator(new SupportContact { Name = "Ann", Phone = "555-0100" });
        var result = new FileResult
        {
            ScanResult = new ScanResult
            {
                FilePath = "/in/book.xls",
                Issues =
                {
                    Issue("Format", IssueSeverity.Warning), Issue(null, IssueSeverity.Info),
                    Issue("ActiveX Controls", IssueSeverity.Critical), Issue("ActiveX Controls", IssueSeverity.Warning, true),
                    Issue("ActiveX Controls", IssueSeverity.Warning, true),
                }
            },
            ConversionResult = new ConversionResult { Success = true },
            AutoFixResult = new ConversionResult { Success = false }
        };

        // Line endings are forced to \n so the multi-line assertions match on any platform.
        var report = generator.GenerateFileReport(result).ReplaceLineEndings("\n");

        Assert.StartsWith("# Migration Report: book.xls\n", report);
        // ActiveX Controls comes first with its critical issue, Format follows with a warning, and
        // the issue with no component is listed as General with its info.
        Assert.Contains("- **ActiveX Controls:** 1 critical, 2 warning\n- **Format:** 1 warning\n- **General:** 1 info\n", report);
        // Two of the five issues are flagged auto-fixable, which leaves 3 for manual review; the
        // counts come from the flags even though AutoFixResult failed.
        Assert.Contains("**2 auto-fixed** during migration.\n**3 require manual review**", report);
        Assert.Contains("Auto-fix was not applied.", report);
        Assert.Contains("**Contact:** Ann\n**Phone:** 555-0100\n\n", report);
        // Only filled contact fields are printed, so the null email adds no line.
        Assert.DoesNotContain("**Email:**", report);
    }

    [Fact]
    public void GenerateSummaryReport_lists_a_result_without_a_scan_as_unknown()
    {
        var generator = new ReportGenerator(new SupportContact());
        var results = new List<FileResult>
        {
            new() { ScanResult = new ScanResult { FilePath = "/in/a.xls", Issues = { Issue("Format", IssueSeverity.Info) } }, ConversionResult = new() { Success = true } },
            new() { ConversionResult = new() { Success = false, ErrorMessage = "No license credits remaining" } },
        };

        var summary = generator.GenerateSummaryReport(results);

        Assert.Contains("**2 files processed** — 1 successful, 1 failed", summary);
        Assert.Contains("**1 compatibility issues found**", summary);
        Assert.Contains("| a.xls | Converted | 1 |", summary);
        // A result without a ScanResult has no path, so it is listed as Unknown with 0 issues.
        Assert.Contains("| Unknown | Failed | 0 |", summary);
        Assert.Contains("## Need Help?", summary);
    }

    [Fact]
    public void AppSettings_creates_defaults_when_missing_and_loads_a_saved_contact_back()
    {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
        // Deleting the file first makes Load take the missing-file path, which writes defaults to
        // disk.
        File.Delete(path);

        var defaults = AppSettings.Load();

        Assert.True(File.Exists(path));
        Assert.Null(defaults.SupportContact.Email);

        defaults.SupportContact = new SupportContact { Name = "Ann", Email = "ann@fenlavik.test" };
        defaults.Save();
        var loaded = AppSettings.Load();

        Assert.Equal(("Ann", "ann@fenlavik.test"), (loaded.SupportContact.Name, loaded.SupportContact.Email));
        // The file lives in the shared base directory, so the test removes it again at the end.
        File.Delete(path);
    }
}
