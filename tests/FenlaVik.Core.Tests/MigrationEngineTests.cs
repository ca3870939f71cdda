/*
 * Checks that MigrationEngine.ProcessFile turns an exception in any step into a FileResult instead
 * of letting it escape. FailingProvider claims .dat files and throws an IOException from the step
 * named in ThrowIn. An empty name lets every step succeed, and Process gives FailingProvider to an
 * engine holding only that provider.
 */
using FenlaVik.Core.Engine;
using FenlaVik.Core.Models;
using FenlaVik.Core.Providers;

namespace FenlaVik.Core.Tests;

public class MigrationEngineTests
{
    /// <summary>
    /// Handles .dat files and throws from the step named in ThrowIn.
    /// </summary>
    private sealed class FailingProvider : IFileFormatProvider
    {
        public required string ThrowIn { get; init; }
        public string Name => "Failing";
        public bool CanHandle(string filePath) => filePath.EndsWith(".dat");
        public ScanResult Scan(string filePath) => ThrowIn == "Scan" ? throw new IOException("boom") : new ScanResult { FilePath = filePath };
        public ConversionResult Convert(string filePath, string outputDirectory) =>
            ThrowIn == "Convert" ? throw new IOException("boom") : new ConversionResult { Success = true };
        public ConversionResult AutoFix(string filePath, string outputDirectory) =>
            ThrowIn == "AutoFix" ? throw new IOException("boom") : new ConversionResult { Success = true };
    }

    private static FileResult Process(string throwIn, string file = "x.dat") =>
        new MigrationEngine(new[] { new FailingProvider { ThrowIn = throwIn } }).ProcessFile(file, "out");

    [Fact]
    public void Each_failing_step_ends_in_a_result()
    {
        // A .txt file matches no provider, so the engine reports it before any step runs.
        Assert.Equal("File type unsupported: x.txt", Process("", "x.txt").ConversionResult.ErrorMessage);

        var scan = Process("Scan");
        Assert.Equal(("Scan failed: boom", false), (scan.ConversionResult.ErrorMessage, scan.ConversionResult.Success));
        Assert.Null(scan.ScanResult);

        // A failed conversion keeps the scan but skips auto-fix, which leaves AutoFixResult null.
        var convert = Process("Convert");
        Assert.Equal(("Conversion failed: boom", false), (convert.ConversionResult.ErrorMessage, convert.ConversionResult.Success));
        Assert.NotNull(convert.ScanResult);
        Assert.Null(convert.AutoFixResult);

        // An auto-fix failure leaves the conversion marked successful and is recorded only in
        // AutoFixResult.
        var autoFix = Process("AutoFix");
        Assert.True(autoFix.ConversionResult.Success);
        Assert.Equal(("Auto-fix failed: boom", false), (autoFix.AutoFixResult!.ErrorMessage, autoFix.AutoFixResult.Success));
    }
}
