/*
 * Copies per-RFC data folders (XMLs under year/month folders, PDFs under Acuses, and data.db) from
 * a source root into a target data folder, deletes nothing, and rewrites the file paths stored in
 * the SQLite databases so they point at the target. DetectAsync only reads: it scans OldPath and
 * the configured data folder and reports RFC folders, XML counts and overlap. MigrateAsync works
 * RFC by RFC. When a data.db exists in the source, it copies it, rewrites its paths and aligns its
 * ContribuyenteId with the target's Master.db. When there is none, it rebuilds one by parsing the
 * copied XMLs. Master.db's Contribuyentes paths are rewritten last. A flag file in the user's
 * application data folder records that a migration ran.
 */
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SatDescargaMasiva.Application.Logging;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;

namespace SatDescargaMasiva.Application.Services;

/// <summary>
/// Migra datos desde la ruta vieja (C:\SatCFDI) a la nueva Data Folder.
/// No elimina nada — solo copia y genera reporte.
/// </summary>
public class DataMigrationService
{
    /// <summary>
    /// Fixed location scanned by DetectAsync and the prefix that both path rewrites replace.
    /// MigrateAsync can take any source, but stored paths are rewritten only when they start with
    /// this prefix. The program never sets it; the tests point it at a temporary folder.
    /// </summary>
    internal string OldPath { get; init; } = @"C:\SatCFDI";
    /// <summary>
    /// Folder names must be 3–4 letters (A–Z, Ñ or &amp;), then 6 digits, then 2–3 letters or
    /// digits, ignoring case; for example "abcd991231zz" matches and is reported as "ABCD991231ZZ".
    /// Any other subfolder of a scanned root is ignored by every scan and by the migration.
    /// </summary>
    private static readonly Regex RfcPattern = new(@"^[A-ZÑ&]{3,4}\d{6}[A-Z0-9]{2,3}$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Lives in the roaming application data folder, outside both OldPath and the data folder, so
    /// it survives changes to either; only its existence is checked, its timestamp text is never
    /// read back.
    /// </summary>
    private static readonly string MigrationFlagPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SatDescargaMasiva",
        ".migrated_from_old_path");

    /// <summary>
    /// Used only by DetectAsync to learn the current data folder; MigrateAsync is always given its
    /// target explicitly.
    /// </summary>
    private readonly IDbConfigService _configService;

    public DataMigrationService(IDbConfigService configService)
    {
        // Fails fast at construction so DetectAsync never has to null-check the config service.
        _configService = configService ?? throw new ArgumentNullException(nameof(configService));
    }

    /// <summary>
    /// Detecta el estado actual de la migración: si OldPath existe, cuántos RFCs/XMLs hay,
    /// si la Data Folder nueva tiene contenido.
    /// </summary>
    public Task<MigrationStatus> DetectAsync()
    {
        // All scanning is synchronous; the result is wrapped in a completed task so callers can
        // await it like the other operations.
        var status = new MigrationStatus
        {
            OldPath = OldPath
        };

        // Obtener Data Folder actual
        if (_configService.TryGetDataFolder(out var dataFolder) && dataFolder != null)
        {
            // If no data folder is configured, CurrentDataFolder stays unset and the data-folder
            // scan and duplicate check below find nothing on that side.
            status.CurrentDataFolder = dataFolder;
        }

        // Escanear OldPath
        if (Directory.Exists(OldPath))
        {
            var rfcs = ScanRfcDirectories(OldPath);
            status.RfcsEnOldPath = rfcs;
            status.TotalXmlsOld = rfcs.Sum(r => r.XmlCount);
            // Set from the RFC count, not from Directory.Exists: an OldPath with no RFC-shaped
            // subfolders reports OldPathExists = false, so there is nothing to offer for
            // migration.
            status.OldPathExists = rfcs.Count > 0;
        }

        // Escanear Data Folder actual
        if (status.CurrentDataFolder != null && Directory.Exists(status.CurrentDataFolder))
        {
            // The same scan is applied to the target, so both sides are counted by identical rules
            // and the totals can be compared directly.
            var rfcs = ScanRfcDirectories(status.CurrentDataFolder);
            status.RfcsEnDataFolder = rfcs;
            status.TotalXmlsDataFolder = rfcs.Sum(r => r.XmlCount);
        }

        // Detectar RFCs duplicados entre ambos paths
        var oldRfcs = new HashSet<string>(
            status.RfcsEnOldPath.Select(r => r.Rfc),
            StringComparer.OrdinalIgnoreCase);
        // A duplicate means the same RFC folder exists in both roots; the migration still merges
        // such folders, skipping files that already exist in the target.
        status.HasDuplicates = status.RfcsEnDataFolder.Any(r => oldRfcs.Contains(r.Rfc));

        // RfcsEnOldPath and RfcsEnDataFolder keep whatever MigrationStatus initialises them to
        // when their scan is skipped; the duplicate check above enumerates both without a null
        // check.
        return Task.FromResult(status);
    }

