/*
 * Contract for a named rule that scans a module's VBA code for issues and outputs rewritten code.
 */
using FenlaVik.Core.Models;

namespace FenlaVik.Core.AutoFix;

public interface IAutoFixRule
{
    string Name { get; }
    List<CompatibilityIssue> Scan(string vbaCode, string moduleName);
    List<FixResult> Fix(string vbaCode, out string fixedCode);
}
