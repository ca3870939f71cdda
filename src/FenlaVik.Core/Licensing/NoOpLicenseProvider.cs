/*
 * Licensing that allows everything: every check passes, credits report int.MaxValue, and consuming
 * a credit does nothing.
 */
namespace FenlaVik.Core.Licensing;

public class NoOpLicenseProvider : ILicenseProvider
{
    public bool IsValid() => true;
    public int RemainingCredits => int.MaxValue;
    public string? FileType => null;

    public bool CanProcess(string filePath) => true;
    public void ConsumeCredit() { }
    public bool FeatureEnabled(string featureName) => true;
}
