/*
 * Walks the wizard's PostgreSQL path against a new, uniquely named database. A wrong password
 * fails the server test with PostgreSQL's message. The right password passes while the database
 * does not yet exist. The database and its schema are then created, the config is saved, and a new
 * store reads it back. The finally block drops the database and deletes the temp folder whatever
 * happens.
 */
using SatDescargaMasiva.Domain.Models;
using SatDescargaMasiva.Infrastructure.Persistence;
using SatDescargaMasiva.Infrastructure.Security;

namespace SatDescargaMasiva.Tests.PostgreSql;

/// <summary>
/// The service calls DbConfigWizardViewModel makes for PostgreSQL: TestConnection (server, then
/// database) and Save (create the confirmed database, its schema, then the settings file).
/// </summary>
public class PostgreSqlWizardTests
{
    [Fact]
    public async Task Wizard_TestsServer_CreatesMissingDatabaseAndSchema_SavesConfig_AndReportsWrongPassword()
    {
        var database = PgServer.UniqueName("satdm_wizard");
        var folder = Directory.CreateTempSubdirectory("satdm-pg-").FullName;
        var configPath = Path.Combine(folder, "dbconfig.json");
        var store = new DbConfigStore(configPath);
        var initializer = new PostgreSqlInitializer();
        try
        {
            // Only the password differs from the good connection string, so the failure shows the
            // server's authentication error.
            var wrong = PgServer.ConnectionString(store, database, "no-es-la-clave");
            var (wrongOk, wrongError) = await initializer.TestServerConnectionAsync(wrong);
            Assert.False(wrongOk);
            Assert.Contains("password authentication failed", wrongError);

            var connectionString = PgServer.ConnectionString(store, database);
            Assert.Equal((true, null), await initializer.TestServerConnectionAsync(connectionString));
            // A result of (false, null) means the server answered and the database is simply
            // absent.
            Assert.Equal((false, null), await initializer.CheckDatabaseExistsAsync(connectionString));

            // Save after the user confirmed creating it; the schema step runs again on an existing one.
            await initializer.EnsureMasterDatabaseAsync(connectionString);
            await initializer.EnsureMasterSchemaAsync(connectionString);
            await initializer.EnsureMasterSchemaAsync(connectionString);
            store.SaveConfig(connectionString, DbProviderType.PostgreSql);

            Assert.Equal((true, null), await initializer.CheckDatabaseExistsAsync(connectionString));
            // A second DbConfigStore on the same path reads the file, not the first store's
            // memory.
            var saved = new DbConfigStore(configPath);
            Assert.Equal(DbProviderType.PostgreSql, saved.GetProvider());
            Assert.True(saved.TryLoadConfig(out var loaded));
            Assert.Equal(connectionString, loaded);
            Assert.Equal((true, null), await initializer.TestConnectionAsync(loaded));
        }
        finally
        {
            await PgServer.DropDatabasesAsync(database);
            Directory.Delete(folder, true);
        }
    }
}
