namespace FenlaVik.Core.Access;

/// <summary>
/// Rewrites Jet SQL for SQL Server; held by SqlServerMigrationWizard, which calls nothing on it yet.
/// </summary>
public class JetSqlModernizer
{
}
