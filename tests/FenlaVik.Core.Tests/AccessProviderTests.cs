/*
 * Drives AccessProvider over small files built in a temporary folder, covering only the paths that
 * need no Access database engine: Scan, AutoFix, and Convert of a file that is not .mdb. WriteMdb
 * packs a linked-table connect string and two lines of VBA between runs of NUL and 0x01 bytes, so
 * the binary scans behind Scan and AutoFix find both.
 */
using System.Text;
using FenlaVik.Core.Models;
using FenlaVik.Core.Providers;

namespace FenlaVik.Core.Tests;

public class AccessProviderTests
{
    /// <summary>
    /// A few hundred bytes standing in for an .mdb: a linked table's connect string and VBA text.
    /// </summary>
    private static string WriteMdb(TempDir dir, string name = "front.mdb")
    {
        var path = dir.File(name);
        // The file totals 324 bytes: 64 NULs, a 29-character connect string plus two NULs, 32
        // bytes of 0x01, VBA lines of 35 and 34 bytes, then 128 NULs.
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes(
            new string('\0', 64) + ";DATABASE=C:\\data\\backend.mdb\0\0" + new string('\u0001', 32)
            + "Set tv = New MSComctlLib.TreeView\r\nSet ts = New MSComctlLib.TabStrip\0" + new string('\0', 128)));
        return path;
    }

    [Fact]
    public void Scan_reports_format_linked_backends_and_vba_and_in_sql_server_mode_readiness()
    {
        using var dir = new TempDir();
        var mdb = WriteMdb(dir);
        var provider = new AccessProvider();

        var issues = provider.Scan(mdb).Issues;

        Assert.Equal(IssueSeverity.Warning, Assert.Single(issues, i => i.Component == "Format").Severity);
        var link = Assert.Single(issues, i => i.Component == "Linked Tables");
        Assert.Contains(@"C:\data\backend.mdb", link.Description);
        Assert.Contains(issues, i => i.Description.StartsWith("Module 'Binary Scan': Uses TreeView"));
        Assert.DoesNotContain(issues, i => i.Component == "SQL Server Migration");

        // Switching Mode on the same provider adds only the wizard's readiness issue, so the issue
        // count must grow by exactly one.
        provider.Mode = MigrationMode.MigrateToSqlServer;
        var sqlIssues = provider.Scan(mdb).Issues;

        Assert.Equal(issues.Count + 1, sqlIssues.Count);
        // 324 bytes is about 0.0003 MB, which prints as 0.0 MB.
        Assert.StartsWith("Database size: 0.0 MB", Assert.Single(sqlIssues, i => i.Component == "SQL Server Migration").Description);
    }

    [Fact]
    public void AutoFix_writes_the_report_for_the_database_vba()
    {
        using var dir = new TempDir();
        var mdb = WriteMdb(dir);

        var result = new AccessProvider().AutoFix(mdb, dir.File("out"));

        Assert.True(result.Success);
        Assert.Equal(dir.File("out/front-autofix-report.md"), result.OutputPath);
        var report = File.ReadAllText(result.OutputPath!);
        Assert.Contains("## Module: Binary Scan", report);
        Assert.Contains("Replaced TabStrip with MSForms.MultiPage", report);
    }

    [Fact]
    public void Convert_in_fix_for_access_mode_copies_a_modern_database()
    {
        using var dir = new TempDir();
        var accdb = dir.File("modern.accdb");
        File.WriteAllText(accdb, "modern database");

        // In the default FixForAccess mode, a .accdb goes to the Excel provider's copy, so no
        // database engine is created.
        var result = new AccessProvider().Convert(accdb, dir.File("out"));

        Assert.True(result.Success);
        Assert.Equal(dir.File("out/modern.accdb"), result.OutputPath);
        Assert.Equal("modern database", File.ReadAllText(result.OutputPath!));
    }
}
