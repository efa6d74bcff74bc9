using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SatDescargaMasiva.Infrastructure.Persistence;
using System.Data.Common;

namespace SatDescargaMasiva.Infrastructure.Persistence
{
    /// <summary>
    /// SQLite side of IDbInitializer: a master database file plus one data.db per RFC under a
    /// shared root folder, with additive schema backfill for RFC databases created by older builds.
    /// </summary>
    public class SqliteInitializer : IDbInitializer
    {
        private static readonly string BasePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SatCFDI");

        // SQLite: Ya no necesita conexión maestra. Pero IDbInitializer.EnsureMasterDatabaseAsync recibe la connectionString
        public Task EnsureMasterDatabaseAsync(string connectionString)
        {
            // Extraemos la carpeta y nos aseguramos de que exista
            var dataFolder = ExtractDataFolder(connectionString);
            // SQLite creates the database file on first connection but not its folder, so the
            // folder must exist beforehand.
            Directory.CreateDirectory(dataFolder);
            // SQLite crea el archivo al conectar; EnsureMasterSchemaAsync lo fuerza.
            return Task.CompletedTask;
        }

        public async Task EnsureMasterSchemaAsync(string connectionString)
        {
            // La connectionString aquí es la de Master.db
            // Creamos el context desde la connection string y aseguramos que la BD exista
            var optionsBuilder = new DbContextOptionsBuilder<MasterDbContext>();
            optionsBuilder.UseSqlite(connectionString);
            
            using var context = new MasterDbContext(optionsBuilder.Options);
            // EnsureCreatedAsync does nothing if the file already has tables, so new tables or
            // columns in the model never reach an existing Master.db.
            await context.Database.EnsureCreatedAsync();
        }

        public async Task EnsureRfcDatabaseAsync(string rfc, string masterConnectionString)
        {
            var dataFolder = ExtractDataFolder(masterConnectionString);
            var rfcFolder = Path.Combine(dataFolder, rfc);
            Directory.CreateDirectory(rfcFolder);

            // Same layout as GetRfcConnectionString: <root>/<rfc>/data.db, with root taken from
            // the master file's folder.
            var dbPath = Path.Combine(rfcFolder, "data.db");
            var connString = $"Data Source={dbPath}";

            var optionsBuilder = new DbContextOptionsBuilder<Persistence.SatDbContext>();
            optionsBuilder.UseSqlite(connString);

            using var context = new Persistence.SatDbContext(optionsBuilder.Options);
            // EnsureCreatedAsync skips existing databases, which is why the incremental step below
            // must run after it, not instead of it.
            await context.Database.EnsureCreatedAsync();

            // Ejecutar migraciones incrementales de columna para bases de datos ya existentes
            EnsureRfcSchemaUpToDate(connString);
        }

        /// <summary>
        /// Verifica y agrega columnas/tablas faltantes en la BD RFC (migración incremental para BDs existentes).
        /// Las columnas EstadoSat, CodigoEstadoSat, PaquetesIds se usan para persistir la información
        /// del estado de verificación con el SAT.
        /// </summary>
        private static void EnsureRfcSchemaUpToDate(string connectionString)
        {
            // Any failure here is swallowed, so an RFC database can stay on the old schema while
            // initialization still reports success.
            try
            {
                using var conn = new SqliteConnection(connectionString);
                conn.Open();

                // Obtener columnas existentes de la tabla SolicitudesDescarga
                var existingColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var cmd = conn.CreateCommand())
                {
                    // Table_info returns no rows for a missing table, so every column below would
                    // then be attempted and the first ALTER throws into the catch.
                    cmd.CommandText = "PRAGMA table_info('SolicitudesDescarga')";
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        existingColumns.Add(reader.GetString(1)); // column name is index 1
                    }
                }

