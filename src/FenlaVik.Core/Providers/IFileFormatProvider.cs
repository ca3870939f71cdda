using FenlaVik.Core.Models;

namespace FenlaVik.Core.Providers;

/// <summary>
/// Interface for file format providers (Access, Excel, etc.).
/// Each provider handles scanning and converting a specific file format.
/// </summary>
public interface IFileFormatProvider
{
    /// <summary>
    /// Display name for this provider (e.g., "Microsoft Access", "Microsoft Excel").
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Returns true if this provider can handle the given file path.
    /// </summary>
    bool CanHandle(string filePath);

    /// <summary>
    /// Scans a file for compatibility issues without modifying it.
    /// </summary>
    ScanResult Scan(string filePath);

    /// <summary>
    /// Converts a file to a modern format.
    /// </summary>
    ConversionResult Convert(string filePath, string outputDirectory);

    /// <summary>
    /// Converts a file to a modern format with auto-fix logic.
    /// </summary>
    ConversionResult AutoFix(string filePath, string outputDirectory);
}
