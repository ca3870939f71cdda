/*
 * Contract for license checks covering validity, per-file permission, consumable credits and named
 * feature flags.
 */
namespace FenlaVik.Core.Licensing;

public interface ILicenseProvider
{
    bool IsValid();
    int RemainingCredits { get; }
    string FileType { get; }
    bool CanProcess(string filePath);
    void ConsumeCredit();
    bool FeatureEnabled(string featureName);
}
