/*
 * Runs one file through the first provider that accepts it, in the order scan, convert, auto-fix.
 * A failure at each stage turns into a failed ConversionResult instead of an exception, and later
 * stages run only if the earlier ones succeeded without throwing.
 */
using FenlaVik.Core.Models;
using FenlaVik.Core.Providers;

namespace FenlaVik.Core.Engine;

public class MigrationEngine
{
    private readonly IEnumerable<IFileFormatProvider> _providers;

    public MigrationEngine(IEnumerable<IFileFormatProvider> providers)
    {
        _providers = providers;
    }

    public FileResult ProcessFile(string filePath, string outputDirectory)
    {
        // Provider order decides which one wins when more than one can handle the same path.
        var provider = _providers.FirstOrDefault(p => p.CanHandle(filePath));
        if (provider == null)
        {
            return new FileResult
            {
                ConversionResult = new ConversionResult { Success = false, ErrorMessage = $"File type unsupported: {filePath}" }
            };
        }

        ScanResult? scanResult = null;
        ConversionResult convertResult;
        ConversionResult? autoFixResult = null;

        // A scan exception stops the whole file, so neither conversion nor auto-fix runs.
        try { scanResult = provider.Scan(filePath); }
        catch (Exception ex) { return new FileResult { ConversionResult = new ConversionResult { Success = false, ErrorMessage = $"Scan failed: {ex.Message}" } }; }

        // A conversion exception keeps the scan result already gathered but skips auto-fix.
        try { convertResult = provider.Convert(filePath, outputDirectory); }
        catch (Exception ex) { return new FileResult { ScanResult = scanResult, ConversionResult = new ConversionResult { Success = false, ErrorMessage = $"Conversion failed: {ex.Message}" } }; }

        // An auto-fix exception is recorded on its own and keeps the successful conversion result.
        try { autoFixResult = provider.AutoFix(filePath, outputDirectory); }
        catch (Exception ex) { autoFixResult = new ConversionResult { Success = false, ErrorMessage = $"Auto-fix failed: {ex.Message}" }; }

        return new FileResult
        {
            ScanResult = scanResult,
            ConversionResult = convertResult,
            AutoFixResult = autoFixResult
        };
    }
}