                // Columnas a asegurar en SolicitudesDescarga
                var columnsToEnsure = new Dictionary<string, string>
                {
                    { "UltimaVerificacion", "ALTER TABLE SolicitudesDescarga ADD COLUMN UltimaVerificacion TEXT" },
                    { "EstadoSat", "ALTER TABLE SolicitudesDescarga ADD COLUMN EstadoSat TEXT" },
                    { "CodigoEstadoSat", "ALTER TABLE SolicitudesDescarga ADD COLUMN CodigoEstadoSat TEXT" },
                    { "PaquetesIds", "ALTER TABLE SolicitudesDescarga ADD COLUMN PaquetesIds TEXT" },
                    { "EsDiferido", "ALTER TABLE SolicitudesDescarga ADD COLUMN EsDiferido INTEGER NOT NULL DEFAULT 0" }
                };

                // Each ALTER runs only when its column is absent, so running this again on an
                // up-to-date database changes nothing.
                foreach (var (column, alterSql) in columnsToEnsure)
                {
                    if (!existingColumns.Contains(column))
                    {
                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = alterSql;
                        cmd.ExecuteNonQuery();
                    }
                }

                // Asegurar tabla CfdIImpuestos existe (para BD creada antes de su introducción)
                using (var cmd = conn.CreateCommand())
                {
                    // Must match the table EF creates for new databases, or old and new RFC
                    // databases end up with different schemas.
                    cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS ""CfdIImpuestos"" (
                    ""Id"" TEXT NOT NULL PRIMARY KEY,
                    ""CfdiDescargadoId"" TEXT NOT NULL,
                    ""Tipo"" TEXT NULL,
                    ""Impuesto"" TEXT NULL,
                    ""TipoFactor"" TEXT NULL,
                    ""TasaOCuota"" TEXT NULL,
                    ""Base"" TEXT NULL,
                    ""Importe"" TEXT NULL,
                    CONSTRAINT ""FK_CfdIImpuestos_CfdIsDescargados_CfdiDescargadoId""
                        FOREIGN KEY (""CfdiDescargadoId"") REFERENCES ""CfdIsDescargados"" (""Id"") ON DELETE CASCADE
                )";
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                CREATE INDEX IF NOT EXISTS ""IX_CfdIImpuesto_CfdiDescargadoId"" ON ""CfdIImpuestos"" (""CfdiDescargadoId"")";
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
                // No fallar la inicialización por errores de migración incremental
            }
        }

        public void EnsureMasterSchemaUpToDate(string connectionString)
        {
        }

        public async Task MigrateLegacySharedDbAsync(string masterConnectionString)
        {
            // En la arquitectura SQL Server teníamos migraciones antiguas de DB compartida.
            // Como estamos partiendo a 1.0.10 con SQLite multipath, omitimos migración que dependa de SQL Server.
            await Task.CompletedTask;
        }

        public static string GetMasterConnectionString(string? dataFolder = null)
        {
            // Both helpers create the folder so the SQLite file can be created on first connect.
            var root = dataFolder ?? BasePath;
            Directory.CreateDirectory(root);
            return $"Data Source={Path.Combine(root, "Master.db")}";
        }

        public static string GetRfcConnectionString(string rfc, string? dataFolder = null)
        {
            var rfcFolder = Path.Combine(dataFolder ?? BasePath, rfc);
            Directory.CreateDirectory(rfcFolder);
            return $"Data Source={Path.Combine(rfcFolder, "data.db")}";
        }

        // Extrae la carpeta raíz desde una connection string de Master.db
        // Formato esperado: "Data Source=C:\...\Master.db"
        private static string ExtractDataFolder(string masterConnectionString)
        {
            try
            {
                // Reconstruir a DbConnectionStringBuilder para extraer el path del archivo
                var builder = new DbConnectionStringBuilder { ConnectionString = masterConnectionString };
                // For "Data Source=C:\data\Master.db" this yields "C:\data"; a bare "Master.db"
                // has an empty directory, not null, and is returned as is.
                if (builder.TryGetValue("Data Source", out var ds) && ds is string dsPath)
                {
                    var dir = Path.GetDirectoryName(dsPath);
                    if (dir != null) return dir;
                }
            }
            catch {}
            // Reached when the string fails to parse, has no Data Source, or has a root path with
            // no parent directory.
            return BasePath;
        }
    }
}
