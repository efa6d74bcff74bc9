/*
 * Declares the database setup steps: ensuring the master database and its schema exist and are
 * current, creating per-RFC databases, and migrating a legacy shared database.
 */
using System.Threading.Tasks;

namespace SatDescargaMasiva.Infrastructure.Persistence;

public interface IDbInitializer
{
    Task EnsureMasterDatabaseAsync(string connectionString);
    Task EnsureMasterSchemaAsync(string connectionString);
    void EnsureMasterSchemaUpToDate(string connectionString);
    Task EnsureRfcDatabaseAsync(string rfc, string masterConnectionString);
    Task MigrateLegacySharedDbAsync(string masterConnectionString);
}
