using Npgsql;
using SatDescargaMasiva.Infrastructure.Security;

namespace SatDescargaMasiva.Tests.PostgreSql;

/// <summary>
/// The PostgreSQL server that .ci/postgres.sh starts: SATDM_PG_HOST/PORT/USER/PASSWORD, or the
/// script's defaults when they are unset.
/// </summary>
internal static class PgServer
{
    public static string Host => Env("SATDM_PG_HOST", "127.0.0.1");
    public static int Port => int.Parse(Env("SATDM_PG_PORT", "5432"));
    public static string User => Env("SATDM_PG_USER", "satdm");
    public static string Password => Env("SATDM_PG_PASSWORD", "satdm");

    private static string Env(string name, string fallback) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;

    public static string UniqueName(string prefix) => $"{prefix}_{Guid.NewGuid():N}"[..(prefix.Length + 13)];

    /// <summary>The connection string as the wizard builds it.</summary>
    public static string ConnectionString(DbConfigStore store, string database, string? password = null) =>
        store.BuildPostgreSqlConnectionString(Host, Port, User, password ?? Password, database);

    /// <summary>
    /// Call it after the test made a PostgreSqlInitializer: the program sets Npgsql's timestamp
    /// switch there, before Npgsql's first use in the process.
    /// </summary>
    public static async Task DropDatabasesAsync(params string[] names)
    {
        NpgsqlConnection.ClearAllPools();
        await using var conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
        {
            Host = Host, Port = Port, Username = User, Password = Password, Database = "postgres"
        }.ConnectionString);
        await conn.OpenAsync();
        foreach (var name in names)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = $"DROP DATABASE IF EXISTS \"{name.Replace("\"", "\"\"")}\" WITH (FORCE)";
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
