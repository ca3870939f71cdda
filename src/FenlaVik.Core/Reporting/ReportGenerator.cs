/*
 * Builds Markdown migration reports from per-file results and writes them to disk.
 * GenerateFileReport covers one file's conversion status, issues grouped by component and auto-fix
 * outcome. GenerateSummaryReport totals a batch and lists one table row per file. Both end with
 * the same contact footer, built from the SupportContact passed to the constructor, so every
 * report shows the same contact details.
 */
using System.Text;
using FenlaVik.Core.Engine;
using FenlaVik.Core.Models;

namespace FenlaVik.Core.Reporting;

public class ReportGenerator
{
    private readonly SupportContact _contact;

    /// <summary>
    /// The contact is kept for the lifetime of the generator and read on each report; the footer
    /// skips its blank fields.
    /// </summary>
    public ReportGenerator(SupportContact contact)
    {
        _contact = contact;
    }

    public string GenerateFileReport(FileResult result)
    {
        var sb = new StringBuilder();
        // A missing scan result still gives a heading, using a placeholder name.
        var filePath = result.ScanResult?.FilePath ?? "Unknown file";
        sb.AppendLine($"# Migration Report: {Path.GetFileName(filePath)}");
        sb.AppendLine();
        sb.AppendLine("## Conversion Status");
        sb.AppendLine(result.ConversionResult.Success ? "Converted successfully." : "Conversion failed.");
        sb.AppendLine();

        // The null-conditional yields a nullable bool, so comparing with true sends a null
        // ScanResult to the "no issues" branch as well.
        if (result.ScanResult?.Issues.Any() == true)
        {
            var autoFixed = result.ScanResult.Issues.Where(i => i.AutoFixable).ToList();
            var manual = result.ScanResult.Issues.Where(i => !i.AutoFixable).ToList();

            sb.AppendLine("## Compatibility Analysis");
            sb.AppendLine();

            // Null components are pooled under "General", and components are ordered by their most
            // severe issue, so the worst appear first.
            var byComponent = result.ScanResult.Issues.GroupBy(i => i.Component ?? "General").OrderByDescending(g => g.Max(i => i.Severity));
            foreach (var group in byComponent)
            {
                var critical = group.Count(i => i.Severity == IssueSeverity.Critical);
                var errors = group.Count(i => i.Severity == IssueSeverity.Error);
                var warnings = group.Count(i => i.Severity == IssueSeverity.Warning);
                var info = group.Count(i => i.Severity == IssueSeverity.Info);

                // Only non-zero counts are listed, unpluralised: 2 critical, 0 error, 1 info gives
                // "2 critical, 1 info".
                var parts = new List<string>();
                if (critical > 0) parts.Add($"{critical} critical");
                if (errors > 0) parts.Add($"{errors} error");
                if (warnings > 0) parts.Add($"{warnings} warning");
                if (info > 0) parts.Add($"{info} info");

                sb.AppendLine($"- **{group.Key}:** {string.Join(", ", parts)}");
            }

            sb.AppendLine();

            // This counts issues flagged as auto-fixable, not whether the auto-fix step succeeded.
            if (autoFixed.Count > 0)
                sb.AppendLine($"**{autoFixed.Count} auto-fixed** during migration.");

            if (manual.Count > 0)
                sb.AppendLine($"**{manual.Count} require manual review** — contact us for assistance.");

            sb.AppendLine();
        }
        else
        {
            sb.AppendLine("No compatibility issues detected.");
            sb.AppendLine();
        }

        // The section appears only when an auto-fix was attempted.
        if (result.AutoFixResult != null)
        {
            sb.AppendLine("## Auto-Fix");
            sb.AppendLine(result.AutoFixResult.Success ? "Auto-fix applied successfully." : "Auto-fix was not applied.");
            sb.AppendLine();
        }

        AppendContactSection(sb);

        return sb.ToString();
    }

    public string GenerateSummaryReport(List<FileResult> results)
    {
        var sb = new StringBuilder();
        var successCount = results.Count(r => r.ConversionResult.Success);
        // Every result that did not succeed counts as failed: 5 results with 3 successes give 2
        // failed.
        var failCount = results.Count - successCount;
        // Results without a scan add nothing to the issue total.
        var totalIssues = results.Where(r => r.ScanResult != null).SelectMany(r => r.ScanResult!.Issues).Count();

        sb.AppendLine("# FenlaVik Migration Summary");
        sb.AppendLine();
        sb.AppendLine($"**{results.Count} files processed** — {successCount} successful, {failCount} failed");
        sb.AppendLine($"**{totalIssues} compatibility issues found**");
        sb.AppendLine();
        sb.AppendLine("## File Summary");
        sb.AppendLine();
        sb.AppendLine("| File | Status | Issues |");
        sb.AppendLine("|------|--------|--------|");
        foreach (var r in results)
        {
            var fileName = r.ScanResult != null ? Path.GetFileName(r.ScanResult.FilePath) : "Unknown";
            var status = r.ConversionResult.Success ? "Converted" : "Failed";
            // The Issues column shows 0 for files that were never scanned.
            var issues = r.ScanResult?.Issues.Count ?? 0;
            sb.AppendLine($"| {fileName} | {status} | {issues} |");
        }
        sb.AppendLine();

        AppendContactSection(sb);

        return sb.ToString();
    }

    /// <summary>
    /// Overwrites any existing file at outputPath.
    /// </summary>
    public void SaveReport(string content, string outputPath)
    {
        var dir = Path.GetDirectoryName(outputPath);
        // A bare file name has no directory part, so nothing is created and the file is written
        // relative to the current directory.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(outputPath, content);
    }

    /// <summary>
    /// Contact lines are written only for non-empty fields.
    /// </summary>
    private void AppendContactSection(StringBuilder sb)
    {
        sb.AppendLine("---");
        sb.AppendLine("## Need Help?");
        sb.AppendLine();
        if (!string.IsNullOrEmpty(_contact.Name)) sb.AppendLine($"**Contact:** {_contact.Name}");
        if (!string.IsNullOrEmpty(_contact.Email)) sb.AppendLine($"**Email:** {_contact.Email}");
        if (!string.IsNullOrEmpty(_contact.Phone)) sb.AppendLine($"**Phone:** {_contact.Phone}");
        sb.AppendLine();
        sb.AppendLine("We can help with complex migrations, VBA remediation, and Access backend modernization.");
        sb.AppendLine();
        sb.AppendLine("---");
        sb.AppendLine("*FenlaVik performs best-effort migration. Please test migrated files before deploying to production. Keep backups of your originals.*");
    }
}

public class SupportContact
{
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Name { get; set; }
}
