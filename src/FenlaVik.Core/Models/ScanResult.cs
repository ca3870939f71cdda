/*
 * Issues found in one file; HasCriticalIssues is true when at least one issue is Critical, and
 * false for an empty list.
 */
namespace FenlaVik.Core.Models;

public class ScanResult
{
    public required string FilePath { get; set; }
    public List<CompatibilityIssue> Issues { get; set; } = new();
    public bool HasCriticalIssues => Issues.Any(i => i.Severity == IssueSeverity.Critical);
}
