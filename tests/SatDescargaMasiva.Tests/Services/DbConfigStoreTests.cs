/*
 * Exercises DbConfigStore against a file in a new temporary folder. A missing file reports no
 * configuration. SQLite, PostgreSQL and SQL Server settings are then saved in turn and read back
 * through a second instance on the same path. Deletion then removes the configuration for both
 * instances.
 */
using SatDescargaMasiva.Domain.Models;
using SatDescargaMasiva.Infrastructure.Security;

namespace SatDescargaMasiva.Tests.Services;

public class DbConfigStoreTests
{
    [Fact]
    public void SavesAndLoadsEachProvider_PasswordNotPlain_AndDeletes()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("satdm-cfg-").FullName, "dbconfig.json");
        var store = new DbConfigStore(path);
        Assert.False(store.ConfigExists());
        Assert.False(store.TryLoadConfig(out _));

        store.SaveConfig("Data Source=/datos/Master.db", DbProviderType.Sqlite, "/datos");
        // This second instance is created once but sees each later save, so its reads come from
        // the file rather than from the saving instance.
        var reloaded = new DbConfigStore(path);
        Assert.Equal(DbProviderType.Sqlite, reloaded.GetProvider());
        Assert.True(reloaded.TryGetDataFolder(out var folder));
        Assert.Equal("/datos", folder);

        var pg = store.BuildPostgreSqlConnectionString("localhost", 5433, "usuario", "S3creta!", "SatMaster");
        store.SaveConfig(pg, DbProviderType.PostgreSql);
        Assert.Equal(DbProviderType.PostgreSql, reloaded.GetProvider());
        Assert.True(reloaded.TryLoadConfig(out var loaded));
        Assert.Equal(pg, loaded);
        Assert.Contains("Port=5433", loaded);
        // The raw file must not contain the password in plain text, yet TryLoadConfig above
        // returned exactly the string that was saved.
        Assert.DoesNotContain("S3creta!", File.ReadAllText(path));

        var sql = store.BuildConnectionString("servidor", "sa", "Otra#1", "SatMaster");
        store.SaveConfig(sql, DbProviderType.SqlServer);
        Assert.Equal(DbProviderType.SqlServer, reloaded.GetProvider());
        Assert.True(reloaded.TryLoadConfig(out var loadedSql));
        // For SQL Server, the database name passed last to BuildConnectionString appears as
        // Initial Catalog.
        Assert.Contains("Initial Catalog=SatMaster", loadedSql);

        store.DeleteConfig();
        Assert.False(reloaded.ConfigExists());
    }
}
