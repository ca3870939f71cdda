using FenlaVik.Core.Access;
using FenlaVik.Core.AutoFix;
using FenlaVik.Core.Models;

namespace FenlaVik.Core.Providers;

/// <summary>
/// Scans Access databases and, by Mode, upgrades .mdb files to .accdb or writes a SQL Server script
/// and guide from their tables. Both go through Microsoft's Access database engine, late-bound over
/// COM, so they need a Windows host with that engine installed.
/// </summary>
public class AccessProvider : IFileFormatProvider
{
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mdb", ".accdb", ".accdr"
    };

    /// <summary>
    /// dbVersion120: the .accdb format written by CompactDatabase.
    /// </summary>
    private const int DbVersion120 = 128;

    private readonly AutoFixEngine _autoFixEngine;
    /// <summary>
    /// Copies modern files and writes the auto-fix report as it does for any file that is neither
    /// .xls nor .xlsm.
    /// </summary>
    private readonly ExcelProvider _excelProvider;
    private readonly TableRelinker _relinker = new();
    private readonly SqlServerMigrationWizard _wizard = new();

    public MigrationMode Mode { get; set; } = MigrationMode.FixForAccess;

    /// <summary>
    /// Optional per-file passwords, handed to the Access database engine when a database is opened.
    /// </summary>
    public FilePasswordStore? Passwords { get; set; }

    public AccessProvider() : this(AutoFixEngine.CreateDefault()) { }
    public AccessProvider(AutoFixEngine autoFixEngine)
    {
        _autoFixEngine = autoFixEngine;
        _excelProvider = new ExcelProvider(autoFixEngine);
    }

    public string Name => "Access";

    public bool CanHandle(string filePath) =>
        SupportedExtensions.Contains(Path.GetExtension(filePath));

    private static bool IsLegacyMdb(string filePath) =>
        Path.GetExtension(filePath).Equals(".mdb", StringComparison.OrdinalIgnoreCase);

    // =====================
    //  SCAN
    // =====================

    public ScanResult Scan(string filePath)
    {
        var result = new ScanResult { FilePath = filePath };

        try
        {
            var isMdb = IsLegacyMdb(filePath);
            result.Issues.Add(new CompatibilityIssue
            {
                Description = isMdb
                    ? "Legacy .mdb format detected — may contain VBA and linked tables requiring review"
                    : "Modern Access format — scanning for compatibility issues",
                Severity = isMdb ? IssueSeverity.Warning : IssueSeverity.Info,
                Component = "Format",
                Suggestion = isMdb
                    ? "Convert to .accdb with \"Fix for Access\", then check the VBA editor (Alt+F11) for broken references"
                    : "Format is current — reviewing for deprecated features",
                AutoFixable = false
            });

            foreach (var backend in _relinker.FindLinkedBackendPaths(filePath))
            {
                result.Issues.Add(new CompatibilityIssue
                {
                    Description = $"Linked table backend: {backend}",
                    Severity = IssueSeverity.Warning,
                    Component = "Linked Tables",
                    Suggestion = "Relink the tables to the backend's new location after migration",
                    AutoFixable = false
                });
            }

            var vbaCode = ExcelProvider.ExtractVbaStringsFromBinary(filePath);
            if (!string.IsNullOrEmpty(vbaCode))
                result.Issues.AddRange(_autoFixEngine.ScanVba(vbaCode, "Binary Scan"));

            if (Mode == MigrationMode.MigrateToSqlServer)
                result.Issues.AddRange(_wizard.AssessMigrationReadiness(filePath));
        }
        catch (Exception ex)
        {
            result.Issues.Add(new CompatibilityIssue
            {
                Description = $"Failed to scan file: {ex.Message}",
                Severity = IssueSeverity.Critical,
                Component = "File",
                Suggestion = "File may be corrupted. Try opening manually first.",
                AutoFixable = false
            });
        }

        return result;
    }

    // =====================
    //  CONVERT
    // =====================

    public ConversionResult Convert(string filePath, string outputDirectory)
    {
        try
        {
            if (Mode == MigrationMode.MigrateToSqlServer)
                return ConvertToSqlServer(filePath, outputDirectory);

            // .accdb and .accdr are already modern and are copied unchanged.
            if (!IsLegacyMdb(filePath))
                return _excelProvider.Convert(filePath, outputDirectory);

            Directory.CreateDirectory(outputDirectory);
            var outputPath = Path.Combine(outputDirectory,
                Path.GetFileNameWithoutExtension(filePath) + ".accdb");
            var pwd = PasswordConnect(filePath);

            // CompactDatabase refuses an existing destination, so an earlier output is replaced.
            File.Delete(outputPath);
            CreateEngine().CompactDatabase(filePath, outputPath, ";LANGID=0x0409;CP=1252;COUNTRY=0" + pwd, DbVersion120, pwd);

            // Linked .mdb backends are pointed at their .accdb counterparts.
            foreach (var backend in _relinker.FindLinkedBackendPaths(outputPath))
            {
                if (backend.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase))
                    _relinker.RelinkInBinary(outputPath, backend, Path.ChangeExtension(backend, ".accdb"));
            }

            return new ConversionResult { Success = true, OutputPath = outputPath };
        }
        catch (Exception ex)
        {
            return new ConversionResult { Success = false, ErrorMessage = $"Conversion failed: {ex.Message}" };
        }
    }

    /// <summary>
    /// Writes the SQL Server script and the migration guide for the database's local tables.
    /// </summary>
    private ConversionResult ConvertToSqlServer(string filePath, string outputDirectory)
    {
        var tables = ReadTables(filePath);

        Directory.CreateDirectory(outputDirectory);
        var name = Path.GetFileNameWithoutExtension(filePath);
        // The guide names the script as <name>-sqlserver.sql.
        var scriptPath = Path.Combine(outputDirectory, name + "-sqlserver.sql");
        File.WriteAllText(scriptPath, _wizard.GenerateMigrationScript(name, tables));
        File.WriteAllText(Path.Combine(outputDirectory, name + "-sqlserver-guide.md"),
            _wizard.GenerateDataMigrationInstructions(filePath));

        return new ConversionResult { Success = true, OutputPath = scriptPath };
    }

    /// <summary>
    /// Reads the local tables' columns; system tables, temporary tables and linked tables are left
    /// out.
    /// </summary>
    private List<(string tableName, List<ColumnDefinition> columns)> ReadTables(string filePath)
    {
        var tables = new List<(string tableName, List<ColumnDefinition> columns)>();
        // Opened exclusive = false, read-only = true.
        var db = CreateEngine().OpenDatabase(filePath, false, true, PasswordConnect(filePath));
        try
        {
            for (int t = 0; t < db.TableDefs.Count; t++)
            {
                var tableDef = db.TableDefs[t];
                string tableName = tableDef.Name;
                if (tableName.StartsWith("MSys", StringComparison.OrdinalIgnoreCase) || tableName.StartsWith("~")
                    || !string.IsNullOrEmpty((string)tableDef.Connect))
                    continue;

                var keyFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < tableDef.Indexes.Count; i++)
                {
                    var index = tableDef.Indexes[i];
                    if (!(bool)index.Primary) continue;
                    for (int f = 0; f < index.Fields.Count; f++)
                        keyFields.Add((string)index.Fields[f].Name);
                }

                var columns = new List<ColumnDefinition>();
                for (int f = 0; f < tableDef.Fields.Count; f++)
                {
                    var field = tableDef.Fields[f];
                    string fieldName = field.Name;
                    columns.Add(new ColumnDefinition
                    {
                        Name = fieldName,
                        AccessType = MapFieldType((int)field.Type, (int)field.Attributes),
                        Required = (bool)field.Required,
                        DefaultValue = field.DefaultValue?.ToString(),
                        IsPrimaryKey = keyFields.Contains(fieldName)
                    });
                }

                tables.Add((tableName, columns));
            }
        }
        finally
        {
            db.Close();
        }

        return tables;
    }

    /// <summary>
    /// Maps a DAO field type to the wizard's Access type names; other types pass through as their
    /// number.
    /// </summary>
    private static string MapFieldType(int type, int attributes) => type switch
    {
        1 => "YESNO",
        2 => "BYTE",
        3 => "INTEGER",
        4 => (attributes & 16) != 0 ? "COUNTER" : "LONG", // dbAutoIncrField
        5 => "CURRENCY",
        6 => "SINGLE",
        7 => "DOUBLE",
        8 => "DATETIME",
        9 => "BINARY",
        10 => "TEXT",
        11 => "OLEOBJECT",
        12 => (attributes & 32768) != 0 ? "HYPERLINK" : "MEMO", // dbHyperlinkField
        15 => "GUID",
        20 => "DECIMAL",
        _ => type.ToString()
    };

    /// <summary>
    /// Creates the Access database engine; fails when it is not installed, as on any host but
    /// Windows.
    /// </summary>
    private static dynamic CreateEngine()
    {
        var engineType = Type.GetTypeFromProgID("DAO.DBEngine.120")
            ?? throw new InvalidOperationException("the Access database engine (DAO.DBEngine.120) is not installed");
        return Activator.CreateInstance(engineType)!;
    }

    /// <summary>
    /// The stored password as DAO's ";pwd=" connect string, or empty when none is stored.
    /// </summary>
    private string PasswordConnect(string filePath)
    {
        var pwd = Passwords?.GetPassword(filePath);
        return pwd != null ? ";pwd=" + pwd : "";
    }

    #region Auto-Fix

    public ConversionResult AutoFix(string filePath, string outputDirectory) =>
        _excelProvider.AutoFix(filePath, outputDirectory);

    #endregion
}
