/*
 * Forwards each database setup call unchanged to the injected IDbInitializer, so the provider
 * chosen at construction decides how the master and per-RFC databases are created and updated. The
 * class holds no other state.
 */
namespace SatDescargaMasiva.Infrastructure.Persistence;

public class DbInitializer
{
    private readonly IDbInitializer _provider;

    public DbInitializer(IDbInitializer provider)
    {
        _provider = provider;
    }

    public Task EnsureMasterDatabaseAsync(string connectionString) => _provider.EnsureMasterDatabaseAsync(connectionString);
    public Task EnsureMasterSchemaAsync(string connectionString) => _provider.EnsureMasterSchemaAsync(connectionString);
    public Task EnsureRfcDatabaseAsync(string rfc, string masterConnectionString) => _provider.EnsureRfcDatabaseAsync(rfc, masterConnectionString);
    public void EnsureMasterSchemaUpToDate(string connectionString) => _provider.EnsureMasterSchemaUpToDate(connectionString);
    public Task MigrateLegacySharedDbAsync(string masterConnectionString) => _provider.MigrateLegacySharedDbAsync(masterConnectionString);
}
