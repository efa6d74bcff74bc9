/*
 * Builds SQL Server connection strings from a master connection string that is loaded from the
 * config store once and then reused. Each RFC gets its own database by swapping only the catalog,
 * while the master server and credentials stay the same. Database creation is handed to
 * SqlServerInitializer with both strings.
 */
using Microsoft.Data.SqlClient;
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.Domain.Models;
using SatDescargaMasiva.Infrastructure.Security;

namespace SatDescargaMasiva.Infrastructure.Persistence;

public class SqlServerConnectionFactory : IDbConnectionFactory
{
    private readonly DbConfigStore _configStore;
    /// <summary>
    /// Cached after the first successful load; a failed load throws and leaves this null, so a
    /// later call tries again.
    /// </summary>
    private string? _masterConnectionString;

    public SqlServerConnectionFactory(DbConfigStore configStore)
    {
        _configStore = configStore;
    }

    public string GetMasterConnectionString()
    {
        if (_masterConnectionString == null)
        {
            if (!_configStore.TryLoadConfig(out var connectionString) || connectionString == null)
                throw new InvalidOperationException("No se pudo cargar la conexión maestra.");
            _masterConnectionString = connectionString;
        }
        return _masterConnectionString;
    }

    public string GetRfcConnectionString(string rfc)
    {
        var builder = new SqlConnectionStringBuilder(GetMasterConnectionString());
        // Only letters and digits are kept, so "ABC-123&X" becomes catalog "SatCFDI_ABC123X";
        // non-ASCII letters such as Ñ also pass.
        builder.InitialCatalog = SanitizeRfcForDbName(rfc);
        return builder.ConnectionString;
    }

    public async Task EnsureRfcDatabaseAsync(string rfc)
    {
        var rfcConnectionString = GetRfcConnectionString(rfc);
        var initializer = new SqlServerInitializer();
        await initializer.EnsureMasterDatabaseAsync(rfcConnectionString);
        await initializer.EnsureRfcDatabaseAsync(rfc, GetMasterConnectionString());
    }

    public DbProviderType GetProvider()
    {
        return DbProviderType.SqlServer;
    }

    private static string SanitizeRfcForDbName(string rfc)
    {
        // Para SQL Server el nombre de BD puede tener ciertos caracteres.
        return "SatCFDI_" + new string(rfc.Where(char.IsLetterOrDigit).ToArray());
    }
}
