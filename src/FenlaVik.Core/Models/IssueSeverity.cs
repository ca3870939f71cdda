namespace FenlaVik.Core.Models;

/// <summary>
/// Severity level for compatibility issues.
/// </summary>
public enum IssueSeverity
{
    /// <summary>
    /// Declared from least to most severe, so numeric comparison follows severity.
    /// </summary>
    Info,
    Warning,
    Error,
    Critical
}
