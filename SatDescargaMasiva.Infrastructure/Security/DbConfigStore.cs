/*
 * Reads and writes a small JSON settings file holding the database provider, the data folder and
 * the connection string; the connection string is encrypted with LocalKeyProtector's per-user key
 * and stored as base64. Every getter reloads the file, so a save is seen by the next call with no
 * cached copy. A missing or malformed file reads as no settings, with SQLite as the provider. It
 * also builds SQL Server and PostgreSQL connection strings from separate fields.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Npgsql;
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.Domain.Models;

namespace SatDescargaMasiva.Infrastructure.Security;

/// <summary>
/// Keeps the chosen provider, connection string and data folder in a settings file under the
/// user's application-data folder. The connection string (and so its password) is stored
/// protected with the user's local key.
/// </summary>
public class DbConfigStore : IDbConfigService
{
    private readonly string _configPath;

    public DbConfigStore(string? configPath = null)
    {
        // Callers such as tests can point at another file; by default it sits under the user's
        // roaming application data.
        _configPath = configPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SatDescargaMasiva", "dbconfig.json");
    }

    private sealed class StoredConfig
    {
        public DbProviderType Provider { get; set; }
        public string ConnectionStringProtected { get; set; } = string.Empty;
        public string? DataFolder { get; set; }
    }

    public bool ConfigExists() => File.Exists(_configPath);

    /// <summary>
    /// Returns false with an empty string when there is no readable settings file, or when the
    /// stored value cannot be base64-decoded or unprotected with the current user key.
    /// </summary>
    public bool TryLoadConfig(out string connectionString)
    {
        connectionString = string.Empty;
        var config = Load();
        if (config == null) return false;
        try
        {
            var key = LocalKeyProtector.LoadOrCreateKey(LocalKeyProtector.UserKeyPath);
            connectionString = Encoding.UTF8.GetString(
                LocalKeyProtector.Unprotect(Convert.FromBase64String(config.ConnectionStringProtected), key));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Both shorter overloads keep what is already saved: the current provider (SQLite when there
    /// is no file) and the current data folder.
    /// </summary>
    public void SaveConfig(string connectionString) => SaveConfig(connectionString, GetProvider());

    public void SaveConfig(string connectionString, DbProviderType provider) =>
        SaveConfig(connectionString, provider, Load()?.DataFolder);

    public void SaveConfig(string connectionString, DbProviderType provider, string? dataFolder)
    {
        var key = LocalKeyProtector.LoadOrCreateKey(LocalKeyProtector.UserKeyPath);
        var config = new StoredConfig
        {
            Provider = provider,
            ConnectionStringProtected = Convert.ToBase64String(
                LocalKeyProtector.Protect(Encoding.UTF8.GetBytes(connectionString), key)),
            DataFolder = dataFolder
        };
        // Creates the settings folder on the first save; the whole file is overwritten on each
        // save.
        Directory.CreateDirectory(Path.GetDirectoryName(_configPath)!);
        File.WriteAllText(_configPath, JsonSerializer.Serialize(config));
    }

    public void DeleteConfig()
    {
        if (File.Exists(_configPath))
            File.Delete(_configPath);
    }

    public string BuildConnectionString(string server, string user, string password, string database) =>
        new SqlConnectionStringBuilder
        {
            DataSource = server,
            InitialCatalog = database,
            UserID = user,
            Password = password,
            TrustServerCertificate = true
        }.ConnectionString;

    public string BuildPostgreSqlConnectionString(string server, int port, string user, string password, string database) =>
        new NpgsqlConnectionStringBuilder
        {
            Host = server,
            Port = port,
            Username = user,
            Password = password,
            Database = database
        }.ConnectionString;

    /// <summary>
    /// No file, or a file that is not valid JSON, means SQLite.
    /// </summary>
    public DbProviderType GetProvider() => Load()?.Provider ?? DbProviderType.Sqlite;

    public bool TryGetDataFolder(out string dataFolder)
    {
        // An unset or empty folder returns false.
        dataFolder = Load()?.DataFolder ?? string.Empty;
        return !string.IsNullOrEmpty(dataFolder);
    }

    private StoredConfig? Load()
    {
        // Only JsonException is swallowed; read errors such as a locked file propagate to the
        // caller.
        try
        {
            return File.Exists(_configPath)
                ? JsonSerializer.Deserialize<StoredConfig>(File.ReadAllText(_configPath))
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
