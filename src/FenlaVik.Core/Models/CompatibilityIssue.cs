/*
 * Describes one compatibility problem found in a file: its severity, the component it belongs to,
 * a suggested remedy, and whether auto-fix can handle it.
 */
namespace FenlaVik.Core.Models;

public class CompatibilityIssue
{
    public required string Description { get; set; }
    public IssueSeverity Severity { get; set; }
    public string? Component { get; set; }
    public string? Suggestion { get; set; }
    public bool AutoFixable { get; set; }
}