    /// <summary>
    /// Ejecuta la migración: copia RFCs desde sourcePath hacia targetPath.
    /// No elimina datos originales.
    /// </summary>
    public async Task<MigrationResult> MigrateAsync(string sourcePath, string targetPath)
    {
        // Blank paths are programmer errors and throw; a source that merely does not exist is
        // reported through the result instead.
        if (string.IsNullOrWhiteSpace(sourcePath))
            throw new ArgumentException("La ruta origen es requerida.", nameof(sourcePath));
        if (string.IsNullOrWhiteSpace(targetPath))
            throw new ArgumentException("La ruta destino es requerida.", nameof(targetPath));

        var result = new MigrationResult();

        // Returns early with a single error and without setting Success, before anything is
        // created in the target.
        if (!Directory.Exists(sourcePath))
        {
            result.Errors.Add($"La ruta origen no existe: {sourcePath}");
            return result;
        }

        // Asegurar que targetPath existe
        Directory.CreateDirectory(targetPath);

        // The RFC list comes from the source only; the target is never scanned here, and existing
        // files there are protected by per-file existence checks.
        var rfcLocations = ScanRfcDirectories(sourcePath);
        if (rfcLocations.Count == 0)
        {
            AppLogger.Warning($"No se encontraron RFCs para migrar en: {sourcePath}");
            // The target folder has already been created at this point, even though nothing is
            // copied into it.
            result.Success = true; // Nothing to migrate is still a success
            return result;
        }

        AppLogger.Info($"Iniciando migración: {rfcLocations.Count} RFC(s) desde '{sourcePath}' hacia '{targetPath}'");

        foreach (var rfcDir in rfcLocations)
        {
            string sourceRfcDir = rfcDir.Path;
            // Uses the upper-cased RFC from the scan, so a source folder "abcd991231zz" is copied
            // into "ABCD991231ZZ" under the target.
            string targetRfcDir = Path.Combine(targetPath, rfcDir.Rfc);

            // Each RFC is isolated: an exception from any step is recorded as an error for that
            // RFC, and the loop moves on to the next one.
            try
            {
                // Migrar XMLs: estructura AAAA/MM/
                var (xmlMigrated, xmlSkipped) = await CopyXmlFilesAsync(sourceRfcDir, targetRfcDir);
                result.XmlsMigrated += xmlMigrated;
                result.XmlsSkipped += xmlSkipped;

                // Migrar Acuses
                var sourceAcusesDir = Path.Combine(sourceRfcDir, "Acuses");
                if (Directory.Exists(sourceAcusesDir))
                {
                    var targetAcusesDir = Path.Combine(targetRfcDir, "Acuses");
                    // Only PDFs directly in Acuses are copied; files already in the target are
                    // neither copied nor counted.
                    var acuseMigrated = await CopyFilesWithSkipAsync(sourceAcusesDir, targetAcusesDir, "*.pdf");
                    result.AcusesMigrated += acuseMigrated;
                }

                // Manejar data.db: copiar o crear desde XMLs
                var sourceDbPath = Path.Combine(sourceRfcDir, "data.db");
                var targetDb = Path.Combine(targetRfcDir, "data.db");
                // The branch depends on the source having a data.db, not the target, so a target
                // data.db left by an earlier run is still reused and updated here.
                if (File.Exists(sourceDbPath))
                {
                    // Caso 1: DB existe — copiar y actualizar
                    if (!File.Exists(targetDb))
                    {
                        Directory.CreateDirectory(targetRfcDir);
                        File.Copy(sourceDbPath, targetDb, overwrite: false);
                        result.DatabasesMigrated++;
                        AppLogger.Info($"DB copiada: {targetDb}");
                    }
                    // Rewrites only paths that start with OldPath; it rethrows on failure, which
                    // sends this RFC to the catch below and makes the whole run unsuccessful.
                    var dbUpdated = await UpdateDatabasePathsAsync(targetDb, targetPath);
                    // DatabasesUpdated counts changed rows, not databases, and also receives the
                    // ContribuyenteId sync rows below.
                    result.DatabasesUpdated += dbUpdated;

                    // Sincronizar ContribuyenteId desde Master.db al data.db de esta RFC
                    var masterDbPath = Path.Combine(targetPath, "Master.db");
                    // Without a Master.db in the target, the copied ContribuyenteId values are
                    // left exactly as they were in the source.
                    if (File.Exists(masterDbPath))
                    {
                        // Sync errors are logged and return 0, so a failure here never marks the
                        // RFC as failed.
                        var syncCount = await SyncContribuyenteIdsAsync(targetDb, masterDbPath, rfcDir.Rfc);
                        result.DatabasesUpdated += syncCount;
                    }
                }
                else
                {
                    // Caso 2: No hay DB pero hay XMLs — crear data.db desde los XMLs
                    var targetXmlCount = CountXmlFiles(targetRfcDir);
                    if (targetXmlCount > 0)
                    {
                        var recordsCreated = await RebuildDatabaseFromXmlsAsync(targetRfcDir, targetDb, targetPath, rfcDir.Rfc);
                        // A rebuild that imports zero records (RFC missing from Master.db, no
                        // parsable XML) does not count as a created database and adds no error.
                        result.DatabasesCreated += recordsCreated > 0 ? 1 : 0;
                        AppLogger.Info($"[Migration] Created database with {recordsCreated} CFDI records for RFC '{rfcDir.Rfc}' from {targetXmlCount} XML files");
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept; counters already added for this RFC before the failure
                // stay in the totals.
                var error = $"Error migrando RFC '{rfcDir.Rfc}': {ex.Message}";
                AppLogger.Error(error);
                result.Errors.Add(error);
            }
        }

        // Actualizar RutaXml en Master.db Contribuyentes
        var masterDb = Path.Combine(targetPath, "Master.db");
        // Runs once after all RFCs, whether or not any of them failed.
        if (File.Exists(masterDb))
        {
            try
            {
                var connectionString = $"Data Source={masterDb}";
                await using var masterConn = new SqliteConnection(connectionString);
                await masterConn.OpenAsync();

                // Trailing separators are stripped so the replacement does not double them:
                // "D:\Datos\" becomes "D:\Datos", and "C:\SatCFDI\ABCD991231ZZ" becomes
                // "D:\Datos\ABCD991231ZZ".
                var normalizedTarget = targetPath.TrimEnd('\\', '/');
                // Paths are rewritten from OldPath, not from sourcePath, so migrating from any
                // other source leaves Master.db paths that point elsewhere untouched.
                var oldPrefix = OldPath;

                // Update RutaXml in Contribuyentes
                await using var cmdPrefix = masterConn.CreateCommand();
                // The LIKE filter picks rows that begin with the prefix; SQLite's REPLACE then
                // substitutes every occurrence of the prefix within each selected value.
                cmdPrefix.CommandText = """
                    UPDATE Contribuyentes
                    SET RutaXml = REPLACE(RutaXml, @oldPrefix, @newPath)
                    WHERE RutaXml LIKE @oldPattern
                    """;
                cmdPrefix.Parameters.AddWithValue("@oldPrefix", oldPrefix);
                cmdPrefix.Parameters.AddWithValue("@newPath", normalizedTarget);
                cmdPrefix.Parameters.AddWithValue("@oldPattern", oldPrefix + "%");

                var rowsUpdated = await cmdPrefix.ExecuteNonQueryAsync();
                AppLogger.Info($"[Migration] Updated {rowsUpdated} contribuyentes RutaXml in Master.db");

                // Set RutaXml for contribuyentes that have NULL
                await using var cmdNull = masterConn.CreateCommand();
                // Rows with no path get "<target>/<Rfc>", joined with a forward slash whatever the
                // platform; rows whose path is an empty string are left unchanged.
                cmdNull.CommandText = """
                    UPDATE Contribuyentes
                    SET RutaXml = @newPath || '/' || Rfc
                    WHERE RutaXml IS NULL
                    """;
                cmdNull.Parameters.AddWithValue("@newPath", normalizedTarget);
                var rowsNull = await cmdNull.ExecuteNonQueryAsync();
                AppLogger.Info($"[Migration] Set RutaXml for {rowsNull} contribuyentes with null path");

                await masterConn.CloseAsync();
            }
            catch (Exception ex)
            {
                // Master.db failures are logged only as warnings and never added to Errors, so
                // they do not affect Success.
                AppLogger.Warning($"Error updating Contribuyentes in Master.db: {ex.Message}");
            }
        }

        // Success requires no per-RFC error at all; XMLs skipped or failing to copy inside an RFC
        // do not count as errors.
        result.Success = result.Errors.Count == 0;

        AppLogger.Info(
            $"Migración completada: {result.XmlsMigrated} XMLs migrados, {result.XmlsSkipped} omitidos, " +
            $"{result.AcusesMigrated} acuses, {result.DatabasesMigrated} DBs copiadas, {result.DatabasesCreated} DBs creadas, " +
            $"{result.DatabasesUpdated} registros actualizados.{(result.Errors.Count > 0 ? $" Errores: {result.Errors.Count}" : "")}");

        return result;
    }

    /// <summary>
    /// Guarda un flag indicando que la migración ya se realizó.
    /// </summary>
    public Task SaveMigrationFlagAsync()
    {
        try
        {
            // Creates the SatDescargaMasiva folder under application data if it is missing, so the
            // first write succeeds.
            var directory = Path.GetDirectoryName(MigrationFlagPath);
            if (directory != null)
                Directory.CreateDirectory(directory);

            File.WriteAllText(MigrationFlagPath, $"Migrated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            AppLogger.Info($"Migration flag saved: {MigrationFlagPath}");
        }
        catch (Exception ex)
        {
            // Failures are swallowed after logging; the returned task always completes
            // successfully, so callers cannot tell whether the flag was written.
            AppLogger.Error($"Error guardando migration flag: {ex.Message}");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Verifica si ya se realizó una migración previa.
    /// </summary>
    public Task<bool> HasMigrationFlagAsync()
    {
        // Only the file's presence matters: deleting it makes the next check report that no
        // migration has run.
        return Task.FromResult(File.Exists(MigrationFlagPath));
    }

    #region Private Helpers

    /// <summary>
    /// Returns an empty list for a missing root; for each RFC-shaped subfolder it records the
    /// upper-cased name, the full path, the XML count, whether data.db exists and the PDF count.
    /// </summary>
    private static List<RfcLocation> ScanRfcDirectories(string basePath)
    {
        var locations = new List<RfcLocation>();

        if (!Directory.Exists(basePath))
            return locations;

        // Escanear subdirectorios que parezcan RFCs
        foreach (var dir in Directory.EnumerateDirectories(basePath))
        {
            var name = Path.GetFileName(dir);
            if (!RfcPattern.IsMatch(name))
                continue;

            var location = new RfcLocation
            {
                Rfc = name.ToUpperInvariant(),
                Path = dir
            };

            // Contar XMLs en estructura AAAA/MM/
            int xmlCount = 0;
            foreach (var yearDir in Directory.EnumerateDirectories(dir))
            {
                var yearName = Path.GetFileName(yearDir);
                // Year folders must be exactly four digits, so "2024b" or "24" is skipped along
                // with everything inside it.
                if (yearName.Length != 4 || !yearName.All(char.IsDigit))
                    continue;

                foreach (var monthDir in Directory.EnumerateDirectories(yearDir))
                {
                    var monthName = Path.GetFileName(monthDir);
                    // Month folders must be exactly two digits, so "1" is skipped while "01" is
                    // counted; the range 01–12 is not checked.
                    if (monthName.Length != 2 || !monthName.All(char.IsDigit))
                        continue;

                    // Only the top level of each month folder is counted; XMLs in deeper
                    // subfolders are not.
                    xmlCount += Directory.EnumerateFiles(monthDir, "*.xml").Count();
                }
            }
            location.XmlCount = xmlCount;

            // Verificar database
            var dbPath = Path.Combine(dir, "data.db");
            location.HasDatabase = File.Exists(dbPath);

            // Contar acuses
            var acusesDir = Path.Combine(dir, "Acuses");
            if (Directory.Exists(acusesDir))
            {
                // AcuseCount stays at its default when there is no Acuses folder.
                location.AcuseCount = Directory.EnumerateFiles(acusesDir, "*.pdf").Count();
            }

            locations.Add(location);
        }

        return locations;
    }

    /// <summary>
    /// Mirrors the YYYY/MM layout with the same folder-name filters as the scan, so the files
    /// counted by DetectAsync are the files copied here.
    /// </summary>
    private static async Task<(int migrated, int skipped)> CopyXmlFilesAsync(string sourceRfcDir, string targetRfcDir)
    {
        int migrated = 0, skipped = 0;

        foreach (var yearDir in Directory.EnumerateDirectories(sourceRfcDir))
        {
            var yearName = Path.GetFileName(yearDir);
            if (yearName.Length != 4 || !yearName.All(char.IsDigit))
                continue;

            foreach (var monthDir in Directory.EnumerateDirectories(yearDir))
            {
                var monthName = Path.GetFileName(monthDir);
                if (monthName.Length != 2 || !monthName.All(char.IsDigit))
                    continue;

                // Built from the source folder names, so the layout is kept: …/2024/01/x.xml lands
                // at target/RFC/2024/01/x.xml.
                var targetMonthDir = Path.Combine(targetRfcDir, yearName, monthName);

                foreach (var sourceFile in Directory.EnumerateFiles(monthDir, "*.xml"))
                {
                    var fileName = Path.GetFileName(sourceFile);
                    var targetFile = Path.Combine(targetMonthDir, fileName);

                    try
                    {
                        // A name match is enough to skip; file contents are not compared, so a
                        // different file with the same name in the target wins.
                        if (File.Exists(targetFile))
                        {
                            skipped++;
                            continue;
                        }

                        // Target folders are created only when a file is actually copied, so empty
                        // or fully skipped months leave no folders behind.
                        Directory.CreateDirectory(targetMonthDir);
                        await CopyFileWithRetryAsync(sourceFile, targetFile);
                        migrated++;
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warning($"Error copiando XML '{fileName}': {ex.Message}");
                        skipped++;
                    }
                }
            }
        }

        return (migrated, skipped);
    }

    /// <summary>
    /// Copies a flat folder without recursion; it returns only the number of files actually copied,
    /// leaving out both existing files and failed ones.
    /// </summary>
    private static async Task<int> CopyFilesWithSkipAsync(string sourceDir, string targetDir, string searchPattern)
    {
        int copied = 0;
        // Created before enumeration, so an empty source Acuses folder still produces an empty
        // target Acuses folder.
        Directory.CreateDirectory(targetDir);

        foreach (var sourceFile in Directory.EnumerateFiles(sourceDir, searchPattern))
        {
            var fileName = Path.GetFileName(sourceFile);
            var targetFile = Path.Combine(targetDir, fileName);

            try
            {
                if (File.Exists(targetFile))
                    continue;

                await CopyFileWithRetryAsync(sourceFile, targetFile);
                copied++;
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"Error copiando '{fileName}': {ex.Message}");
            }
        }

        return copied;
    }

    /// <summary>
    /// Up to three attempts with 200 ms between them. With three IOExceptions in a row the waits
    /// total 400 ms, and the third one propagates because the filter is false on the last attempt.
    /// </summary>
    private static async Task CopyFileWithRetryAsync(string source, string destination, int maxRetries = 3)
    {
        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                // With overwrite false, a destination that appeared after the caller's existence
                // check also raises an IOException and is retried like any other I/O failure.
                File.Copy(source, destination, overwrite: false);
                return;
            }
            catch (IOException) when (attempt < maxRetries)
            {
                await Task.Delay(200);
            }
        }
    }

    /// <summary>
    /// Sincroniza ContribuyenteId en el data.db migrado usando el ID real de Master.db.
    /// Busca el RFC en Master.db y propaga el ID correcto a CfdisDescargados y SolicitudesDescarga.
    /// Esto es crítico cuando Master.db fue migrado junto con los data.db — los IDs pueden diferir.
    /// </summary>
    private static async Task<int> SyncContribuyenteIdsAsync(string rfcDbPath, string masterDbPath, string rfc)
    {
        // Either file missing means there is nothing to align, and 0 is reported as "no rows
        // changed".
        if (!File.Exists(rfcDbPath) || !File.Exists(masterDbPath))
            return 0;

        try
        {
            // 1. Leer ContribuyenteId real desde Master.db
            var masterConnectionString = $"Data Source={masterDbPath}";
            await using var masterConn = new SqliteConnection(masterConnectionString);
            await masterConn.OpenAsync();

            await using var lookupCmd = masterConn.CreateCommand();
            lookupCmd.CommandText = """
                SELECT Id FROM Contribuyentes WHERE Rfc = @rfc LIMIT 1
                """;
            lookupCmd.Parameters.AddWithValue("@rfc", rfc);
            // LIMIT 1 takes the first matching row if Master.db somehow has the RFC more than
            // once.
            var newId = await lookupCmd.ExecuteScalarAsync();

            // An RFC not registered in Master.db leaves the copied ids unchanged rather than
            // guessing one.
            if (newId is null || newId == DBNull.Value)
            {
                AppLogger.Warning($"[Migration] RFC '{rfc}' not found in Master.db — cannot sync ContribuyenteId");
                await masterConn.CloseAsync();
                return 0;
            }

            // SQLite returns integers as Int64; the value is narrowed to int for binding.
            int correctId = Convert.ToInt32(newId);
            // The Master.db connection is closed before data.db is opened, so the two files are
            // never open together here.
            await masterConn.CloseAsync();

            // 2. Actualizar data.db: CfdisDescargados
            var rfcConnectionString = $"Data Source={rfcDbPath}";
            await using var rfcConn = new SqliteConnection(rfcConnectionString);
            await rfcConn.OpenAsync();

            int totalSynced = 0;

            // CfdisDescargados
            await using var cmdCfdi = rfcConn.CreateCommand();
            // The inequality filter makes the update count only rows that really change; a second
            // run reports 0.
            cmdCfdi.CommandText = """
                UPDATE CfdIsDescargados
                SET ContribuyenteId = @newId
                WHERE ContribuyenteId != @newId
                """;
            cmdCfdi.Parameters.AddWithValue("@newId", correctId);
            var cfdiRows = await cmdCfdi.ExecuteNonQueryAsync();
            totalSynced += cfdiRows;

            // SolicitudesDescarga
            await using var cmdSol = rfcConn.CreateCommand();
            cmdSol.CommandText = """
                UPDATE SolicitudesDescarga
                SET ContribuyenteId = @newId
                WHERE ContribuyenteId != @newId
                """;
            cmdSol.Parameters.AddWithValue("@newId", correctId);
            var solRows = await cmdSol.ExecuteNonQueryAsync();
            totalSynced += solRows;

            // CfdiStatusHistories (si existe)
            await using var cmdHist = rfcConn.CreateCommand();
            cmdHist.CommandText = """
                UPDATE CfdiStatusHistories
                SET ContribuyenteId = @newId
                WHERE ContribuyenteId != @newId
                """;
            cmdHist.Parameters.AddWithValue("@newId", correctId);
            // Only this statement is guarded separately; a failure in either update above goes to
            // the outer catch and returns 0, even if one of them already changed rows.
            try
            {
                var histRows = await cmdHist.ExecuteNonQueryAsync();
                totalSynced += histRows;
            }
            catch
            {
                // Tabla puede no existir aún
            }

            await rfcConn.CloseAsync();

            if (totalSynced > 0)
            {
                AppLogger.Info($"[Migration] Synced ContribuyenteId → {correctId} for RFC '{rfc}': " +
                    $"{cfdiRows} CFDIs, {solRows} Solicitudes" +
                    (totalSynced > cfdiRows + solRows ? $", {totalSynced - cfdiRows - solRows} StatusHistories" : ""));
            }

            return totalSynced;
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"[Migration] Error syncing ContribuyenteId for RFC '{rfc}': {ex.Message}");
            // Errors are logged as warnings and become 0, so the caller's RFC migration carries on
            // as successful.
            return 0;
        }
    }

    /// <summary>
    /// An instance method because it reads OldPath; it returns the combined count of RutaXml and
    /// RutaAcuse rows changed in CfdisDescargados.
    /// </summary>
    private async Task<int> UpdateDatabasePathsAsync(string dbPath, string newDataFolder)
    {
        int totalUpdated = 0;

        if (!File.Exists(dbPath))
            return 0;

        try
        {
            var connectionString = $"Data Source={dbPath}";
            await using var connection = new SqliteConnection(connectionString);
            await connection.OpenAsync();

            // Construir el nuevo prefix para RutaXml
            var normalizedTarget = newDataFolder.TrimEnd('\\', '/');
            // As in MigrateAsync, rows are matched against OldPath rather than the actual source,
            // so paths from any other root are left as they are.
            var oldPrefix = OldPath;

            // Actualizar RutaXml para todos los CFDIs que apuntan a la ruta vieja
            await using var cmdXml = connection.CreateCommand();
            // Example: RutaXml "C:\SatCFDI\ABCD991231ZZ\AAAA\MM\x.xml" with target "D:\Datos\"
            // becomes "D:\Datos\ABCD991231ZZ\AAAA\MM\x.xml".
            cmdXml.CommandText = """
                UPDATE CfdisDescargados
                SET RutaXml = REPLACE(RutaXml, @oldPrefix, @newPath)
                WHERE RutaXml LIKE @oldPattern
                """;
            cmdXml.Parameters.AddWithValue("@oldPrefix", oldPrefix);
            cmdXml.Parameters.AddWithValue("@newPath", normalizedTarget);
            cmdXml.Parameters.AddWithValue("@oldPattern", oldPrefix + "%");

            var rowsXml = await cmdXml.ExecuteNonQueryAsync();
            totalUpdated += rowsXml;

            // Actualizar RutaAcuse también
            await using var cmdAcuse = connection.CreateCommand();
            // RutaAcuse is rewritten on its own so that rows whose XML path and acknowledgement
            // path have different roots each get the right update.
            cmdAcuse.CommandText = """
                UPDATE CfdisDescargados
                SET RutaAcuse = REPLACE(RutaAcuse, @oldPrefix, @newPath)
                WHERE RutaAcuse LIKE @oldPattern
                """;
            cmdAcuse.Parameters.AddWithValue("@oldPrefix", oldPrefix);
            cmdAcuse.Parameters.AddWithValue("@newPath", normalizedTarget);
            cmdAcuse.Parameters.AddWithValue("@oldPattern", oldPrefix + "%");

            var rowsAcuse = await cmdAcuse.ExecuteNonQueryAsync();
            totalUpdated += rowsAcuse;

            AppLogger.Info($"DB actualizada: {Path.GetFileName(dbPath)} — {rowsXml} RutaXml, {rowsAcuse} RutaAcuse");

            await connection.CloseAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Error actualizando DB '{dbPath}': {ex.Message}");
            // Rethrown so that MigrateAsync records an error for this RFC instead of carrying on
            // with stale paths.
            throw;
        }

        return totalUpdated;
    }

    /// <summary>
    /// Returns null both when the RFC is not registered and when Master.db is missing or cannot be
    /// read; callers cannot tell these cases apart.
    /// </summary>
    private static async Task<int?> GetContribuyenteIdAsync(string masterDbPath, string rfc)
    {
        if (!File.Exists(masterDbPath))
            return null;

        try
        {
            var connectionString = $"Data Source={masterDbPath}";
            await using var conn = new SqliteConnection(connectionString);
            await conn.OpenAsync();

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Id FROM Contribuyentes WHERE Rfc = @rfc LIMIT 1";
            cmd.Parameters.AddWithValue("@rfc", rfc);

            var result = await cmd.ExecuteScalarAsync();
            await conn.CloseAsync();

            // An Int64 result is narrowed to int; null or DBNull both mean "not found".
            return result is null or DBNull ? null : Convert.ToInt32(result);
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"[Migration] Error looking up ContribuyenteId for RFC '{rfc}': {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Rebuilds CFDI records in data.db by parsing XML files directly.
    /// Used when data.db doesn't exist but XML files ARE present.
    /// </summary>
    private static async Task<int> RebuildDatabaseFromXmlsAsync(string rfcDir, string dbPath, string dataFolder, string rfc)
    {
        try
        {
            // Get contribuyente ID from Master.db
            var contribuyenteId = await GetContribuyenteIdAsync(
                Path.Combine(dataFolder, "Master.db"), rfc);

            // Without an id the records could not be attributed to a contribuyente, so no database
            // file is created at all.
            if (contribuyenteId is null)
            {
                AppLogger.Warning($"[Migration] Cannot create DB for RFC '{rfc}': contribuyente not found in Master.db");
                return 0;
            }

            var xmlFiles = new List<string>();
            // Year folders are filtered by name, but every subfolder of a year is read as a month;
            // files are taken from the target copy, not the source.
            foreach (var yearDir in Directory.EnumerateDirectories(rfcDir))
            {
                var yearName = Path.GetFileName(yearDir);
                if (yearName.Length != 4 || !yearName.All(char.IsDigit)) continue;
                foreach (var monthDir in Directory.EnumerateDirectories(yearDir))
                {
                    xmlFiles.AddRange(Directory.EnumerateFiles(monthDir, "*.xml"));
                }
            }

            // Returns before the database file is touched, so an RFC folder with no XMLs gets no
            // data.db.
            if (xmlFiles.Count == 0)
                return 0;

            var parser = new CfdiParserService();
            var records = new List<(CfdiDescargado cfdi, byte[] xmlBytes)>();
            int errors = 0;

            foreach (var xmlFile in xmlFiles)
            {
                try
                {
                    var xmlBytes = await File.ReadAllBytesAsync(xmlFile);
                    // Each file is decoded as UTF-8 whatever encoding its XML declaration states.
                    var xmlString = System.Text.Encoding.UTF8.GetString(xmlBytes);
                    var cfdi = parser.Parsear(xmlString);

                    // A null from the parser means the XML could not be read as a CFDI; it is
                    // counted as an error and left out of the import.
                    if (cfdi is null)
                    {
                        errors++;
                        continue;
                    }

                    cfdi.ContribuyenteId = contribuyenteId.Value;
                    // The stored path is the full path in the migrated folder, so these rows need
                    // no later path rewrite.
                    cfdi.RutaXml = xmlFile;

                    records.Add((cfdi, xmlBytes));
                }
                catch (Exception ex)
                {
                    AppLogger.Warning($"[Migration] Error parsing {xmlFile}: {ex.Message}");
                    errors++;
                }
            }

            // If every file failed to parse, no database file is created.
            if (records.Count == 0)
                return 0;

            // Create data.db and insert records
            var connectionString = $"Data Source={dbPath}";
            // Runs on its own connection before the import opens one, so the table and indexes
            // exist when the inserts start.
            await EnsureCfdiTableAsync(connectionString);

            await using var conn = new SqliteConnection(connectionString);
            await conn.OpenAsync();

            // All inserts share one transaction: if any insert throws, disposing the uncommitted
            // transaction rolls back every row for this RFC.
            await using var transaction = conn.BeginTransaction();

            foreach (var (cfdi, xmlBytes) in records)
            {
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = """
                    INSERT OR IGNORE INTO CfdIsDescargados
                    (Id, Uuid, ContribuyenteId, RutaXml, FechaDescarga, Fecha, RfcEmisor, NombreEmisor,
                     RfcReceptor, NombreReceptor, Total, Subtotal, Iva, Ieps,
                     TipoCfdi, VersionCfdi, EfectoComprobante, UsoCFDI, MetodoPago,
                     FormaPago, Moneda, Serie, Folio, Bandeja,
                     IsrRetenido, IvaRetenido, EstadoCancelacion,
                     CfdiRelacionadosUuids, RegimenFiscalEmisor, RegimenFiscalReceptor)
                    VALUES
                    (@Id, @Uuid, @ContribuyenteId, @RutaXml, @FechaDescarga, @Fecha, @RfcEmisor, @NombreEmisor,
                     @RfcReceptor, @NombreReceptor, @Total, @Subtotal, @Iva, @Ieps,
                     @TipoCfdi, @VersionCfdi, @EfectoComprobante, @UsoCFDI, @MetodoPago,
                     @FormaPago, @Moneda, @Serie, @Folio, @Bandeja,
                     @IsrRetenido, @IvaRetenido, @EstadoCancelacion,
                     @CfdiRelacionadosUuids, @RegimenFiscalEmisor, @RegimenFiscalReceptor)
                    """;

                // Each row gets a fresh GUID as its primary key, so the OR IGNORE clause is never
                // triggered by the Id column. It is bound as a Guid so it is stored in the same
                // (upper-case) text form the repository uses to find the row by Id.
                cmd.Parameters.AddWithValue("@Id", Guid.NewGuid());
                // Uuid is declared NOT NULL, so a missing UUID is stored as an empty string; the
                // other optional fields go in as SQL NULL.
                cmd.Parameters.AddWithValue("@Uuid", cfdi.Uuid ?? "");
                cmd.Parameters.AddWithValue("@ContribuyenteId", cfdi.ContribuyenteId);
                cmd.Parameters.AddWithValue("@RutaXml", cfdi.RutaXml ?? "");
                // Records the time of this import in UTC round-trip format, not when the CFDI was
                // originally downloaded.
                cmd.Parameters.AddWithValue("@FechaDescarga", DateTime.UtcNow.ToString("o"));
                // Dates are stored as ISO 8601 round-trip text, matching the TEXT column type.
                cmd.Parameters.AddWithValue("@Fecha", cfdi.Fecha?.ToString("o") ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@RfcEmisor", cfdi.RfcEmisor ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@NombreEmisor", cfdi.NombreEmisor ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@RfcReceptor", cfdi.RfcReceptor ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@NombreReceptor", cfdi.NombreReceptor ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@Total", cfdi.Total ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@Subtotal", cfdi.Subtotal ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@Iva", cfdi.Iva ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@Ieps", cfdi.Ieps ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@TipoCfdi", cfdi.TipoCfdi ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@VersionCfdi", cfdi.VersionCfdi ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@EfectoComprobante", cfdi.EfectoComprobante ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@UsoCFDI", cfdi.UsoCFDI ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@MetodoPago", cfdi.MetodoPago ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@FormaPago", cfdi.FormaPago ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@Moneda", cfdi.Moneda ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@Serie", cfdi.Serie ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@Folio", cfdi.Folio ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@Bandeja", cfdi.Bandeja ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@IsrRetenido", cfdi.IsrRetenido ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@IvaRetenido", cfdi.IvaRetenido ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@EstadoCancelacion", cfdi.EstadoCancelacion ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@CfdiRelacionadosUuids", cfdi.CfdiRelacionadosUuids ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@RegimenFiscalEmisor", cfdi.RegimenFiscalEmisor ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@RegimenFiscalReceptor", cfdi.RegimenFiscalReceptor ?? (object)DBNull.Value);

                await cmd.ExecuteNonQueryAsync();
            }

            await transaction.CommitAsync();
            await conn.CloseAsync();

            // The error count appears only in this log line; the caller sees just the number of
            // imported records.
            AppLogger.Info($"[Migration] Imported {records.Count} CFDI records into {dbPath} ({errors} errors)");
            return records.Count;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[Migration] Error rebuilding DB from XMLs: {ex.Message}");
            // Rethrown so that the RFC's error is counted and the run does not report success.
            throw;
        }
    }

    /// <summary>
    /// Ensures the CfdisDescargados table exists in the database.
    /// </summary>
    private static async Task EnsureCfdiTableAsync(string connectionString)
    {
        // A new connection is used; Microsoft.Data.Sqlite creates the database file if it does not
        // exist, so this call is what makes data.db appear.
        await using var conn = new SqliteConnection(connectionString);
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        // IF NOT EXISTS makes the statement safe to run against an existing data.db. Both indexes
        // are non-unique, so the schema itself does not stop two rows with the same Uuid and
        // ContribuyenteId.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS CfdIsDescargados (
                Id TEXT PRIMARY KEY NOT NULL,
                ContribuyenteId INTEGER NOT NULL,
                SolicitudId TEXT,
                Uuid TEXT NOT NULL,
                RfcEmisor TEXT,
                NombreEmisor TEXT,
                RfcReceptor TEXT,
                NombreReceptor TEXT,
                Total REAL,
                Subtotal REAL,
                Iva REAL,
                Fecha TEXT,
                FormaPago TEXT,
                Moneda TEXT DEFAULT 'MXN',
                RutaXml TEXT,
                RutaAcuse TEXT,
                RutaPdf TEXT,
                FechaDescarga TEXT,
                EstadoSat TEXT,
                FechaCancelacion TEXT,
                UltimaVerificacion TEXT,
                TipoCfdi TEXT,
                VersionCfdi TEXT,
                EfectoComprobante TEXT,
                UsoCFDI TEXT,
                MetodoPago TEXT,
                EstadoCancelacion TEXT,
                CfdiRelacionadosUuids TEXT,
                Serie TEXT,
                Folio TEXT,
                RegimenFiscalEmisor TEXT,
                RegimenFiscalReceptor TEXT,
                Ieps REAL,
                IsrRetenido REAL,
                IvaRetenido REAL,
                Bandeja TEXT
            );
            CREATE INDEX IF NOT EXISTS IX_CfdiDescargado_ContribuyenteId_Uuid
                ON CfdIsDescargados(ContribuyenteId, Uuid);
            CREATE INDEX IF NOT EXISTS IX_CfdiDescargado_ContribuyenteId
                ON CfdIsDescargados(ContribuyenteId);
            """;
        await cmd.ExecuteNonQueryAsync();
        await conn.CloseAsync();
    }

    /// <summary>
    /// Used by MigrateAsync on the target to decide whether a rebuild is worthwhile. Like the
    /// rebuild, it filters year folders by name but counts XMLs in every subfolder of a year.
    /// </summary>
    private static int CountXmlFiles(string rfcDir)
    {
        if (!Directory.Exists(rfcDir))
            return 0;

        int count = 0;
        foreach (var yearDir in Directory.EnumerateDirectories(rfcDir))
        {
            var yearName = Path.GetFileName(yearDir);
            if (yearName.Length != 4 || !yearName.All(char.IsDigit))
                continue;
            foreach (var monthDir in Directory.EnumerateDirectories(yearDir))
            {
                // Only the direct children of each month folder are counted, in step with the
                // files the rebuild reads.
                count += Directory.EnumerateFiles(monthDir, "*.xml").Count();
            }
        }
        return count;
    }

    #endregion
}
