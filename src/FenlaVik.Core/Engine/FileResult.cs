/*
 * Bundles one file's scan, conversion and optional auto-fix outcomes; only the conversion result
 * is required.
 */
using FenlaVik.Core.Models;

namespace FenlaVik.Core.Engine;

public class FileResult
{
    public ScanResult? ScanResult { get; set; }
    public required ConversionResult ConversionResult { get; set; }
    public ConversionResult? AutoFixResult { get; set; }
}
