/*
 * Lists the database engines that the configuration and connection factory report.
 */
namespace SatDescargaMasiva.Domain.Models;

public enum DbProviderType
{
    SqlServer,
    Sqlite,
    PostgreSql
}
