/*
 * Checks the ActiveX rule through ExcelProvider's VBA scan and fix: each known control yields one
 * issue even when it is named twice, and only controls that have a replacement are rewritten.
 */
using FenlaVik.Core.Models;
using FenlaVik.Core.Providers;

namespace FenlaVik.Core.Tests;

public class ActiveXControlMapperTests
{
    [Fact]
    public void Known_controls_are_found_once_each_and_those_with_a_replacement_are_rewritten()
    {
        // The closing quotes set the indent, so each VBA line starts at column zero; TreeView
        // appears twice but must give one issue.
        const string code = """
            Dim tv As MSComctlLib.TreeView
            Set tv = New MSComctlLib.TreeView
            Dim ts As MSComctlLib.TabStrip
            Set btn = Controls.Add("Threed.SSCommand")
            """;
        var provider = new ExcelProvider();

        var issues = provider.ScanVbaCode(code, "Form1");

        Assert.Equal(3, issues.Count);
        var treeView = Assert.Single(issues, i => i.Description.Contains("MSComctlLib.TreeView"));
        Assert.Equal(IssueSeverity.Critical, treeView.Severity);
        Assert.False(treeView.AutoFixable);
        Assert.All(issues.Where(i => i != treeView), i =>
        {
            Assert.Equal(IssueSeverity.Warning, i.Severity);
            Assert.True(i.AutoFixable);
        });
        Assert.All(issues, i => Assert.StartsWith("Module 'Form1'", i.Description));

        var (fixedCode, results) = provider.FixVbaCode(code);

        // TabStrip and Threed.SSCommand are rewritten, while TreeView, which is flagged Critical
        // and has no replacement, stays in the code.
        Assert.Equal(2, results.Count(r => r.Applied));
        Assert.Contains("Dim ts As MSForms.MultiPage", fixedCode);
        Assert.Contains("Controls.Add(\"MSForms.CommandButton\")", fixedCode);
        Assert.Contains("New MSComctlLib.TreeView", fixedCode);
    }
}
