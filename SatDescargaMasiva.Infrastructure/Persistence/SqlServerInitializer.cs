/*
 * Creates and upgrades SQL Server databases: a master database that holds the Contribuyentes
 * table, and one database per RFC named SatCFDI_ followed by the RFC's letters and digits.
 * Existence checks and CREATE DATABASE run over a connection to the server's master catalog,
 * reached by swapping only the Initial Catalog of the given connection string. Tables come from EF
 * Core EnsureCreatedAsync on MasterDbContext or SatDbContext, which does nothing when the database
 * already has tables, so IF NOT EXISTS statements then add any newer tables, columns and indexes.
 * For an RFC database the order is database, then EF tables, then those statements, and the
 * migration method repeats that order for each active contributor before copying its rows. The
 * test and check methods return failures as a false flag plus a message instead of throwing.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Infrastructure.Persistence;

/// <summary>
/// SQL Server implementation of database initializer.
/// Handles database creation, schema management and migration.
/// </summary>
public class SqlServerInitializer : IDbInitializer
{
    /// <summary>
    /// Validates the catalog before opening any connection, then works through master because the
    /// target database may not exist yet.
    /// </summary>
    public async Task EnsureMasterDatabaseAsync(string connectionString)
    {
        var builder = new SqlConnectionStringBuilder(connectionString);
        var databaseName = builder.InitialCatalog;

        // An empty or whitespace-only catalog is rejected with ArgumentException, so nothing is
        // created.
        if (string.IsNullOrWhiteSpace(databaseName))
        {
            throw new ArgumentException("Connection string must specify Initial Catalog.", nameof(connectionString));
        }

        // Connect to 'master' to check/create the database
        builder.InitialCatalog = "master";
        // The rebuilt string keeps server, credentials and other settings, and changes only the
        // catalog.
        var masterConnectionString = builder.ConnectionString;

        await using var connection = new SqlConnection(masterConnectionString);
        await connection.OpenAsync();

        await using var checkCommand = connection.CreateCommand();
        checkCommand.CommandText = "SELECT COUNT(*) FROM sys.databases WHERE name = @dbName";
        // The name is sent as a parameter for the lookup. CREATE DATABASE cannot take a parameter
        // for its name, so it is delimited below instead.
        checkCommand.Parameters.AddWithValue("@dbName", databaseName);

        // COUNT(*) comes back as an int, so the cast holds. Zero means no database by that name
        // exists.
        var count = (int)await checkCommand.ExecuteScalarAsync();
        if (count == 0)
        {
            await using var createCommand = connection.CreateCommand();
            // The name is wrapped in brackets and each ] is doubled so it stays one identifier.
            // For example, a]b becomes [a]]b].
            createCommand.CommandText = $"CREATE DATABASE [{databaseName.Replace("]", "]]")}]";
            await createCommand.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// EnsureCreatedAsync builds the MasterDbContext tables only when the database has none.
    /// EnsureMasterSchemaUpToDate then adds what an existing database lacks, and it runs second
    /// because its foreign key needs Contribuyentes.
    /// </summary>
    public async Task EnsureMasterSchemaAsync(string connectionString)
    {
        var builder = new DbContextOptionsBuilder<MasterDbContext>();
        builder.UseSqlServer(connectionString);

        // The EF context is disposed when the method ends. The incremental step opens its own
        // separate SqlConnection.
        using var context = new MasterDbContext(builder.Options);

        // Create tables if they don't exist
        await context.Database.EnsureCreatedAsync();

        // Ensure schema is up to date (add new columns)
        EnsureMasterSchemaUpToDate(connectionString);
    }

    /// <summary>
    /// Builds the RFC connection string with the same sanitizing as the migration method, then
    /// creates the database before its schema. The incremental SQL therefore connects to a catalog
    /// that already exists.
    /// </summary>
    public async Task EnsureRfcDatabaseAsync(string rfc, string masterConnectionString)
    {
        var rfcCs = GetRfcConnectionString(rfc, masterConnectionString);

        await EnsureDatabaseInternalAsync(rfcCs);
        await EnsureSchemaAsync(rfcCs);
    }

    /// <summary>
    /// Ensures the master database has all required columns and tables.
    /// Uses incremental ALTER TABLE statements to add missing schema elements.
    /// </summary>
    public void EnsureMasterSchemaUpToDate(string connectionString)
    {
        // Any failure, including the connection failing to open, is rethrown as
        // InvalidOperationException with the original exception kept as its inner exception.
        try
        {
            using var connection = new SqlConnection(connectionString);
            connection.Open();

            // Add missing columns and tables to Contribuyentes
            var sqlStatements = new[]
            {
                @"
                IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'FielsCentrales' AND schema_id = SCHEMA_ID('dbo'))
                CREATE TABLE FielsCentrales (
                    Id INT IDENTITY PRIMARY KEY,
                    ContribuyenteId INT NOT NULL,
                    CertificadoData VARBINARY(MAX) NOT NULL,
                    KeyEncrypted VARBINARY(MAX) NOT NULL,
                    PasswordEncrypted VARBINARY(MAX) NOT NULL,
                    Creado DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
                    Actualizado DATETIME2 NULL,
                    CONSTRAINT FK_FielsCentrales_Contribuyentes
                        FOREIGN KEY (ContribuyenteId) REFERENCES Contribuyentes(Id) ON DELETE CASCADE,
                    CONSTRAINT UQ_FielsCentrales_ContribuyenteId UNIQUE (ContribuyenteId)
                )",
                @"
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('Contribuyentes') AND name = 'MetodoAutenticacion')
                ALTER TABLE Contribuyentes ADD MetodoAutenticacion nvarchar(20) NOT NULL DEFAULT 'Fiel'",
                @"
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('Contribuyentes') AND name = 'RutaXml')
                ALTER TABLE Contribuyentes ADD RutaXml nvarchar(500) NULL"
            };

            // Statements run in array order on one open connection. Each one is guarded by IF NOT
            // EXISTS, so repeated runs change nothing. The NOT NULL DEFAULT 'Fiel' column fills
            // existing Contribuyentes rows with 'Fiel'.
            foreach (var sql in sqlStatements)
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                // No transaction wraps the loop, so a failing statement stops the rest while
                // earlier ones stay applied.
                command.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Error al actualizar el esquema de base de datos maestra: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Migrates data from the legacy shared database to individual RFC databases.
    /// </summary>
    public async Task MigrateLegacySharedDbAsync(string masterConnectionString)
    {
        // Connect directly to SQL Server to avoid EF Core context issues
        var builder = new SqlConnectionStringBuilder(masterConnectionString);
        // The catalog of the master connection string is the shared source database. Its escaped
        // form is used inside the bracketed three-part names below.
        var databaseName = builder.InitialCatalog;
        var escapedDatabaseName = databaseName.Replace("]", "]]");

        builder.InitialCatalog = databaseName;

        // Get all active contribuyentes
        var contribuyentes = new List<(int Id, string Rfc)>();
        // The contributor list is read in full and this connection is closed before the loop, so
        // no reader is open while per-RFC work runs.
        await using (var connection = new SqlConnection(builder.ConnectionString))
        {
            await connection.OpenAsync();

            await using var command = connection.CreateCommand();
            // Only rows with Activo = 1 are migrated. Inactive contributors get no RFC database
            // from this method.
            command.CommandText = "SELECT Id, Rfc FROM Contribuyentes WHERE Activo = 1";
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                contribuyentes.Add((reader.GetInt32(0), reader.GetString(1)));
            }
        }

        foreach (var (contribuyenteId, rfc) in contribuyentes)
        {
            // Create database name for this RFC
            var rfcBuilder = new SqlConnectionStringBuilder(masterConnectionString);
            // This is the same filter as GetRfcConnectionString, so both produce the same name.
            // For example, "ABC-010101 XY1" yields SatCFDI_ABC010101XY1. char.IsLetterOrDigit also
            // keeps non-ASCII letters such as Ñ.
            var sanitizedRfc = new string(rfc.Where(char.IsLetterOrDigit).ToArray());
            var rfcDbName = $"SatCFDI_{sanitizedRfc}";
            rfcBuilder.InitialCatalog = rfcDbName;

            // Ensure RFC database and its tables exist
            await EnsureDatabaseInternalAsync(rfcBuilder.ConnectionString);
            // The database and its schema are created for each active contributor, even when there
            // is nothing to copy.
            await EnsureSchemaAsync(rfcBuilder.ConnectionString);

            // Reconnect to master to read from legacy DB
            builder.InitialCatalog = databaseName;
            // A new connection is opened on each pass and disposed at the end of that pass.
            await using var masterConnection = new SqlConnection(builder.ConnectionString);
            await masterConnection.OpenAsync();

            // Check if legacy DB tables exist
            var legacyExists = false;
            await using (var legacyCheckCommand = masterConnection.CreateCommand())
            {
                legacyCheckCommand.CommandText = @"
                    SELECT COUNT(*) FROM sys.tables 
                    WHERE name IN ('SolicitudesDescarga', 'CfdIsDescargados')";
                // The count is 0, 1 or 2 depending on which of the two tables exist in the source
                // database. Any value above zero proceeds, so if only one table exists, the
                // statement for the other fails and is swallowed below.
                var count = (int)await legacyCheckCommand.ExecuteScalarAsync();
                legacyExists = count > 0;
            }

            if (legacyExists)
            {
                // Open RFC database connection
                rfcBuilder.InitialCatalog = rfcDbName;
                // Both statements use three-part names for source and target, so they read across
                // databases on the same server. This connection only supplies the session.
                await using var rfcConnection = new SqlConnection(rfcBuilder.ConnectionString);
                await rfcConnection.OpenAsync();

                // Migrate SolicitudesDescarga
                var migrateSolicitudes = $@"
                    IF EXISTS (SELECT 1 FROM [{escapedDatabaseName}].[dbo].[SolicitudesDescarga] WHERE ContribuyenteId = {contribuyenteId})
                    BEGIN
                        INSERT INTO [{rfcDbName}].[dbo].[SolicitudesDescarga]
                            (Id, ContribuyenteId, FechaInicio, FechaFin, Tipo, TipoSolicitudSat, Estado, IdSolicitudSat, MensajeError, Creado)
                        SELECT Id, ContribuyenteId, FechaInicio, FechaFin, Tipo, TipoSolicitudSat, Estado, IdSolicitudSat, MensajeError, Creado
                        FROM [{escapedDatabaseName}].[dbo].[SolicitudesDescarga]
                        WHERE ContribuyenteId = {contribuyenteId}
                    END";

                // Migrate CfdIsDescargados
                var migrateCfdis = $@"
                    IF EXISTS (SELECT 1 FROM [{escapedDatabaseName}].[dbo].[CfdIsDescargados] WHERE ContribuyenteId = {contribuyenteId})
                    BEGIN
                        INSERT INTO [{rfcDbName}].[dbo].[CfdIsDescargados]
                            (Id, ContribuyenteId, SolicitudId, Uuid, RfcEmisor, NombreEmisor, RfcReceptor, NombreReceptor,
                             Total, Subtotal, Iva, Fecha, FormaPago, Moneda, RutaXml, RutaAcuse, RutaPdf, FechaDescarga,
                             EstadoSat, FechaCancelacion, TipoCfdi, VersionCfdi, EfectoComprobante, UsoCFDI, MetodoPago,
                             EstadoCancelacion, CfdiRelacionadosUuids, Serie, Folio, RegimenFiscalEmisor, RegimenFiscalReceptor,
                             Ieps, IsrRetenido, IvaRetenido)
                        SELECT Id, ContribuyenteId, SolicitudId, Uuid, RfcEmisor, NombreEmisor, RfcReceptor, NombreReceptor,
                             Total, Subtotal, Iva, Fecha, FormaPago, Moneda, RutaXml, RutaAcuse, RutaPdf, FechaDescarga,
                             EstadoSat, FechaCancelacion, TipoCfdi, VersionCfdi, EfectoComprobante, UsoCFDI, MetodoPago,
                             EstadoCancelacion, CfdiRelacionadosUuids, Serie, Folio, RegimenFiscalEmisor, RegimenFiscalReceptor,
                             Ieps, IsrRetenido, IvaRetenido
                        FROM [{escapedDatabaseName}].[dbo].[CfdIsDescargados]
                        WHERE ContribuyenteId = {contribuyenteId}
                    END";

                // Solicitudes are copied before CFDIs. Id values are copied as they are, and
                // contributorId is an int read from the database, so it interpolates as digits
                // only. Running the migration again sends the same rows and Ids again.
                foreach (var sql in new[] { migrateSolicitudes, migrateCfdis })
                {
                    try
                    {
                        await using var command = rfcConnection.CreateCommand();
                        command.CommandText = sql;
                        // Any error from either statement is discarded. The next statement and the
                        // next contributor still run, and the method reports nothing.
                        await command.ExecuteNonQueryAsync();
                    }
                    catch
                    {
                        // Ignore migration errors for individual statements
                        // This allows partial migration to continue
                    }
                }
            }
        }
    }

    /// <summary>
    /// Opens the given catalog as it is. Success is (true, null). SqlException and
    /// InvalidOperationException become (false, message), and any other exception type propagates.
    /// </summary>
    public async Task<(bool Success, string? Error)> TestConnectionAsync(string connectionString)
    {
        try
        {
            await using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync();
            return (true, null);
        }
        catch (SqlException ex)
        {
            return (false, ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Points at master so that server reachability and credentials can be tested even when the
    /// target database does not exist yet. Failures map the same way as in TestConnectionAsync.
    /// </summary>
    public async Task<(bool Success, string? Error)> TestServerConnectionAsync(string connectionString)
    {
        try
        {
            // Try to connect to master for testing server connectivity
            var builder = new SqlConnectionStringBuilder(connectionString);
            builder.InitialCatalog = "master";
            await using var connection = new SqlConnection(builder.ConnectionString);
            await connection.OpenAsync();
            return (true, null);
        }
        catch (SqlException ex)
        {
            return (false, ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Three outcomes: (true, null) means found; (false, null) means the server answered and the
    /// database is absent; (false, message) means no catalog was given or the connection or query
    /// failed.
    /// </summary>
    public async Task<(bool Exists, string? Error)> CheckDatabaseExistsAsync(string connectionString)
    {
        try
        {
            var builder = new SqlConnectionStringBuilder(connectionString);
            var databaseName = builder.InitialCatalog;

            if (string.IsNullOrWhiteSpace(databaseName))
            {
                // Returns without connecting. The non-null Error is what distinguishes this case
                // from a missing database.
                return (false, "No se especificó un nombre de base de datos.");
            }

            // Connect to 'master' to check if the database exists
            builder.InitialCatalog = "master";

            await using var connection = new SqlConnection(builder.ConnectionString);
            await connection.OpenAsync();

            await using var checkCommand = connection.CreateCommand();
            checkCommand.CommandText = "SELECT COUNT(*) FROM sys.databases WHERE name = @dbName";
            checkCommand.Parameters.AddWithValue("@dbName", databaseName);

            var count = (int)await checkCommand.ExecuteScalarAsync();
            // COUNT(*) is at most 1 per name here, since names in sys.databases are unique.
            return (count > 0, null);
        }
        catch (SqlException ex)
        {
            return (false, ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Internal database creation logic.
    /// Uses SqlConnection directly instead of EF Core context.
    /// </summary>
    private async Task EnsureDatabaseInternalAsync(string connectionString)
    {
        // Connect to 'master' to check/create the database
        var builder = new SqlConnectionStringBuilder(connectionString);
        // Unlike EnsureMasterDatabaseAsync, there is no empty-catalog check. Both callers set the
        // catalog to SatCFDI_ plus the sanitized RFC, so it is never empty.
        var databaseName = builder.InitialCatalog;

        builder.InitialCatalog = "master";
        var masterConnectionString = builder.ConnectionString;

        await using var connection = new SqlConnection(masterConnectionString);
        await connection.OpenAsync();

        await using var checkCommand = connection.CreateCommand();
        checkCommand.CommandText = "SELECT COUNT(*) FROM sys.databases WHERE name = @dbName";
        checkCommand.Parameters.AddWithValue("@dbName", databaseName);

        // Zero means the database is absent, so it is created under the bracketed and escaped
        // name.
        var count = (int)await checkCommand.ExecuteScalarAsync();
        if (count == 0)
        {
            await using var createCommand = connection.CreateCommand();
            createCommand.CommandText = $"CREATE DATABASE [{databaseName.Replace("]", "]]")}]";
            await createCommand.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Ensures the database schema is created (tables exist).
    /// </summary>
    private async Task EnsureSchemaAsync(string connectionString)
    {
        // Uses the SatDbContext model for RFC databases. EnsureCreatedAsync creates its tables
        // only when the database has none, and the incremental step after it covers existing
        // databases.
        var builder = new DbContextOptionsBuilder<SatDbContext>();
        builder.UseSqlServer(connectionString);

        // The EF context is disposed at the end. EnsureRfcSchemaUpToDate opens its own connection
        // to the same catalog.
        using var context = new SatDbContext(builder.Options);

        // Create tables if they don't exist
        await context.Database.EnsureCreatedAsync();

        // Ensure schema is up to date (add new columns)
        EnsureRfcSchemaUpToDate(connectionString);
    }

    /// <summary>
    /// Ensures the RFC database has all required columns and tables.
    /// Uses incremental ALTER TABLE statements to add missing schema elements.
    /// </summary>
    private void EnsureRfcSchemaUpToDate(string connectionString)
    {
        try
        {
            using var connection = new SqlConnection(connectionString);
            connection.Open();

            // Add missing columns and tables to SatCFDI_{RFC}
            var sqlStatements = new[]
            {
                @"
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('CfdIsDescargados') AND name = 'UltimaVerificacion')
                ALTER TABLE CfdIsDescargados ADD UltimaVerificacion datetime2 NULL",
                @"
                IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'CfdiStatusHistories' AND schema_id = SCHEMA_ID('dbo'))
                CREATE TABLE CfdiStatusHistories (
                    Id UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    Uuid NVARCHAR(36) NOT NULL,
                    ContribuyenteId INT NOT NULL,
                    EstadoAnterior NVARCHAR(20) NULL,
                    EstadoNuevo NVARCHAR(20) NULL,
                    FechaCambio DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
                    MetodoDeteccion NVARCHAR(50) NULL
                )",
                @"
                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_CfdiStatusHistory_ContribuyenteId_Uuid')
                CREATE INDEX IX_CfdiStatusHistory_ContribuyenteId_Uuid ON CfdiStatusHistories (ContribuyenteId, Uuid)",
                @"
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('CfdIsDescargados') AND name = 'Bandeja')
                ALTER TABLE CfdIsDescargados ADD Bandeja nvarchar(1) NULL",
                @"
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('SolicitudesDescarga') AND name = 'UltimaVerificacion')
                ALTER TABLE SolicitudesDescarga ADD UltimaVerificacion datetime2 NULL",
                @"
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('SolicitudesDescarga') AND name = 'EstadoSat')
                ALTER TABLE SolicitudesDescarga ADD EstadoSat nvarchar(20) NULL",
                @"
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('SolicitudesDescarga') AND name = 'CodigoEstadoSat')
                ALTER TABLE SolicitudesDescarga ADD CodigoEstadoSat nvarchar(10) NULL",
                @"
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('SolicitudesDescarga') AND name = 'PaquetesIds')
                ALTER TABLE SolicitudesDescarga ADD PaquetesIds nvarchar(1000) NULL",
                @"
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('SolicitudesDescarga') AND name = 'EsDiferido')
                ALTER TABLE SolicitudesDescarga ADD EsDiferido BIT NOT NULL DEFAULT 0",
                @"
                IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'CfdIImpuestos' AND schema_id = SCHEMA_ID('dbo'))
                CREATE TABLE CfdIImpuestos (
                    Id UNIQUEIDENTIFIER PRIMARY KEY,
                    CfdiDescargadoId UNIQUEIDENTIFIER NOT NULL,
                    Tipo NVARCHAR(10) NULL,
                    Impuesto NVARCHAR(10) NULL,
                    TipoFactor NVARCHAR(10) NULL,
                    TasaOCuota DECIMAL(18,6) NULL,
                    Base DECIMAL(18,6) NULL,
                    Importe DECIMAL(18,6) NULL,
                    CONSTRAINT FK_CfdIImpuestos_CfdIsDescargados_CfdiDescargadoId
                        FOREIGN KEY (CfdiDescargadoId) REFERENCES CfdIsDescargados(Id) ON DELETE CASCADE
                )",
                @"
                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_CfdIImpuesto_CfdiDescargadoId')
                CREATE INDEX IX_CfdIImpuesto_CfdiDescargadoId ON CfdIImpuestos (CfdiDescargadoId)"
            };

            // Array order matters: each table is created before its index, and CfdIImpuestos comes
            // after its referenced CfdIsDescargados exists. The index checks look up the name in
            // sys.indexes without naming a table. The NOT NULL DEFAULT 0 on EsDiferido fills
            // existing rows with 0.
            foreach (var sql in sqlStatements)
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                // With no transaction, a failure leaves earlier statements applied and skips the
                // ones after it.
                command.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            // The original exception is kept as the inner exception. A failure here also fails
            // EnsureRfcDatabaseAsync and the migration method, because neither catches it.
            throw new InvalidOperationException(
                $"Error al actualizar el esquema de RFC: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Builds the connection string for a specific RFC database.
    /// </summary>
    private static string GetRfcConnectionString(string rfc, string masterConnectionString)
    {
        // All settings from the master string are kept and only the catalog changes. Characters
        // that are not letters or digits are dropped, so "abc&123" maps to SatCFDI_abc123, and two
        // RFCs differing only in such characters share one database.
        var builder = new SqlConnectionStringBuilder(masterConnectionString);
        var sanitizedRfc = new string(rfc.Where(char.IsLetterOrDigit).ToArray());
        builder.InitialCatalog = $"SatCFDI_{sanitizedRfc}";
        return builder.ConnectionString;
    }
}
