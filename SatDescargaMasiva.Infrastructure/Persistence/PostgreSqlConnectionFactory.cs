/*
 * Builds PostgreSQL connection strings. The master string is loaded once from DbConfigStore and
 * cached, and each RFC gets its own database on the same server with the same credentials.
 * EnsureRfcDatabaseAsync uses PostgreSqlInitializer to create that database and its schema.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.Domain.Models;
using SatDescargaMasiva.Infrastructure.Security;

namespace SatDescargaMasiva.Infrastructure.Persistence
{
    public class PostgreSqlConnectionFactory : IDbConnectionFactory
    {
        private readonly DbConfigStore _configStore;
        /// <summary>
        /// Stays null until the first successful load. A failed load throws, and the next call
        /// tries to load again.
        /// </summary>
        private string? _masterConnectionString;

        // As PostgreSqlInitializer: the DbContexts on these connection strings may be Npgsql's first use.
        static PostgreSqlConnectionFactory() => AppContext.SetSwitch(PostgreSqlInitializer.LegacyTimestampSwitch, true);

        public PostgreSqlConnectionFactory(DbConfigStore configStore)
        {
            _configStore = configStore;
        }

        public string GetMasterConnectionString()
        {
            if (_masterConnectionString == null)
            {
                if (!_configStore.TryLoadConfig(out string? connStr) || connStr == null)
                {
                    throw new InvalidOperationException("No se pudo cargar la conexión maestra.");
                }
                _masterConnectionString = connStr;
            }
            return _masterConnectionString;
        }

        public string GetRfcConnectionString(string rfc)
        {
            var builder = new NpgsqlConnectionStringBuilder(GetMasterConnectionString());
            builder.Database = SanitizeRfcForDbName(rfc);
            return builder.ConnectionString;
        }

        public DbProviderType GetProvider() => DbProviderType.PostgreSql;

        public async Task EnsureRfcDatabaseAsync(string rfc)
        {
            var rfcConnectionString = GetRfcConnectionString(rfc);
            // The EnsureMasterDatabaseAsync call below creates whichever database its string
            // names, here the RFC database. EnsureRfcDatabaseAsync then builds that database's
            // schema, starting from the master string.
            var initializer = new PostgreSqlInitializer();
            
            // Garantizar base de datos física y esquema
            await initializer.EnsureMasterDatabaseAsync(rfcConnectionString);
            await initializer.EnsureRfcDatabaseAsync(rfc, GetMasterConnectionString());
        }

        /// <summary>
        /// Keeps only letters and digits, so "ABC-12 3" becomes "SatCFDI_ABC123".
        /// PostgreSqlInitializer.EnsureRfcDatabaseAsync derives the name the same way, and both
        /// must stay in step or the schema lands in a different database.
        /// </summary>
        private static string SanitizeRfcForDbName(string rfc)
        {
            var sanitized = new string(rfc.Where(char.IsLetterOrDigit).ToArray());
            return "SatCFDI_" + sanitized;
        }
    }
}
