/*
 * Builds SQLite connection strings from the data folder held by DbConfigStore. The master
 * connection string is computed on first use and cached; per-RFC strings are recomputed on every
 * call. EnsureRfcDatabaseAsync resolves the master string and passes it to SqliteInitializer to
 * prepare a contributor's database.
 */
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.Domain.Models;
using SatDescargaMasiva.Infrastructure.Security;

namespace SatDescargaMasiva.Infrastructure.Persistence;

public class SqliteConnectionFactory : IDbConnectionFactory
{
    private readonly DbConfigStore _configStore;
    private string? _masterConnectionString;

    public SqliteConnectionFactory(DbConfigStore configStore)
    {
        _configStore = configStore;
    }

    public string GetMasterConnectionString()
    {
        // The cache is set only after the folder loads, so a failed load throws and is retried on
        // the next call.
        if (_masterConnectionString == null)
        {
            if (!_configStore.TryGetDataFolder(out var dataFolder) || dataFolder == null)
            {
                throw new InvalidOperationException("No se pudo cargar la carpeta de datos.");
            }
            _masterConnectionString = SqliteInitializer.GetMasterConnectionString(dataFolder);
        }
        return _masterConnectionString;
    }

    public string GetRfcConnectionString(string rfc)
    {
        // Unlike the master string, this is not cached, so the data folder is read again for each
        // RFC request.
        if (!_configStore.TryGetDataFolder(out var dataFolder) || dataFolder == null)
        {
            throw new InvalidOperationException("No se pudo cargar la carpeta de datos.");
        }
        return SqliteInitializer.GetRfcConnectionString(rfc, dataFolder);
    }

    public SatDescargaMasiva.Domain.Models.DbProviderType GetProvider() => SatDescargaMasiva.Domain.Models.DbProviderType.Sqlite;

    public async Task EnsureRfcDatabaseAsync(string rfc)
    {
        var masterConnString = GetMasterConnectionString();
        var initializer = new SqliteInitializer();
        await initializer.EnsureRfcDatabaseAsync(rfc, masterConnString);
    }
}
