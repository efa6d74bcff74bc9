/*
 * Creates PostgreSQL databases and schemas for the master database and for each RFC's database,
 * and tests connections. To create a database it connects to the server's "postgres" database,
 * since the target may not exist yet, checks pg_database by name and issues CREATE DATABASE only
 * when the name is absent. Schemas come from EnsureCreatedAsync on MasterDbContext or
 * SatDbContext. The RFC path then runs repeatable ALTER and CREATE statements so that existing
 * databases gain later columns and tables. The test and check methods return PostgreSQL errors as
 * a message instead of throwing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using SatDescargaMasiva.Domain.Interfaces;

namespace SatDescargaMasiva.Infrastructure.Persistence
{
    public class PostgreSqlInitializer : IDbInitializer
    {
        /// <summary>
        /// The schema keeps DateTime values as "timestamp" (see EnsureRfcSchemaUpToDate): CFDI dates
        /// in local time beside UTC stamps. Npgsql writes DateTime of any kind there only with its
        /// legacy timestamp switch, which must be set before Npgsql is first used.
        /// </summary>
        internal const string LegacyTimestampSwitch = "Npgsql.EnableLegacyTimestampBehavior";

        /// <summary>
        /// Runs before the first instance is created, so every initializer has the switch set
        /// before its own Npgsql work.
        /// </summary>
        static PostgreSqlInitializer() => AppContext.SetSwitch(LegacyTimestampSwitch, true);

        public async Task EnsureMasterDatabaseAsync(string connectionString)
        {
            var builder = new NpgsqlConnectionStringBuilder(connectionString);
            var databaseName = builder.Database;
            builder.Database = "postgres";
            var serverConnectionString = builder.ConnectionString;

            await using var conn = new NpgsqlConnection(serverConnectionString);
            await conn.OpenAsync();
            
            using var checkCmd = conn.CreateCommand();
            // datname is compared exactly, so the case must match the stored name, which keeps its
            // case because CREATE DATABASE below quotes it.
            checkCmd.CommandText = "SELECT COUNT(*) FROM pg_database WHERE datname = @dbName";
            checkCmd.Parameters.AddWithValue("@dbName", databaseName!);
            // COUNT(*) comes back as a PostgreSQL bigint and is read as long. Any count above zero
            // means the database exists.
            var exists = (long)(await checkCmd.ExecuteScalarAsync() ?? 0L) > 0;

            if (!exists)
            {
                // CREATE DATABASE takes no parameter for its name, so the name is quoted as an
                // identifier with inner double quotes doubled: my"db becomes "my""db".
                var quotedName = databaseName?.Replace("\"", "\"\"");
                using var createCmd = conn.CreateCommand();
                createCmd.CommandText = $"CREATE DATABASE \"{quotedName}\" ENCODING 'UTF8'";
                await createCmd.ExecuteNonQueryAsync();
            }
        }

        public async Task EnsureMasterSchemaAsync(string connectionString)
        {
            var optionsBuilder = new DbContextOptionsBuilder<MasterDbContext>();
            optionsBuilder.UseNpgsql(connectionString);

            using var context = new MasterDbContext(optionsBuilder.Options);
            // EnsureCreatedAsync creates the model's tables only when the database has none. It
            // does not add tables or columns to a master database that already has tables.
            await context.Database.EnsureCreatedAsync();
        }

        public async Task EnsureRfcDatabaseAsync(string rfc, string masterConnectionString)
        {
            var rfcBuilder = new NpgsqlConnectionStringBuilder(masterConnectionString);
            // Uses the same naming as PostgreSqlConnectionFactory: "SatCFDI_" followed by only the
            // letters and digits of the RFC.
            var sanitized = new string(rfc.Where(char.IsLetterOrDigit).ToArray());
            rfcBuilder.Database = "SatCFDI_" + sanitized;
            
            // The database must exist before the schema step connects to it.
            await EnsureDatabaseInternalAsync(rfcBuilder.ConnectionString);
            await EnsureSchemaAsync(rfcBuilder.ConnectionString);
        }

        public void EnsureMasterSchemaUpToDate(string connectionString) { }

        public Task MigrateLegacySharedDbAsync(string masterConnectionString) => Task.CompletedTask;

        /// <summary>
        /// Opening the connection is the whole test. PostgresException and
        /// InvalidOperationException become (false, message), and any other exception type reaches
        /// the caller.
        /// </summary>
        public async Task<(bool Success, string? ErrorMessage)> TestConnectionAsync(string connectionString)
        {
            try
            {
                await using var connection = new NpgsqlConnection(connectionString);
                await connection.OpenAsync();
                return (true, null);
            }
            catch (PostgresException ex)
            {
                return (false, ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                return (false, ex.Message);
            }
        }

        public async Task<(bool Success, string? ErrorMessage)> TestServerConnectionAsync(string connectionString)
        {
            try
            {
                // Switches to the "postgres" database, so the test checks that the server is
                // reachable and the credentials work whether or not the named database exists.
                var serverBuilder = new NpgsqlConnectionStringBuilder(connectionString)
                {
                    Database = "postgres"
                };
                await using var connection = new NpgsqlConnection(serverBuilder.ConnectionString);
                await connection.OpenAsync();
                return (true, null);
            }
            catch (PostgresException ex)
            {
                return (false, ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                return (false, ex.Message);
            }
        }

        public async Task<(bool Exists, string? ErrorMessage)> CheckDatabaseExistsAsync(string connectionString)
        {
            try
            {
                var builder = new NpgsqlConnectionStringBuilder(connectionString);
                var databaseName = builder.Database;
                
                // A blank name returns (false, message) without opening any connection.
                if (string.IsNullOrWhiteSpace(databaseName))
                {
                    return (false, "No se especificó un nombre de base de datos.");
                }

                // The check runs from the "postgres" database, because connecting to a missing
                // database would itself fail.
                builder.Database = "postgres";
                await using var connection = new NpgsqlConnection(builder.ConnectionString);
                await connection.OpenAsync();
                
                using var checkCmd = connection.CreateCommand();
                checkCmd.CommandText = "SELECT COUNT(*) FROM pg_database WHERE datname = @dbName";
                checkCmd.Parameters.AddWithValue("@dbName", databaseName);
                
                var result = (long)(await checkCmd.ExecuteScalarAsync() ?? 0L);
                return (result > 0, null);
            }
            catch (PostgresException ex)
            {
                return (false, ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Follows the same steps as EnsureMasterDatabaseAsync: connect to "postgres", count the
        /// matching pg_database rows, and create the database with UTF8 encoding only when the
        /// count is zero.
        /// </summary>
        private async Task EnsureDatabaseInternalAsync(string connectionString)
        {
            var builder = new NpgsqlConnectionStringBuilder(connectionString);
            var databaseName = builder.Database;
            builder.Database = "postgres";
            var serverConnectionString = builder.ConnectionString;

            await using var conn = new NpgsqlConnection(serverConnectionString);
            await conn.OpenAsync();
            
            using var checkCmd = conn.CreateCommand();
            checkCmd.CommandText = "SELECT COUNT(*) FROM pg_database WHERE datname = @dbName";
            checkCmd.Parameters.AddWithValue("@dbName", databaseName!);
            var exists = (long)(await checkCmd.ExecuteScalarAsync() ?? 0L) > 0;

            if (!exists)
            {
                var quotedName = databaseName?.Replace("\"", "\"\"");
                using var createCmd = conn.CreateCommand();
                createCmd.CommandText = $"CREATE DATABASE \"{quotedName}\" ENCODING 'UTF8'";
                await createCmd.ExecuteNonQueryAsync();
            }
        }

        private async Task EnsureSchemaAsync(string connectionString)
        {
            var optionsBuilder = new DbContextOptionsBuilder<SatDbContext>();
            optionsBuilder.UseNpgsql(connectionString);
            
            using var context = new SatDbContext(optionsBuilder.Options);
            // EnsureCreatedAsync runs first. On a new database it builds the full SatDbContext
            // model, which turns the statements that follow into no-ops. CfdIsDescargados must
            // already exist when the CfdIImpuestos foreign key is created.
            await context.Database.EnsureCreatedAsync();
            EnsureRfcSchemaUpToDate(connectionString);
        }

        /// <summary>
        /// Runs synchronously and outside any transaction, so each statement commits on its own and
        /// a failure leaves the earlier statements applied. IF NOT EXISTS lets every run repeat
        /// them harmlessly. Any error is rethrown as InvalidOperationException, with the original
        /// kept as the inner exception.
        /// </summary>
        private void EnsureRfcSchemaUpToDate(string connectionString)
        {
            try
            {
                using var conn = new NpgsqlConnection(connectionString);
                conn.Open();
                
                var schemaStatements = new[]
                {
                    "ALTER TABLE \"SolicitudesDescarga\" ADD COLUMN IF NOT EXISTS \"UltimaVerificacion\" timestamp NULL",
                    "ALTER TABLE \"SolicitudesDescarga\" ADD COLUMN IF NOT EXISTS \"EstadoSat\" varchar(20) NULL",
                    "ALTER TABLE \"SolicitudesDescarga\" ADD COLUMN IF NOT EXISTS \"CodigoEstadoSat\" varchar(10) NULL",
                    "ALTER TABLE \"SolicitudesDescarga\" ADD COLUMN IF NOT EXISTS \"PaquetesIds\" text NULL",
                    "ALTER TABLE \"SolicitudesDescarga\" ADD COLUMN IF NOT EXISTS \"EsDiferido\" boolean NOT NULL DEFAULT FALSE",
                    
                    @"CREATE TABLE IF NOT EXISTS ""CfdIImpuestos"" (
                        ""Id"" uuid NOT NULL PRIMARY KEY,
                        ""CfdiDescargadoId"" uuid NOT NULL,
                        ""Tipo"" varchar(10) NULL,
                        ""Impuesto"" varchar(10) NULL,
                        ""TipoFactor"" varchar(10) NULL,
                        ""TasaOCuota"" numeric(18,6) NULL,
                        ""Base"" numeric(18,6) NULL,
                        ""Importe"" numeric(18,6) NULL,
                        CONSTRAINT ""FK_CfdIImpuestos_CfdIsDescargados_CfdiDescargadoId""
                            FOREIGN KEY (""CfdiDescargadoId"") REFERENCES ""CfdIsDescargados"" (""Id"") ON DELETE CASCADE
                    )",
                    
                    @"CREATE INDEX IF NOT EXISTS ""IX_CfdIImpuesto_CfdiDescargadoId"" ON ""CfdIImpuestos"" (""CfdiDescargadoId"")"
                };

                // Order matters: the index needs CfdIImpuestos, which the statement before it
                // creates.
                foreach (var sql in schemaStatements)
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Error al actualizar el esquema de RFC (PostgreSQL): {ex.Message}", ex);
            }
        }
    }
}
