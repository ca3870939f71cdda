using FenlaVik.Core.Models;

namespace FenlaVik.Core.AutoFix;

/// <summary>
/// Runs every fix rule over VBA code: Scan gathers all rules' issues, and FixVba hands each rule
/// the code the rule before it returned.
/// </summary>
public class AutoFixEngine
{
    private readonly List<IAutoFixRule> _rules;

    private AutoFixEngine(IEnumerable<IAutoFixRule> rules)
    {
        _rules = rules.ToList();
    }

    /// <summary>
    /// An engine holding the project's own rules.
    /// </summary>
    public static AutoFixEngine CreateDefault() => new(new IAutoFixRule[] { new ActiveXControlMapper() });

    public List<CompatibilityIssue> ScanVba(string vbaCode, string moduleName) =>
        _rules.SelectMany(rule => rule.Scan(vbaCode, moduleName)).ToList();

    public (string fixedCode, List<FixResult> results) FixVba(string vbaCode)
    {
        var results = new List<FixResult>();
        foreach (var rule in _rules)
        {
            results.AddRange(rule.Fix(vbaCode, out var fixedCode));
            vbaCode = fixedCode;
        }
        return (vbaCode, results);
    }
}
