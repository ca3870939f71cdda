namespace FenlaVik.Core.Access;

/// <summary>
/// Held by SqlServerMigrationWizard for rewriting Jet SQL for SQL Server; it has no members yet, and
/// nothing calls it.
/// </summary>
public class JetSqlModernizer
{
}
