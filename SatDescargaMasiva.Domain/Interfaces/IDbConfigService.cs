/*
 * Manages stored database settings: check, load, save or delete the connection string, build one
 * from server, user, password and database, and report provider and data folder.
 */
namespace SatDescargaMasiva.Domain.Interfaces;

using SatDescargaMasiva.Domain.Models;

public interface IDbConfigService
{
    bool ConfigExists();
    bool TryLoadConfig(out string connectionString);
    void SaveConfig(string connectionString);
    void DeleteConfig();
    string BuildConnectionString(string server, string user, string password, string database);
    DbProviderType GetProvider();
    bool TryGetDataFolder(out string dataFolder);
}
