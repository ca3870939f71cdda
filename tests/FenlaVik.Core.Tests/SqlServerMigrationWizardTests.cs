/*
 * Checks the SQL Server migration wizard's script generators and its size-based readiness check.
 * The table test pins the exact CREATE TABLE text, including bracket escaping, type mapping and
 * default translation. The migration test only checks that each expected fragment appears, and in
 * order. The readiness test writes files of chosen sizes and reads back the issues.
 */
using FenlaVik.Core.Access;
using FenlaVik.Core.Models;

namespace FenlaVik.Core.Tests;

public class SqlServerMigrationWizardTests
{
    private readonly SqlServerMigrationWizard _wizard = new();

    [Fact]
    public void GenerateCreateTableScript_maps_types_nullability_defaults_names_and_the_key()
    {
        // The ] in the table name must be doubled inside brackets, giving [Order]]Lines]; the
        // Access type names are in mixed case.
        var script = _wizard.GenerateCreateTableScript("Order]Lines", new List<ColumnDefinition>
        {
            new() { Name = "OrderId", AccessType = "long", Required = true, IsPrimaryKey = true },
            new() { Name = "Line", AccessType = "INTEGER", Required = true, IsPrimaryKey = true },
            new() { Name = "Paid", AccessType = "YESNO", DefaultValue = "Yes" },
            new() { Name = "Added", AccessType = "DATETIME", DefaultValue = "Now()" },
            new() { Name = "Day", AccessType = "DATETIME", DefaultValue = "Date()" },
            new() { Name = "Note", AccessType = "GEOGRAPHY", DefaultValue = "'none'" },
        }).ReplaceLineEndings("\n");

        Assert.Contains("CREATE TABLE [Order]]Lines] (\n"
            + "    [OrderId] INT NOT NULL,\n"
            + "    [Line] SMALLINT NOT NULL,\n"
            + "    [Paid] BIT NULL DEFAULT 1,\n"
            + "    [Added] DATETIME2 NULL DEFAULT GETDATE(),\n"
            + "    [Day] DATETIME2 NULL DEFAULT CAST(GETDATE() AS DATE),\n"
            + "    [Note] GEOGRAPHY NULL DEFAULT 'none'\n"
            + ");", script);
        // The composite key is added as a separate statement after the table, with its columns in
        // declaration order.
        Assert.Contains("ALTER TABLE [Order]]Lines] ADD CONSTRAINT [PK_Order]]Lines] PRIMARY KEY ([OrderId], [Line]);", script);
    }

    [Fact]
    public void GenerateMigrationScript_creates_the_database_then_every_table_then_the_data_steps()
    {
        var tables = new List<(string, List<ColumnDefinition>)>
        {
            ("Customers", new() { new() { Name = "Id", AccessType = "COUNTER", IsPrimaryKey = true } }),
            ("Orders", new() { new() { Name = "Total", AccessType = "CURRENCY" } }),
        };

        var script = _wizard.GenerateMigrationScript("Shop", tables);

        var steps = new[]
        {
            "CREATE DATABASE [Shop];", "USE [Shop];", "CREATE TABLE [Customers]", "[Id] INT IDENTITY(1,1) NOT NULL",
            "PRIMARY KEY ([Id])", "CREATE TABLE [Orders]", "[Total] MONEY NULL", "-- Step 3: Data migration",
            "-- INSERT INTO [Customers]", "-- INSERT INTO [Orders]", "-- Step 4: Post-migration tasks"
        };
        // IndexOf returns each fragment's first position, so -1 means a fragment is missing and a
        // sorted list means the script emits them in this order.
        var positions = steps.Select(s => script.IndexOf(s, StringComparison.Ordinal)).ToList();
        Assert.DoesNotContain(-1, positions);
        Assert.Equal(positions.Order(), positions);
        // The instructions refer to the script by the database file name followed by
        // -sqlserver.sql.
        Assert.Contains("Execute `Shop-sqlserver.sql`", _wizard.GenerateDataMigrationInstructions("/data/Shop.mdb"));
    }

    [Fact]
    public void AssessMigrationReadiness_follows_the_database_size()
    {
        using var dir = new TempDir();
        List<CompatibilityIssue> Assess(long megabytes)
        {
            var path = dir.File($"{megabytes}.accdb");
            // SetLength gives the file the requested size without writing the content by hand, so
            // 600 or 2049 MB stays cheap.
            using (var fs = File.Create(path)) fs.SetLength(megabytes * 1024 * 1024);
            return _wizard.AssessMigrationReadiness(path);
        }

        var small = Assert.Single(Assess(10));
        // A small database gives one Info issue, with the size shown in MB to one decimal place.
        Assert.Equal((IssueSeverity.Info, "Database size: 10.0 MB"), (small.Severity, small.Description));

        var large = Assert.Single(Assess(600));
        Assert.Equal(IssueSeverity.Warning, large.Severity);
        Assert.StartsWith("Large database", large.Suggestion);

        // 2049 MB is over 2 GB and yields both a Warning and a Critical issue, in that order.
        var huge = Assess(2049);
        Assert.Equal(new[] { IssueSeverity.Warning, IssueSeverity.Critical }, huge.Select(i => i.Severity));
        Assert.Equal("Database exceeds 2 GB — approaching Access limit", huge[1].Description);
    }
}
