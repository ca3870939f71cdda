namespace FenlaVik.Core.Models;

/// <summary>
/// Defines the conversion mode for FenlaVik.
/// </summary>
public enum MigrationMode
{
    /// <summary>
    /// Convert old Access formats to modern .accdb within the Access ecosystem.
    /// </summary>
    FixForAccess,

    /// <summary>
    /// Analyze Access databases and generate a migration plan to convert Access schema to SQL Server.
    /// </summary>
    MigrateToSqlServer
}
