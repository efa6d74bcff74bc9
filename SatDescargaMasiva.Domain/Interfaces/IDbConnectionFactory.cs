/*
 * Supplies master and per-RFC connection strings, ensures an RFC database, and reports the
 * provider.
 */
using SatDescargaMasiva.Domain.Models;

namespace SatDescargaMasiva.Domain.Interfaces;

public interface IDbConnectionFactory
{
    string GetMasterConnectionString();
    string GetRfcConnectionString(string rfc);
    Task EnsureRfcDatabaseAsync(string rfc);
    DbProviderType GetProvider();
}
