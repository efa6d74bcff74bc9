/*
 * Runs bulk downloads of CFDI invoices and their Metadata for a contribuyente, either through the
 * SAT SOAP download service or by scraping the portal, and records each run as a SolicitudDescarga
 * row whose Estado and MensajeError report progress and outcome. Each public method opens its own
 * DI scope for repositories, the file store and the download service, so only the
 * constructor-injected services are shared between calls. The SOAP path runs in order: a request
 * is created, then sent and polled by ProcesarSolicitudAsync, ReanudarSolicitudAsync or
 * VerificarEstadoAsync, and its packages are unzipped, parsed and saved by
 * ProcesarResultadosAsync. ConfigurarFielAsync must run on a download service before that
 * service's SOAP calls, because it hands over the FIEL with SetFiel. When a CFDI run for recibidas
 * completes, a Metadata request for the same period is started in the background to refresh
 * invoice states.
 */
using Microsoft.Extensions.DependencyInjection;
using System.IO.Compression;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Exceptions;
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.Domain.Models;
using SatDescargaMasiva.Application.Logging;

namespace SatDescargaMasiva.Application.Services;

/// <summary>
/// Every public method reads the request from the repository at call time and writes it back after
/// each step, so a reader of the repository can follow a run through Estado and MensajeError;
/// MensajeError carries progress text and summaries as well as errors.
/// </summary>
public class DescargaMasivaService : IDescargaMasivaService
{
    /// <summary>
    /// Creates one scope per operation; the scoped repositories, IXmlFileStore, IDbConfigService
    /// and ISatDownloadService resolved from it are disposed when the method's using block ends, so
    /// none of them may be kept beyond the call that resolved it.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ISatAuthService _authService;
    private readonly ICfdiParserService _cfdiParser;
    private readonly IMetadataParserService _metadataParser;
    /// <summary>
    /// Used by DescargarPorPortalAsync alone, together with _sessionManager, to search the portal
    /// for UUIDs and download single XMLs.
    /// </summary>
    private readonly ISatPortalScraper _portalScraper;
    private readonly ISatPortalSessionManager _sessionManager;
    /// <summary>
    /// Consulted by ConfigurarFielAsync only for a FIEL marked with the FIEL_CENTRAL: prefix whose
    /// bytes or password are still missing.
    /// </summary>
    private readonly IFielLoader _fielLoader;

    /// <summary>
    /// With PollingInterval, 40 attempts spread over roughly 20 minutes. The delay precedes every
    /// attempt but the first, so the waiting alone is 39 × 30 = 1170 s.
    /// </summary>
    private const int MaxPollingAttempts = 40;
    /// <summary>
    /// Metadata requests get 120 attempts, about an hour: 119 delays × 30 s = 3570 s of waiting,
    /// plus the time of the verify calls themselves.
    /// </summary>
    private const int MetadataMaxPollingAttempts = 120;
    private static readonly TimeSpan PollingInterval = TimeSpan.FromSeconds(30);

    public DescargaMasivaService(
        IServiceScopeFactory scopeFactory,
        ISatAuthService authService,
        ICfdiParserService cfdiParser,
        IMetadataParserService metadataParser,
        ISatPortalScraper portalScraper,
        ISatPortalSessionManager sessionManager,
        IFielLoader fielLoader)
    {
        _scopeFactory = scopeFactory;
        _authService = authService;
        _cfdiParser = cfdiParser;
        _metadataParser = metadataParser;
        _portalScraper = portalScraper;
        _sessionManager = sessionManager;
        _fielLoader = fielLoader;
    }

    /// <summary>
    /// Creates a SOAP request without submitting it. It checks the contribuyente, applies the
    /// two-request limit, stores the row as solicitando, then only obtains a token and moves the
    /// row to pendiente. ProcesarSolicitudAsync performs the actual submission later. On a token
    /// failure the row stays with Estado error and the exception is rethrown.
    /// </summary>
    public async Task<SolicitudDescarga> SolicitarDescargaAsync(int contribuyenteId, DateFilter filter)
    {
        ArgumentNullException.ThrowIfNull(filter, nameof(filter));

        using var scope = _scopeFactory.CreateScope();
        var contribuyenteRepo = scope.ServiceProvider.GetRequiredService<IContribuyenteRepository>();
        var solicitudRepo = scope.ServiceProvider.GetRequiredService<ISolicitudRepository>();

        // An unknown id becomes an InvalidOperationException before anything is written, so no
        // request row is created for a missing contribuyente.
        var contribuyente = await contribuyenteRepo.GetByIdAsync(contribuyenteId).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Contribuyente con ID {contribuyenteId} no encontrado.");

        if (!contribuyente.Activo)
            throw new InvalidOperationException($"El contribuyente {contribuyente.Rfc} está desactivado.");

        // CIEC contribuyentes are refused here, before a row exists; the portal path in
        // DescargarPorPortalAsync is the one that accepts them.
        if (contribuyente.MetodoAutenticacion == MetodoAutenticacion.Ciec)
            throw new InvalidOperationException($"El contribuyente {contribuyente.Rfc} está configurado con CIEC. La descarga masiva SOAP requiere FIEL. Use el portal scraping con CIEC.");

        // ──────────────────────────────────────────────────────────────
        // BLOQUEO DEFINITIVO POR SOLICITUD (REGLA DEL SAT):
        // El SAT bloquea permanentemente (error 5002) el período 
        // si se solicita el mismo RFC + período exacto 3 o más veces.
        // ──────────────────────────────────────────────────────────────
        if (filter.TipoSolicitudSat != "Metadata")
        {
            // Counts earlier requests with the same contribuyente, exact FechaInicio, exact
            // FechaFin and Tipo. TipoSolicitudSat is not among the arguments, so the criteria do
            // not tell CFDI rows from Metadata rows. Metadata requests skip the whole check.
            var totalPrevias = await solicitudRepo.CountByCriterioExactoAsync(
                contribuyenteId, filter.FechaInicio, filter.FechaFin, filter.Tipo).ConfigureAwait(false);

            // With 0 or 1 earlier requests the new one proceeds and becomes the first or second;
            // once 2 exist, the call is refused and no row is written, so this method creates no
            // third request for the same contribuyente, range and Tipo.
            if (totalPrevias >= 2)
            {
                AppLogger.Warning(
                    $"SolicitarDescarga bloqueada — ya hay {totalPrevias} solicitudes " +
                    $"para contribuyente {contribuyenteId}, período {filter.FechaInicio:yyyy-MM-dd} - {filter.FechaFin:yyyy-MM-dd}, tipo {filter.Tipo}");

                throw new InvalidOperationException(
                    "BLOQUEADO: Este período ya fue solicitado 2 veces. El SAT bloquea permanentemente (error 5002) " +
                    "si se solicita el mismo período más de 2 ocasiones. " +
                    "Seleccione un rango de fechas distinto.");
            }
        }

        // The row is saved as solicitando before the token call, so a token failure still leaves a
        // record. That record matches the criteria counted above for later calls.
        var solicitud = new SolicitudDescarga
        {
            ContribuyenteId = contribuyenteId,
            FechaInicio = filter.FechaInicio,
            FechaFin = filter.FechaFin,
            Tipo = filter.Tipo,
            TipoSolicitudSat = filter.TipoSolicitudSat,
            Estado = "solicitando"
        };

        await solicitudRepo.AddAsync(solicitud).ConfigureAwait(false);
        AppLogger.Info(
            $"Solicitud CREADA: Id={solicitud.Id}, ContribuyenteId={contribuyenteId}, " +
            $"Rfc={contribuyente.Rfc}, Fechas={filter.FechaInicio:yyyy-MM-dd} - {filter.FechaFin:yyyy-MM-dd}, " +
            $"Tipo={filter.Tipo}, TipoSat={filter.TipoSolicitudSat}, Estado={solicitud.Estado}");

        try
        {
            AppLogger.Info($"Obteniendo token de autenticación para RFC {contribuyente.Rfc}");
            // The token is fetched only to prove that authentication works; its value is
            // discarded, and ProcesarSolicitudAsync obtains its own token when it runs.
            await _authService.ObtenerTokenAsync(contribuyente).ConfigureAwait(false);

            // Solicitud creada correctamente con token.
            // El usuario usará ProcesarSolicitudAsync() para ejecutar la descarga.
            solicitud.Estado = "pendiente";
            await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);

            AppLogger.Info($"Solicitud {solicitud.Id} creada para RFC {contribuyente.Rfc}. " +
                $"Use ProcesarSolicitudAsync para ejecutar la descarga.");
        }
        catch (Exception ex)
        {
            // Any failure in the block, the token call included, is stored as Estado error with
            // the exception text, and the original exception is rethrown to the caller.
            solicitud.Estado = "error";
            solicitud.MensajeError = ex.Message;
            await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);
            throw;
        }

        return solicitud;
    }

    /// <summary>
    /// Downloads CFDIs one at a time through the portal scraper instead of SOAP, so CIEC
    /// contribuyentes are accepted. It searches the period for UUIDs, downloads and parses each
    /// XML, saves it encrypted on disk and inserts or updates its row, counting new, duplicate and
    /// failed items into the summary left in MensajeError. A failure on one item is counted and
    /// skipped. A SatAuthenticationException, or a failure outside the loop, marks the whole
    /// request error and is rethrown.
    /// </summary>
    public async Task<SolicitudDescarga> DescargarPorPortalAsync(int contribuyenteId, DateFilter filter)
    {
        ArgumentNullException.ThrowIfNull(filter, nameof(filter));

        using var scope = _scopeFactory.CreateScope();
        var contribuyenteRepo = scope.ServiceProvider.GetRequiredService<IContribuyenteRepository>();
        var solicitudRepo = scope.ServiceProvider.GetRequiredService<ISolicitudRepository>();
        var cfdiRepo = scope.ServiceProvider.GetRequiredService<ICfdiRepository>();
        var xmlFileStore = scope.ServiceProvider.GetRequiredService<IXmlFileStore>();
        var configService = scope.ServiceProvider.GetRequiredService<IDbConfigService>();

        var contribuyente = await contribuyenteRepo.GetByIdAsync(contribuyenteId).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Contribuyente con ID {contribuyenteId} no encontrado.");

        if (!contribuyente.Activo)
            throw new InvalidOperationException($"El contribuyente {contribuyente.Rfc} está desactivado.");

        // CIEC está permitido para descarga por portal (no necesita FIEL)
        // La validación FIEL solo aplica para SOAP web service.

        // ──────────────────────────────────────────────────────────────
        // BLOQUEO DEFINITIVO POR SOLICITUD (REGLA DEL SAT):
        // Para el portal scraping, también verificamos antes de crear.
        // ──────────────────────────────────────────────────────────────
        if (filter.TipoSolicitudSat != "Metadata")
        {
            // Same count as in SolicitarDescargaAsync. The criteria do not distinguish portal rows
            // from SOAP rows, so both kinds of request for one period count toward the same limit
            // of two.
            var totalPrevias = await solicitudRepo.CountByCriterioExactoAsync(
                contribuyenteId, filter.FechaInicio, filter.FechaFin, filter.Tipo).ConfigureAwait(false);

            if (totalPrevias >= 2)
            {
                AppLogger.Warning(
                    $"DescargarPorPortal bloqueada — ya hay {totalPrevias} solicitudes " +
                    $"para contribuyente {contribuyenteId}, período {filter.FechaInicio:yyyy-MM-dd} - {filter.FechaFin:yyyy-MM-dd}, tipo {filter.Tipo}");

                throw new InvalidOperationException(
                    "BLOQUEADO: Este período ya fue solicitado 2 veces. El SAT bloquea permanentemente (error 5002) " +
                    "si se solicita el mismo período más de 2 ocasiones. " +
                    "Seleccione un rango de fechas distinto.");
            }
        }

        var solicitud = new SolicitudDescarga
        {
            ContribuyenteId = contribuyenteId,
            FechaInicio = filter.FechaInicio,
            FechaFin = filter.FechaFin,
            Tipo = filter.Tipo,
            TipoSolicitudSat = filter.TipoSolicitudSat,
            Estado = "solicitando"
        };

        // Stored as solicitando first so that any later failure has a row to mark error in the
        // catch at the end.
        await solicitudRepo.AddAsync(solicitud).ConfigureAwait(false);
        AppLogger.Info(
            $"Solicitud CREADA (portal): Id={solicitud.Id}, ContribuyenteId={contribuyenteId}, " +
            $"Rfc={contribuyente.Rfc}, Fechas={filter.FechaInicio:yyyy-MM-dd} - {filter.FechaFin:yyyy-MM-dd}, " +
            $"Tipo={filter.Tipo}, TipoSat={filter.TipoSolicitudSat}, Estado={solicitud.Estado}");

        try
        {
            AppLogger.Info($"Iniciando descarga por portal para RFC {contribuyente.Rfc}, " +
                $"período {filter.FechaInicio:yyyy-MM-dd} - {filter.FechaFin:yyyy-MM-dd}");

            AppLogger.Info($"Carpeta de datos: {CfdiPathHelper.GetDataFolder(configService)}");

            // procesando, with starting text in MensajeError, is saved before the search so that
            // readers of the repository see the run has begun even while the search is slow.
            solicitud.Estado = "procesando";
            solicitud.MensajeError = "Iniciando descarga por portal...";
            await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);

            // Buscar UUIDs via portal scraping
            var session = await _sessionManager.GetSessionAsync();
            // The scraper receives the filter's Tipo and TipoCfdi. TipoSolicitudSat is not passed,
            // so this path searches for CFDIs whatever that field holds.
            var searchResults = await _portalScraper.BuscarUuidsPorPeriodoAsync(
                session, filter.FechaInicio, filter.FechaFin, filter.Tipo, filter.TipoCfdi);

            // An empty search is not an error: the request ends completada with an explanatory
            // message, and no files or rows are written.
            if (searchResults.Count == 0)
            {
                solicitud.Estado = "completada";
                solicitud.MensajeError = "No se encontraron CFDIs en el período seleccionado.";
                await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);
                return solicitud;
            }

        // Descargar individualmente por UUID via portal scraping
        var totalNuevos = 0;
        var totalDuplicados = 0;
        var totalErrors = 0;
        
        // idx is 1-based for the progress text: the third of 10 results shows "(3/10)".
        var idx = 0;
        foreach (var searchResult in searchResults)
        {
            var uuid = searchResult.Uuid;
            idx++;
            AppLogger.Info($"Descargando {uuid} ({idx}/{searchResults.Count})...");
            // Progress is written before every download, so a search with N results makes at least
            // N repository updates, plus those for the result of each item.
            solicitud.MensajeError = $"Descargando {uuid} ({idx}/{searchResults.Count})...";
            await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);

            try
            {
                // Descargar XML individual por UUID
                byte[] xmlBytes;
                try
                {
                    // Only HttpRequestException is handled here, so it can be logged with its
                    // UUID. Other exceptions reach the per-item catch below, where
                    // SatAuthenticationException is rethrown and the rest are counted.
                    xmlBytes = await _portalScraper.DownloadXmlAsync(session, uuid);
                }
                catch (HttpRequestException ex)
                {
                    AppLogger.Warning($"Error HTTP al descargar {uuid}: {ex.Message}");
                    totalErrors++;
                    continue;
                }

                // A null or empty body counts as one error, and the loop moves on to the next
                // UUID.
                if (xmlBytes == null || xmlBytes.Length == 0)
                {
                    AppLogger.Warning($"No se pudo descargar XML para UUID {uuid}");
                    totalErrors++;
                    continue;
                }

                // A body whose first four bytes match the PDF file header is rejected as not being
                // XML. Bodies shorter than four bytes skip this test and go on to parsing.
                bool isPdf = xmlBytes.Length >= 4 && xmlBytes[0] == 0x25 && xmlBytes[1] == 0x50 && xmlBytes[2] == 0x44 && xmlBytes[3] == 0x46;
                // The text is decoded before the PDF branch because that branch logs the first 100
                // decoded characters.
                string xmlContent = System.Text.Encoding.UTF8.GetString(xmlBytes);

                if (isPdf)
                {
                    AppLogger.Warning($"DescargarPorPortal: UUID {uuid} — response is PDF, not XML!");
                    AppLogger.Debug($"DescargarPorPortal: PDF header confirmed for {uuid}, first 100 chars: {(xmlContent?.Length > 100 ? xmlContent.Substring(0, 100) : xmlContent)}");
                    totalErrors++;
                    continue;
                }

                // The length test keeps Substring from throwing on responses shorter than 300
                // characters; shorter ones are logged whole.
                AppLogger.Debug($"DescargarPorPortal: response for {uuid} (first 300 chars): {(xmlContent?.Length > 300 ? xmlContent.Substring(0, 300) : xmlContent)}");

                // Parsear XML
                CfdiDescargado cfdi;
                try
                {
                    // Any exception from the parser skips only this UUID, counted as one error.
                    cfdi = _cfdiParser.Parsear(xmlContent);
                }
                catch (Exception ex)
                {
                    AppLogger.Warning($"Error al parsear CFDI {uuid}: {ex.Message}");
                    totalErrors++;
                    continue;
                }

                // Ownership is set from the request after parsing. Bandeja is "E" when Tipo equals
                // emitidas in any letter case, and "R" otherwise, a null Tipo included.
                cfdi.ContribuyenteId = contribuyente.Id;
                cfdi.SolicitudId = solicitud.Id;
                cfdi.Bandeja = filter.Tipo?.Equals("emitidas", StringComparison.OrdinalIgnoreCase) == true ? "E" : "R";

                // Verificar si ya existe
                var fullPath = CfdiPathHelper.BuildXmlPath(configService, contribuyente.Rfc, cfdi.Fecha, uuid);
                // The path is built from the RFC, the CFDI's own Fecha and the UUID. A UUID counts
                // as a duplicate only when its row exists and the file at this path is present.
                var existing = await cfdiRepo.GetByUuidAsync(uuid, contribuyente.Id);
                
                // Three cases follow. Row and file present: skip, counted as a duplicate. Row
                // without a file: fall through to save again and UpdateAsync. No row: save and
                // insert.
                if (existing != null && File.Exists(fullPath))
                {
                    // If the stored RutaXml differs from the computed path, ignoring case, the row
                    // is pointed at the computed path; the file itself is not rewritten.
                    if (!string.Equals(existing.RutaXml, fullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        AppLogger.Info($"UUID {uuid} ya existe con XML en {fullPath}, saltando... (RutaXml antigua, reparando a la ruta canónica)");
                        await cfdiRepo.UpdateRutaXmlAsync(uuid, fullPath);
                    }
                    else
                    {
                        AppLogger.Info($"UUID {uuid} ya existe con XML en {fullPath}, saltando...");
                    }

                    // A cancellation date from the search marks a duplicate as Cancelado only when
                    // its state is not already Cancelado, and the history row records the previous
                    // state first. Runs repeated on an already-cancelled CFDI therefore add no
                    // further history rows.
                    if (searchResult.FechaCancelacion.HasValue && existing.EstadoSat != "Cancelado")
                    {
                        await cfdiRepo.AddStatusHistoryAsync(new Domain.Entities.CfdiStatusHistory
                        {
                            Uuid = uuid, 
                            ContribuyenteId = contribuyente.Id,
                            EstadoAnterior = existing.EstadoSat, 
                            EstadoNuevo = "Cancelado",
                            MetodoDeteccion = "Descarga CIEC"
                        });
                        await cfdiRepo.UpdateEstadoSatAsync(uuid, "Cancelado", searchResult.FechaCancelacion);
                    }
                    totalDuplicados++;
                    continue;
                }
                else if (existing != null)
                {
                    // The row exists but its file is gone; the XML is saved again and the item is
                    // counted as new, not as a duplicate.
                    AppLogger.Info($"UUID {uuid} existe pero sin XML en {fullPath}, re-descargando...");
                }

                // Guardar XML en disco
                try
                {
                    // The file is written before the database call, so RutaXml is stored only
                    // after a successful save. A failed save counts as an error and leaves this
                    // UUID's row untouched.
                    xmlFileStore.SaveEncrypted(fullPath, xmlContent);
                }
                catch (Exception ex)
                {
                    AppLogger.Error($"Error al guardar XML en disco para UUID {uuid}: {ex.Message}");
                    totalErrors++;
                    continue;
                }

                cfdi.RutaXml = fullPath;
                cfdi.UltimaVerificacion = DateTime.UtcNow;

                // A new UUID is inserted as a one-element batch; a row that existed without its
                // file is replaced through UpdateAsync.
                if (existing == null)
                    await cfdiRepo.BulkInsertAsync(new[] { cfdi });
                else
                    await cfdiRepo.UpdateAsync(cfdi);

                // The cancellation is applied after the insert or update, once the row exists. No
                // status-history entry is written on this branch, unlike the duplicate branch
                // above.
                if (searchResult.FechaCancelacion.HasValue)
                {
                    await cfdiRepo.UpdateEstadoSatAsync(uuid, "Cancelado", searchResult.FechaCancelacion);
                    AppLogger.Debug($"DescargarPorPortal: FechaCancelacion {searchResult.FechaCancelacion:yyyy-MM-dd} actualizada para UUID {uuid}");
                }
                
                totalNuevos++;
            }
            catch (SatAuthenticationException)
            {
                // Rethrown past the per-item counting so the outer catch marks the whole request
                // error; the summary of counts is then not written, and MensajeError gets the
                // error text instead.
                throw; // Propagar errores de autenticación (sesión expirada)
            }
            catch (Exception ex)
            {
                // Any other per-item failure, a database error for instance, is logged and
                // counted, and the loop continues.
                AppLogger.Error($"Error al descargar UUID {uuid}: {ex.Message}");
                totalErrors++;
            }
        }

            // Example: 5 new, 2 duplicates and 1 error give "Portal: 5 nuevos, 2 duplicados, 1
            // errores."; with no errors that part is left out.
            var resumen = $"Portal: {totalNuevos} nuevos, {totalDuplicados} duplicados";
            if (totalErrors > 0) resumen += $", {totalErrors} errores";
            resumen += ".";

            // Estado becomes completada whenever the loop finishes, even if every UUID failed; the
            // counts in MensajeError are then the only trace of per-item failures.
            solicitud.Estado = "completada";
            solicitud.MensajeError = resumen;
            await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);

            AppLogger.Info($"Descarga por portal completada para solicitud {solicitud.Id}: {totalNuevos} nuevos, {totalDuplicados} duplicados, {totalErrors} errores");
        }
        catch (Exception ex)
        {
            // Failures of the session, the search or a rethrown authentication error land here;
            // the row is marked error with a prefix and the exception is rethrown.
            solicitud.Estado = "error";
            solicitud.MensajeError = "Error en descarga por portal: " + ex.Message;
            await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);
            throw;
        }

        return solicitud;
    }

    /// <summary>
    /// Resumes a request already submitted to the SAT: it polls again, then downloads its packages.
    /// Only rows in en_progreso or procesando that hold an IdSolicitudSat qualify, so nothing is
    /// sent again and the two-request limit is not spent. A polling timeout puts the row back to
    /// en_progreso and rethrows. Other SatDownloadExceptions set error and rethrow; any other
    /// exception sets error and is not rethrown.
    /// </summary>
    public async Task ReanudarSolicitudAsync(Guid solicitudId)
    {
        using var scope = _scopeFactory.CreateScope();
        var downloadService = scope.ServiceProvider.GetRequiredService<ISatDownloadService>();
        var solicitudRepo = scope.ServiceProvider.GetRequiredService<ISolicitudRepository>();
        var contribuyenteRepo = scope.ServiceProvider.GetRequiredService<IContribuyenteRepository>();
        var cfdiRepo = scope.ServiceProvider.GetRequiredService<ICfdiRepository>();
        var xmlFileStore = scope.ServiceProvider.GetRequiredService<IXmlFileStore>();
        var configService = scope.ServiceProvider.GetRequiredService<IDbConfigService>();

        var solicitud = await solicitudRepo.GetByIdAsync(solicitudId).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Solicitud con ID {solicitudId} no encontrada.");

        // Solo se reanudan solicitudes que quedaron en "en_progreso" o "procesando" y tienen IdSolicitudSat
        if ((solicitud.Estado != "en_progreso" && solicitud.Estado != "procesando") ||
            string.IsNullOrWhiteSpace(solicitud.IdSolicitudSat))
        {
            throw new InvalidOperationException(
                $"La solicitud {solicitudId} no se puede reanudar (Estado={solicitud.Estado}).");
        }

        var contribuyente = await contribuyenteRepo.GetByIdAsync(solicitud.ContribuyenteId).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Contribuyente ID {solicitud.ContribuyenteId} no encontrado.");

        AppLogger.Info($"Reanudando solicitud {solicitudId}, IdSolicitudSat={solicitud.IdSolicitudSat}, RFC={contribuyente.Rfc}");

        // procesando is one of the two accepted states, so a run interrupted after this update can
        // still be resumed.
        solicitud.Estado = "procesando";
        await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);

        try
        {
            var token = await _authService.ObtenerTokenAsync(contribuyente).ConfigureAwait(false);
            // The download service comes from this method's scope, so the FIEL has to be set on it
            // here, before the first SOAP call.
            await ConfigurarFielAsync(contribuyente, downloadService).ConfigureAwait(false);

            // Polling Dual: Usar más intentos si es Metadata
            var currentMaxAttempts = solicitud.TipoSolicitudSat == "Metadata" ? MetadataMaxPollingAttempts : MaxPollingAttempts;

            // The renewed token that polling returns is discarded here; ProcesarResultadosAsync
            // requests a fresh token before downloading in any case.
            var (verificarResult, _) = await PollForCompletionAsync(token, contribuyente, solicitud.IdSolicitudSat!,
                solicitud, downloadService, solicitudRepo, currentMaxAttempts).ConfigureAwait(false);

            // The thrown exception is caught by the SatDownloadException handler below, which
            // writes the row once more with the exception's message.
            if (verificarResult.IsError)
            {
                solicitud.Estado = "error";
                solicitud.MensajeError = verificarResult.Mensaje;
                await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);
                throw new SatDownloadException(
                    $"La solicitud reanudada terminó en error: {verificarResult.Mensaje}", solicitud.IdSolicitudSat);
            }

            // A result that is neither ready nor an error comes back from polling after too many
            // token renewals. That case, like a ready result with no packages, ends completada
            // with the no-packages message.
            if (!verificarResult.IsReady || verificarResult.PaquetesIds.Count == 0)
            {
                solicitud.Estado = "completada";
                solicitud.MensajeError = "No se encontraron paquetes para descargar. Puede que no existan CFDIs en el período seleccionado.";
                await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);
                return;
            }

            AppLogger.Info($"Solicitud reanudada lista. {verificarResult.PaquetesIds.Count} paquete(s) por descargar.");

            // ProcesarResultadosAsync sets Estado completada and the summary in MensajeError
            // itself, which the log below prints.
            await ProcesarResultadosAsync(solicitud, token, verificarResult, downloadService, cfdiRepo, xmlFileStore, solicitudRepo, configService, contribuyente).ConfigureAwait(false);

            AppLogger.Info($"Solicitud reanudada {solicitudId} completada: {solicitud.MensajeError}");
        }
        catch (SatDownloadException ex)
        {
            AppLogger.Debug($"ReanudarSolicitud: Error SatDownloadException: {ex.Message}");
            // A polling timeout leaves the request pending at the SAT: it stays resumable.
            solicitud.Estado = ex.InnerException is TimeoutException ? "en_progreso" : "error";
            solicitud.MensajeError = ex.Message;
            await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            // Unexpected errors are recorded and swallowed: the returned task completes normally,
            // and the caller must read Estado to learn of the failure.
            AppLogger.Error($"Error inesperado al reanudar solicitud {solicitudId}: {ex}");
            solicitud.Estado = "error";
            solicitud.MensajeError = "Error inesperado: " + ex.Message;
            await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Only marks the stored row cancelada; an unknown id is ignored. It contacts neither the SAT
    /// nor any method already running on this request.
    /// </summary>
    public async Task CancelarSolicitudAsync(Guid solicitudId)
    {
        using var scope = _scopeFactory.CreateScope();
        var solicitudRepo = scope.ServiceProvider.GetRequiredService<ISolicitudRepository>();

        var solicitud = await solicitudRepo.GetByIdAsync(solicitudId).ConfigureAwait(false);
        if (solicitud == null) return;

        solicitud.Estado = "cancelada";
        solicitud.MensajeError = "Cancelada por el usuario.";
        await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);

        AppLogger.Info($"Solicitud {solicitudId} cancelada por el usuario.");
    }

    /// <summary>
    /// Deferred mode: validates and creates the request as SolicitarDescargaAsync does, but submits
    /// it to the SAT right away and returns once IdSolicitudSat is stored with Estado en_progreso,
    /// without polling. VerificarEstadoAsync is then called until the SAT reports Terminado, and
    /// DescargarPaquetesAsync fetches the packages; ReanudarSolicitudAsync also accepts such a row.
    /// </summary>
    public async Task<SolicitudDescarga> SolicitarDiferidoAsync(int contribuyenteId, DateFilter filter)
    {
        ArgumentNullException.ThrowIfNull(filter, nameof(filter));

        using var scope = _scopeFactory.CreateScope();
        var contribuyenteRepo = scope.ServiceProvider.GetRequiredService<IContribuyenteRepository>();
        var solicitudRepo = scope.ServiceProvider.GetRequiredService<ISolicitudRepository>();

        var contribuyente = await contribuyenteRepo.GetByIdAsync(contribuyenteId).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Contribuyente con ID {contribuyenteId} no encontrado.");

        if (!contribuyente.Activo)
            throw new InvalidOperationException($"El contribuyente {contribuyente.Rfc} está desactivado.");

        if (contribuyente.MetodoAutenticacion == MetodoAutenticacion.Ciec)
            throw new InvalidOperationException($"El contribuyente {contribuyente.Rfc} está configurado con CIEC. La descarga masiva SOAP requiere FIEL. Use el portal scraping con CIEC.");

        // Validar: máximo 2 solicitudes por RFC+período+tipo (Metadata se salta)
        if (filter.TipoSolicitudSat != "Metadata")
        {
            // Same limit of two per contribuyente, range and Tipo as the other creating methods,
            // skipped for Metadata.
            var totalPrevias = await solicitudRepo.CountByCriterioExactoAsync(
                contribuyenteId, filter.FechaInicio, filter.FechaFin, filter.Tipo).ConfigureAwait(false);

            if (totalPrevias >= 2)
            {
                AppLogger.Warning(
                    $"SolicitarDiferido bloqueada — ya hay {totalPrevias} solicitudes " +
                    $"para contribuyente {contribuyenteId}, período {filter.FechaInicio:yyyy-MM-dd} - {filter.FechaFin:yyyy-MM-dd}, tipo {filter.Tipo}");

                throw new InvalidOperationException(
                    "BLOQUEADO: Este período ya fue solicitado 2 veces. El SAT bloquea permanentemente (error 5002) " +
                    "si se solicita el mismo período más de 2 ocasiones. " +
                    "Seleccione un rango de fechas distinto.");
            }
        }

        // En modo diferido: Solicitar token, llamar al SAT, actualizar solicitud con IdSolicitudSat y salir.
        // El usuario verificará y descargará manualmente.
        var solicitud = new SolicitudDescarga
        {
            ContribuyenteId = contribuyenteId,
            FechaInicio = filter.FechaInicio,
            FechaFin = filter.FechaFin,
            Tipo = filter.Tipo,
            TipoSolicitudSat = filter.TipoSolicitudSat,
            Estado = "solicitando",
            EsDiferido = true
        };

        await solicitudRepo.AddAsync(solicitud).ConfigureAwait(false);
        AppLogger.Info(
            $"Solicitud diferida CREADA: Id={solicitud.Id}, ContribuyenteId={contribuyenteId}, " +
            $"Rfc={contribuyente.Rfc}, Fechas={filter.FechaInicio:yyyy-MM-dd} - {filter.FechaFin:yyyy-MM-dd}, " +
            $"Tipo={filter.Tipo}, TipoSat={filter.TipoSolicitudSat}");

        try
        {
            var token = await _authService.ObtenerTokenAsync(contribuyente).ConfigureAwait(false);
            // pendiente is stored before FIEL loading and submission, so a failure in either is
            // turned into Estado error by the catch below.
            solicitud.Estado = "pendiente";
            await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);

            // Resolved inside the try so that a failure to resolve the service is also recorded on
            // the row.
            var downloadService = scope.ServiceProvider.GetRequiredService<ISatDownloadService>();
            await ConfigurarFielAsync(contribuyente, downloadService).ConfigureAwait(false);

            // Dates are sent as text in the yyyy-MM-ddTHH:mm:ss pattern, with no time-zone part.
            var fechaInicioStr = solicitud.FechaInicio.ToString("yyyy-MM-ddTHH:mm:ss");
            var fechaFinStr = solicitud.FechaFin.ToString("yyyy-MM-ddTHH:mm:ss");
            // Only Tipo exactly equal to lowercase emitidas maps to Emitidas. Any other value,
            // other letter cases or null, maps to Recibidas, because this comparison is
            // case-sensitive.
            var tipoSolicitudSat = solicitud.Tipo == "emitidas" ? "Emitidas" : "Recibidas";

            // rfcEnvia goes out empty; the request's own TipoSolicitudSat selects CFDI or Metadata
            // at the SAT.
            var solicitarResult = await downloadService.SolicitarDescargaAsync(
                token,
                contribuyente.Rfc,
                string.Empty, // rfcEnvia
                fechaInicioStr,
                fechaFinStr,
                tipoSolicitudSat,
                solicitud.TipoSolicitudSat,
                0).ConfigureAwait(false);

            // A non-success answer becomes an exception carrying the SAT message and status code,
            // which the catch below stores as Estado error.
            if (!solicitarResult.IsSuccess)
                throw new SatDownloadException(
                    $"Error al solicitar la descarga: {solicitarResult.Mensaje} " +
                    $"(Código: {solicitarResult.CodEstatus})");

            // The SAT id and en_progreso are saved together: that is the state
            // VerificarEstadoAsync requires, and one of the two states ReanudarSolicitudAsync
            // accepts.
            solicitud.IdSolicitudSat = solicitarResult.IdSolicitud;
            solicitud.Estado = "en_progreso"; // Marcar como en_progreso para permitir reanudación
            await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);

            AppLogger.Info($"Solicitud diferida enviada al SAT. IdSolicitudSat: {solicitarResult.IdSolicitud}. " +
                $"El usuario verificará manualmente.");
        }
        catch (Exception ex)
        {
            solicitud.Estado = "error";
            solicitud.MensajeError = ex.Message;
            await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);
            throw;
        }

        return solicitud;
    }

    /// <summary>
    /// Makes one verification of a deferred request, with a few short retries, stores the SAT state
    /// on the row and returns a copy of the result. It requires an IdSolicitudSat and Estado
    /// en_progreso. When the SAT reports the request ready, the package ids are joined into
    /// PaquetesIds for DescargarPaquetesAsync to split later.
    /// </summary>
    public async Task<VerificarResult> VerificarEstadoAsync(Guid solicitudId, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var solicitudRepo = scope.ServiceProvider.GetRequiredService<ISolicitudRepository>();
        var contribuyenteRepo = scope.ServiceProvider.GetRequiredService<IContribuyenteRepository>();

        var solicitud = await solicitudRepo.GetByIdAsync(solicitudId).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Solicitud con ID {solicitudId} no encontrada.");

        if (string.IsNullOrWhiteSpace(solicitud.IdSolicitudSat))
            throw new InvalidOperationException("La solicitud no tiene IdSolicitudSat. No se puede verificar.");

        if (solicitud.Estado != "en_progreso")
            throw new InvalidOperationException($"La solicitud no está en estado 'en_progreso' (Estado={solicitud.Estado}).");

        var contribuyente = await contribuyenteRepo.GetByIdAsync(solicitud.ContribuyenteId).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Contribuyente ID {solicitud.ContribuyenteId} no encontrado.");

        AppLogger.Info($"Verificando estado SAT para solicitud {solicitudId}, IdSolicitudSat={solicitud.IdSolicitudSat}");

        // A fresh token and a freshly configured FIEL are needed on every call, because the
        // download service belongs to this call's scope.
        var token = await _authService.ObtenerTokenAsync(contribuyente).ConfigureAwait(false);
        var downloadService = scope.ServiceProvider.GetRequiredService<ISatDownloadService>();
        await ConfigurarFielAsync(contribuyente, downloadService).ConfigureAwait(false);

        var result = await downloadService.VerificarSolicitudAsync(
            token, contribuyente.Rfc, string.Empty, solicitud.IdSolicitudSat).ConfigureAwait(false);

        // Reintento inteligente:
        // Si StatusCode = 2 (En curso) con reintentos, esperar 5 segundos y re-verificar 
        // (el SAT a veces no ha pasado la solicitud de Aceptada a En Proceso)
        var retryCount = 0;
        const int maxRetries = 3;
        // Up to 3 extra checks, 5 s apart, while StatusCode is 2, so this loop adds at most 15 s.
        // The delay observes ct, and a cancellation throws before the row is updated.
        while (result.StatusCode == 2 && retryCount < maxRetries)
        {
            retryCount++;
            AppLogger.Info($"VerificarEstadoAsync: SAT aún no inicia el procesamiento (StatusCode=2, " +
                $"intento {retryCount}/{maxRetries}). Esperando 5s antes de reintentar...");
            await Task.Delay(5000, ct).ConfigureAwait(false);

            result = await downloadService.VerificarSolicitudAsync(
                token, contribuyente.Rfc, string.Empty, solicitud.IdSolicitudSat).ConfigureAwait(false);

            AppLogger.Debug($"VerificarEstadoAsync: resultado tras reintento {retryCount} — " +
                $"EstadoSolicitud={result.EstadoSolicitud}, StatusCode={result.StatusCode}");
        }

        // One renewal and one re-check when CodEstatus is 300 or the message mentions Token in any
        // case; unlike PollForCompletionAsync there is no further renewal.
        if (result.CodEstatus == "300" || result.Mensaje.Contains("Token", StringComparison.OrdinalIgnoreCase))
        {
            AppLogger.Warning($"Token expirado al verificar solicitud {solicitudId}, renovando...");
            token = await _authService.ObtenerTokenAsync(contribuyente).ConfigureAwait(false);
            result = await downloadService.VerificarSolicitudAsync(
                token, contribuyente.Rfc, string.Empty, solicitud.IdSolicitudSat).ConfigureAwait(false);
        }

        AppLogger.Debug($"VerificarEstadoAsync: respuesta SAT - " +
            $"EstadoSolicitud={result.EstadoSolicitud}, StatusCode={result.StatusCode}, " +
            $"Codigo={result.Codigo}, CodEstatus={result.CodEstatus}, Mensaje={result.Mensaje}");

        // Actualizar solicitud con último estado
        solicitud.UltimaVerificacion = DateTime.UtcNow;
        // The SAT state and code are stored even when the request is not ready.
        // DescargarPaquetesAsync later requires EstadoSat to equal Terminado exactly.
        solicitud.EstadoSat = result.EstadoSolicitud;
        solicitud.CodigoEstadoSat = result.Codigo;

        // Si está lista, guardar los paquetes en la solicitud
        if (result.IsReady)
        {
            // Package ids are joined with ";": packages A and B are stored as "A;B".
            solicitud.PaquetesIds = string.Join(";", result.PaquetesIds);
            AppLogger.Info($"Solicitud {solicitudId} TERMINADA. {result.PaquetesIds.Count} paquete(s) disponibles.");
        }

        // An error sets Estado error. Any other outcome leaves Estado en_progreso, so the request
        // can be verified again.
        if (result.IsError)
        {
            solicitud.Estado = "error";
            solicitud.MensajeError = result.Mensaje;
            AppLogger.Warning($"Solicitud {solicitudId} terminó en ERROR: {result.Mensaje}");
        }

        await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);

        // Only these six fields are copied into the returned VerificarResult.
        return new VerificarResult
        {
            EstadoSolicitud = result.EstadoSolicitud,
            StatusCode = result.StatusCode,
            Codigo = result.Codigo,
            CodEstatus = result.CodEstatus,
            Mensaje = result.Mensaje,
            PaquetesIds = result.PaquetesIds
        };
    }

    /// <summary>
    /// Second half of the deferred flow: reads the package ids saved by VerificarEstadoAsync and
    /// processes them through ProcesarResultadosAsync without verifying again. Validation failures
    /// before the try throw. A failure inside the download is logged, stored as error and reported
    /// as false instead of thrown; true means the packages were processed.
    /// </summary>
    public async Task<bool> DescargarPaquetesAsync(Guid solicitudId, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var solicitudRepo = scope.ServiceProvider.GetRequiredService<ISolicitudRepository>();
        var contribuyenteRepo = scope.ServiceProvider.GetRequiredService<IContribuyenteRepository>();
        var cfdiRepo = scope.ServiceProvider.GetRequiredService<ICfdiRepository>();
        var xmlFileStore = scope.ServiceProvider.GetRequiredService<IXmlFileStore>();
        var configService = scope.ServiceProvider.GetRequiredService<IDbConfigService>();

        var solicitud = await solicitudRepo.GetByIdAsync(solicitudId).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Solicitud con ID {solicitudId} no encontrada.");

        // The exact string Terminado comes from the EstadoSat stored by VerificarEstadoAsync; any
        // other value, null included, is refused.
        if (solicitud.EstadoSat != "Terminado")
            throw new InvalidOperationException($"La solicitud no está terminada (EstadoSat={solicitud.EstadoSat}). Use VerificarEstadoAsync primero.");

        if (string.IsNullOrWhiteSpace(solicitud.PaquetesIds))
            throw new InvalidOperationException("La solicitud no tiene paquetes para descargar.");

        // Empty pieces are dropped after trimming: "A; ;B;" gives A and B. A string made only of
        // separators gives an empty list, caught just below.
        var paquetesList = solicitud.PaquetesIds.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        if (paquetesList.Count == 0)
            throw new InvalidOperationException("No hay paquetes para descargar.");

        var contribuyente = await contribuyenteRepo.GetByIdAsync(solicitud.ContribuyenteId).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Contribuyente ID {solicitud.ContribuyenteId} no encontrado.");

        AppLogger.Info($"Descargando {paquetesList.Count} paquete(s) para solicitud {solicitudId}");

        // procesando is stored before the try, so a failure from here on is recorded through the
        // catch; a failed contribuyente lookup above throws without touching the row.
        solicitud.Estado = "procesando";
        solicitud.MensajeError = $"Descargando {paquetesList.Count} paquete(s)...";
        await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);

        try
        {
            var token = await _authService.ObtenerTokenAsync(contribuyente).ConfigureAwait(false);
            var downloadService = scope.ServiceProvider.GetRequiredService<ISatDownloadService>();
            await ConfigurarFielAsync(contribuyente, downloadService).ConfigureAwait(false);

            // ProcesarResultadosAsync reads only PaquetesIds from this result, so a result marked
            // Terminado is built around the stored list instead of asking the SAT again.
            var dummyResult = new VerificarResultDto
            {
                EstadoSolicitud = "Terminado",
                StatusCode = 5,
                Codigo = "5000",
                CodEstatus = "5000",
                Mensaje = "Completada",
                PaquetesIds = paquetesList
            };

            await ProcesarResultadosAsync(solicitud, token, dummyResult, downloadService,
                cfdiRepo, xmlFileStore, solicitudRepo, configService, contribuyente).ConfigureAwait(false);

            AppLogger.Info($"Descarga diferida completada para solicitud {solicitudId}: {solicitud.MensajeError}");
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Error al descargar paquetes para solicitud {solicitudId}: {ex.Message}");
            solicitud.Estado = "error";
            solicitud.MensajeError = $"Error al descargar: {ex.Message}";
            await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);
            return false;
        }
    }

    /// <summary>
    /// Sends a pendiente request to the SAT, polls it until it finishes, then downloads and stores
    /// its packages. CIEC contribuyentes are turned away with Estado error. A polling timeout
    /// leaves the row en_progreso for ReanudarSolicitudAsync or VerificarEstadoAsync.
    /// SatDownloadExceptions are stored and rethrown; other exceptions are stored and not rethrown.
    /// InternalAutoMetadataAsync also calls this method for the Metadata request it creates.
    /// </summary>
    public async Task ProcesarSolicitudAsync(Guid solicitudId)
    {
        AppLogger.Debug($"ProcesarSolicitud: Iniciando procesamiento de {solicitudId}");
        using var scope = _scopeFactory.CreateScope();
        var downloadService = scope.ServiceProvider.GetRequiredService<ISatDownloadService>();
        var solicitudRepo = scope.ServiceProvider.GetRequiredService<ISolicitudRepository>();
        var contribuyenteRepo = scope.ServiceProvider.GetRequiredService<IContribuyenteRepository>();
        var cfdiRepo = scope.ServiceProvider.GetRequiredService<ICfdiRepository>();
        var xmlFileStore = scope.ServiceProvider.GetRequiredService<IXmlFileStore>();
        var configService = scope.ServiceProvider.GetRequiredService<IDbConfigService>();

        var solicitud = await solicitudRepo.GetByIdAsync(solicitudId).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Solicitud con ID {solicitudId} no encontrada.");

        // Only a "pendiente" request is sent to the SAT. Any other state was already sent, ended
        // or is running, and sending it again would spend one of the period's two requests. A
        // request left stuck in "procesando" or "en_progreso" goes through ReanudarSolicitudAsync.
        if (solicitud.Estado != "pendiente")
        {
            AppLogger.Warning($"La solicitud {solicitudId} ya está {solicitud.Estado}.");
            // A repeated call is a logged no-op instead of an exception, so callers cannot
            // resubmit a request by calling again.
            return;
        }

        var contribuyente = await contribuyenteRepo.GetByIdAsync(solicitud.ContribuyenteId).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Contribuyente ID {solicitud.ContribuyenteId} no encontrado.");

        // This check also covers pendiente rows created by InternalAutoMetadataAsync, which does
        // not check the authentication method.
        if (contribuyente.MetodoAutenticacion == MetodoAutenticacion.Ciec)
        {
            solicitud.Estado = "error";
            solicitud.MensajeError = "El contribuyente está configurado con CIEC. La descarga masiva SOAP requiere FIEL.";
            await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);
            throw new InvalidOperationException(solicitud.MensajeError);
        }

        // Marking procesando before the first remote call leaves the row in a state
        // ReanudarSolicitudAsync accepts, although that state alone, with no IdSolicitudSat yet,
        // is refused there.
        solicitud.Estado = "procesando";
        await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);

        try
        {
            AppLogger.Info($"Iniciando descarga para solicitud {solicitudId}, RFC {contribuyente.Rfc}");

            var token = await _authService.ObtenerTokenAsync(contribuyente).ConfigureAwait(false);

            AppLogger.Info("Cargando FIEL para RFC " + contribuyente.Rfc + " desde " + contribuyente.CertificadoPath);
            try
            {
                await ConfigurarFielAsync(contribuyente, downloadService).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Wrapping FIEL failures in SatDownloadException routes them to the handler that
                // stores error and rethrows, rather than to the generic handler that swallows
                // them.
                throw new SatDownloadException(
                    $"Error al cargar la FIEL del contribuyente {contribuyente.Rfc}: {ex.Message}", ex);
            }

            var fechaInicioStr = solicitud.FechaInicio.ToString("yyyy-MM-ddTHH:mm:ss");
            var fechaFinStr = solicitud.FechaFin.ToString("yyyy-MM-ddTHH:mm:ss");
            // Case-sensitive mapping, as in SolicitarDiferidoAsync: only lowercase emitidas
            // becomes Emitidas.
            var tipoSolicitudSat = solicitud.Tipo == "emitidas" ? "Emitidas" : "Recibidas";

            var solicitarResult = await downloadService.SolicitarDescargaAsync(
                token,
                contribuyente.Rfc,
                string.Empty, // rfcEnvia
                fechaInicioStr,
                fechaFinStr,
                tipoSolicitudSat,
                solicitud.TipoSolicitudSat,
                0).ConfigureAwait(false);

            if (!solicitarResult.IsSuccess)
                throw new SatDownloadException(
                    $"Error al solicitar la descarga: {solicitarResult.Mensaje} " +
                    $"(Código: {solicitarResult.CodEstatus})");

            // Stored before polling begins, so if the process stops mid-poll the row keeps the SAT
            // id in en_progreso and can be resumed. Polling writes only MensajeError, leaving
            // Estado as en_progreso.
            solicitud.IdSolicitudSat = solicitarResult.IdSolicitud;
            solicitud.Estado = "en_progreso";
            await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);

            AppLogger.Info("Solicitud enviada. IdSolicitudSat: " + solicitarResult.IdSolicitud);

            // Polling Dual: Usar más intentos si es Metadata para evitar TIMEOUT local
            var currentMaxAttempts = solicitud.TipoSolicitudSat == "Metadata" ? MetadataMaxPollingAttempts : MaxPollingAttempts;

            (var verificarResult, token) = await PollForCompletionAsync(token, contribuyente, solicitarResult.IdSolicitud,
                solicitud, downloadService, solicitudRepo, currentMaxAttempts).ConfigureAwait(false);

            if (verificarResult.IsError)
            {
                solicitud.Estado = "error";
                solicitud.MensajeError = verificarResult.Mensaje;
                await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);
                throw new SatDownloadException(
                    $"La solicitud de descarga terminó en error: {verificarResult.Mensaje}", solicitarResult.IdSolicitud);
            }

            // Not ready and not an error means polling stopped after its token renewals ran out;
            // like a ready result with no packages, it ends completada.
            if (!verificarResult.IsReady || verificarResult.PaquetesIds.Count == 0)
            {
                solicitud.Estado = "completada";
                solicitud.MensajeError = "No se encontraron paquetes para descargar. Puede que no existan CFDIs en el período seleccionado.";
                await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);
                return;
            }

            AppLogger.Info($"Descarga lista. {verificarResult.PaquetesIds.Count} paquete(s) por descargar.");

            // The token from polling is passed on; ProcesarResultadosAsync first tries to renew it
            // and falls back to this one if that fails.
            await ProcesarResultadosAsync(solicitud, token, verificarResult, downloadService, cfdiRepo, xmlFileStore, solicitudRepo, configService, contribuyente).ConfigureAwait(false);

            AppLogger.Info($"Solicitud {solicitudId} completada. {solicitud.MensajeError}");
        }
        catch (SatDownloadException ex)
        {
            AppLogger.Debug($"ProcesarSolicitud: Error SatDownloadException: {ex.Message}");
            // A polling timeout leaves the request pending at the SAT: it stays resumable.
            solicitud.Estado = ex.InnerException is TimeoutException ? "en_progreso" : "error";
            solicitud.MensajeError = ex.Message;
            await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            // Swallowed after being stored, as in ReanudarSolicitudAsync; the caller sees a normal
            // completion and must read Estado.
            AppLogger.Error($"Error inesperado en solicitud {solicitudId}: {ex}");
            solicitud.Estado = "error";
            solicitud.MensajeError = "Error inesperado: " + ex.Message;
            await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Fills the contribuyente's certificate bytes, key bytes and encrypted password, then passes
    /// them to the download service with SetFiel. A central FIEL, where CertificadoPath or KeyPath
    /// starts with FIEL_CENTRAL: in any case, is loaded through the FIEL loader when any piece is
    /// missing. Otherwise missing bytes are read from the .cer and .key paths. The bytes stay on
    /// the Contribuyente object, so a later call with the same instance skips the reads.
    /// </summary>
    private async Task ConfigurarFielAsync(Contribuyente contribuyente, ISatDownloadService downloadService)
    {
        var isCentral = contribuyente.CertificadoPath?.StartsWith("FIEL_CENTRAL:", StringComparison.OrdinalIgnoreCase) == true ||
            contribuyente.KeyPath?.StartsWith("FIEL_CENTRAL:", StringComparison.OrdinalIgnoreCase) == true;

        // The central loader runs when the certificate, the key or the password is missing. A
        // false result stops with SatDownloadException; a true result still goes through the
        // checks below.
        if (isCentral && (contribuyente.CertificadoData == null || contribuyente.KeyRawBytes == null || contribuyente.KeyPasswordEncrypted == null || contribuyente.KeyPasswordEncrypted.Length == 0))
        {
            var loaded = await _fielLoader.PrepararFielCentralAsync(contribuyente).ConfigureAwait(false);
            if (!loaded)
                throw new SatDownloadException($"No se encontró la FIEL central del contribuyente {contribuyente.Rfc}.");
        }

        // Both files are read again if either is missing. The three settings are checked first, so
        // a missing one gives its own message; a missing file surfaces as the exception from
        // File.ReadAllBytes.
        if (contribuyente.CertificadoData == null || contribuyente.KeyRawBytes == null)
        {
            if (string.IsNullOrWhiteSpace(contribuyente.CertificadoPath))
                throw new SatDownloadException(
                    $"El contribuyente {contribuyente.Rfc} está configurado con FIEL pero la ruta del archivo .cer no está configurada.");

            if (string.IsNullOrWhiteSpace(contribuyente.KeyPath))
                throw new SatDownloadException(
                    $"El contribuyente {contribuyente.Rfc} está configurado con FIEL pero la ruta del archivo .key no está configurada.");

            if (contribuyente.KeyPasswordEncrypted == null || contribuyente.KeyPasswordEncrypted.Length == 0)
                throw new SatDownloadException(
                    $"El contribuyente {contribuyente.Rfc} está configurado con FIEL pero la contraseña de la llave privada no está configurada.");

            contribuyente.CertificadoData = File.ReadAllBytes(contribuyente.CertificadoPath);
            contribuyente.KeyRawBytes = File.ReadAllBytes(contribuyente.KeyPath);
        }

        // Checked again because the branch above is skipped when the bytes were already present,
        // for example when loaded without a password.
        if (contribuyente.KeyPasswordEncrypted == null || contribuyente.KeyPasswordEncrypted.Length == 0)
            throw new SatDownloadException(
                $"El contribuyente {contribuyente.Rfc} está configurado con FIEL pero la contraseña de la llave privada no está configurada.");

        // The certificate is passed as Base64 text, while the key stays raw bytes and the password
        // stays in its encrypted form; the second argument is empty.
        var fielData = new FielData(
            contribuyente.Rfc,
            string.Empty,
            Convert.ToBase64String(contribuyente.CertificadoData),
            contribuyente.KeyRawBytes,
            contribuyente.KeyPasswordEncrypted);

        downloadService.SetFiel(fielData);
    }

    /// <summary>
    /// Downloads every package, stores the invoices and writes the summary. Package IDs are
    /// processed one at a time in the order given. paqueteBytes is reused across packages and
    /// cleared after each one so the previous ZIP is not kept in memory.
    /// </summary>
    private async Task ProcesarResultadosAsync(
        SolicitudDescarga solicitud,
        string token,
        VerificarResultDto verificarResult,
        ISatDownloadService downloadService,
        ICfdiRepository cfdiRepo,
        IXmlFileStore xmlFileStore,
        ISolicitudRepository solicitudRepo,
        IDbConfigService configService,
        Contribuyente contribuyente)
    {
        // The token is renewed first so that downloads start with a fresh one after polling that
        // may have taken long. A failed renewal is only logged, and the token passed in is used
        // instead.
        try
        {
            AppLogger.Info("Refrescando token antes de descargar paquetes...");
            token = await _authService.ObtenerTokenAsync(contribuyente).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"No se pudo refrescar el token, usando el existente: {ex}");
        }

        AppLogger.Info($"Carpeta de datos: {CfdiPathHelper.GetDataFolder(configService)}");

        var totalParsed = 0;
        var totalDuplicados = 0;
        var totalErrors = 0;
        // The SAT id set at submission is required here: every package download sends it together
        // with the package id.
        var idSolicitudSat = solicitud.IdSolicitudSat!;
        // Holds the current package only; it is set after a successful download and cleared at the
        // end of the package.
        byte[] paqueteBytes = null!;

        // Metadata is recognised case-insensitively here, while the automatic Metadata step at the
        // end compares TipoSolicitudSat with CFDI exactly.
        var esMetadata = string.Equals(solicitud.TipoSolicitudSat, "Metadata", StringComparison.OrdinalIgnoreCase);
        if (esMetadata)
        {
            int totalUpdated = 0;
            int totalInserted = 0;
            
            // A failed or empty package counts as one error, and the loop moves on to the next
            // package.
            foreach (var paqueteId in verificarResult.PaquetesIds)
            {
                AppLogger.Info($"Descargando paquete Metadata {paqueteId}...");
                try
                {
                    var result = await downloadService.DescargarPaqueteAsync(
                        token, contribuyente.Rfc, string.Empty, idSolicitudSat, paqueteId, solicitud.TipoSolicitudSat).ConfigureAwait(false);
                    if (!result.IsSuccess || result.PaqueteBytes.Length == 0)
                    {
                        AppLogger.Warning($"Paquete Metadata {paqueteId} vacío o con error: {result.Mensaje}");
                        totalErrors++;
                        continue;
                    }
                    paqueteBytes = result.PaqueteBytes;
                }
                catch (SatDownloadException ex) when (ex.Message.Contains("Token"))
                {
                    // One renewal and retry per package when the exception message contains Token,
                    // compared case-sensitively. An exception thrown by the retry is not caught by
                    // the sibling catch below; it leaves the whole method.
                    AppLogger.Warning($"Token expiró al descargar Metadata paquete {paqueteId}, renovando...");
                    token = await _authService.ObtenerTokenAsync(contribuyente).ConfigureAwait(false);
                    var result = await downloadService.DescargarPaqueteAsync(
                        token, contribuyente.Rfc, string.Empty, idSolicitudSat, paqueteId, solicitud.TipoSolicitudSat).ConfigureAwait(false);
                    if (!result.IsSuccess || result.PaqueteBytes.Length == 0)
                    {
                        AppLogger.Warning($"Paquete Metadata {paqueteId} vacío o con error después de retry: {result.Mensaje}");
                        totalErrors++;
                        continue;
                    }
                    paqueteBytes = result.PaqueteBytes;
                }
                catch (SatDownloadException ex)
                {
                    AppLogger.Error($"Error al descargar paquete Metadata {paqueteId}: {ex}");
                    totalErrors++;
                    continue;
                }

                // Parsear los XML Metadata
                var metadataXmls = ExtractAllFromZip(paqueteBytes);
                // Every non-directory entry is read, not only .xml ones. A ZIP with no non-blank
                // entries counts as one error, and a corrupt ZIP makes ZipArchive throw, which
                // this method does not catch.
                if (metadataXmls.Count == 0)
                {
                    AppLogger.Warning($"Paquete Metadata {paqueteId}: no se encontraron archivos XML en el ZIP.");
                    totalErrors++;
                    continue;
                }

                var paqueteParsed = 0;
                var paqueteUpdated = 0;
                var paqueteInserted = 0;
                var paqueteErrors = 0;

                foreach (var xmlContent in metadataXmls)
                {
                    List<CfdiDescargado> registros;
                    try
                    {
                        // A parse failure skips only that file. The contribuyente and request ids
                        // go to the metadata parser instead of being set afterwards as in the CFDI
                        // branch.
                        registros = _metadataParser.ParsearMetadata(xmlContent, contribuyente.Id, solicitud.Id);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error($"Error al parsear Metadata en paquete {paqueteId}: {ex}");
                        paqueteErrors++;
                        continue;
                    }

                    if (registros.Count > 0)
                    {
                        paqueteParsed += registros.Count;
                        var toInsert = new List<CfdiDescargado>();

                        foreach (var registro in registros)
                        {
                            // Bandeja follows the request's Tipo: "E" for emitidas in any letter
                            // case, "R" otherwise.
                            registro.Bandeja = solicitud.Tipo?.Equals("emitidas", StringComparison.OrdinalIgnoreCase) == true ? "E" : "R";
                            
                            // Si el CFDI ya existe en la base de datos, actualizamos solo el estado sin tocar fechas ni montos
                            var existing = await cfdiRepo.GetByUuidAsync(registro.Uuid, contribuyente.Id);
                            // Existing rows get only EstadoSat and FechaCancelacion updated, with
                            // no status-history entry. New UUIDs are inserted as rows that this
                            // method gives no RutaXml.
                            if (existing != null)
                            {
                                await cfdiRepo.UpdateEstadoSatAsync(registro.Uuid, registro.EstadoSat, registro.FechaCancelacion);
                                paqueteUpdated++;
                            }
                            else
                            {
                                toInsert.Add(registro);
                                paqueteInserted++;
                            }
                        }
                        
                        // New rows are inserted as one batch per XML file, after every record in
                        // that file has been looked up.
                        if(toInsert.Count > 0)
                        {
                            await cfdiRepo.BulkInsertAsync(toInsert).ConfigureAwait(false);
                        }
                    }
                }

                // Per-package counts roll into the totals only after the whole package is
                // processed; the log line reports that package alone.
                totalParsed += paqueteParsed;
                totalUpdated += paqueteUpdated;
                totalInserted += paqueteInserted;
                totalErrors += paqueteErrors;
                AppLogger.Info($"Paquete Metadata {paqueteId}: {paqueteParsed} registros parseados, {paqueteUpdated} actualizados, {paqueteInserted} insertados, {paqueteErrors} errores.");
                // Clearing the reference lets the previous ZIP be collected before the next
                // download.
                paqueteBytes = null!;
            }
            // The shared summary below takes this text for Metadata runs and adds the error count.
            solicitud.MensajeError = $"Verificación completada: {totalUpdated} registros actualizados, {totalInserted} nuevos encontrados";
        }
        else
        {
            foreach (var paqueteId in verificarResult.PaquetesIds)
            {
                AppLogger.Info($"Descargando paquete {paqueteId}...");

                // The flag moves the retry out of the catch. Unlike the Metadata branch, a failed
                // retry throws and ends the whole method instead of counting one error.
                var tokenExpirado = false;
                try
                {
                    var result = await downloadService.DescargarPaqueteAsync(
                        token, contribuyente.Rfc, string.Empty, idSolicitudSat, paqueteId, solicitud.TipoSolicitudSat).ConfigureAwait(false);

                    // A failed result becomes an exception so that it goes through the catches
                    // below; a message containing Token triggers the renewal path.
                    if (!result.IsSuccess)
                        throw new SatDownloadException(
                            $"Error al descargar paquete {paqueteId}: {result.Mensaje} " +
                            $"(Código: {result.Codigo})");

                    paqueteBytes = result.PaqueteBytes;
                }
                catch (SatDownloadException ex) when (ex.Message.Contains("Token"))
                {
                    tokenExpirado = true;
                }
                catch (SatDownloadException ex)
                {
                    AppLogger.Error($"Error al descargar paquete {paqueteId}: {ex}");
                    totalErrors++;
                    continue;
                }

                if (tokenExpirado)
                {
                    AppLogger.Warning($"Token expiró al descargar CFDI paquete {paqueteId}, renovando...");
                    token = await _authService.ObtenerTokenAsync(contribuyente).ConfigureAwait(false);
                    var result = await downloadService.DescargarPaqueteAsync(
                        token, contribuyente.Rfc, string.Empty, idSolicitudSat, paqueteId, solicitud.TipoSolicitudSat).ConfigureAwait(false);
                    if (!result.IsSuccess)
                        throw new SatDownloadException(
                            $"Error al descargar paquete {paqueteId} después de retry: {result.Mensaje} " +
                            $"(Código: {result.Codigo})");
                    paqueteBytes = result.PaqueteBytes;
                }

                // A successful result with empty bytes yields no XMLs, so the package adds nothing
                // and no error.
                var xmls = ExtractXmlsFromZip(paqueteBytes);
                AppLogger.Info($"Paquete {paqueteId}: {xmls.Count} XMLs extraídos.");

                var toInsert = new List<CfdiDescargado>();
                var toUpdate = new List<CfdiDescargado>();

                foreach (var xmlContent in xmls)
                {
                    CfdiDescargado registro;
                    try
                    {
                        // Both parse handlers skip one XML and count one error; they differ only
                        // in log level.
                        registro = _cfdiParser.Parsear(xmlContent);
                    }
                    catch (CfdiParseException ex)
                    {
                        AppLogger.Warning($"Error al parsear CFDI en paquete {paqueteId}: {ex.Message}");
                        totalErrors++;
                        continue;
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error($"Error inesperado al parsear CFDI en paquete {paqueteId}: {ex.Message}");
                        totalErrors++;
                        continue;
                    }

                    registro.ContribuyenteId = contribuyente.Id;
                    registro.SolicitudId = solicitud.Id;
                    
                    // Asignamos la bandeja dependiendo de la solicitud (Recibidas=R, Emitidas=E)
                    registro.Bandeja = solicitud.Tipo?.Equals("emitidas", StringComparison.OrdinalIgnoreCase) == true ? "E" : "R";
                    
                    var uuid = registro.Uuid;
                    var fullPath = CfdiPathHelper.BuildXmlPath(configService, contribuyente.Rfc, registro.Fecha, uuid);
                    // The verification time is set before the existence check, so it reaches both
                    // inserted and updated rows.
                    registro.UltimaVerificacion = DateTime.UtcNow;

                // --- REGLAS DE INSERCIÓN/ACTUALIZACIÓN ---
                if (await cfdiRepo.ExistsByUuidAsync(registro.Uuid, contribuyente.Id))
                {
                    // For an existing row the file decides: if present, it is a duplicate, with
                    // RutaXml repaired when it differs; if missing, the XML is saved again and the
                    // row is queued for UpdateAsync.
                    var existingInDb = await cfdiRepo.GetByUuidAsync(registro.Uuid, contribuyente.Id);
                    
                    if (File.Exists(fullPath))
                    {
                       if (!string.Equals(existingInDb?.RutaXml, fullPath, StringComparison.OrdinalIgnoreCase))
                       {
                           AppLogger.Info($"UUID {registro.Uuid} ya existe con XML en {fullPath}, saltando... (RutaXml antigua, reparando a la ruta canónica)");
                           await cfdiRepo.UpdateRutaXmlAsync(registro.Uuid, fullPath);
                       }
                       else
                       {
                           AppLogger.Info($"UUID {registro.Uuid} ya existe con XML en {fullPath}, saltando...");
                       }
                           
                       totalDuplicados++;
                    }
                    else
                    {
                        AppLogger.Info($"UUID {registro.Uuid} existe pero sin XML en {fullPath}, re-descargando...");
                        // RutaXml is set before the save, but the record is queued only if the
                        // save succeeds, so a failed save changes nothing in the database.
                        registro.RutaXml = fullPath;
                        try
                        {
                            xmlFileStore.SaveEncrypted(fullPath, xmlContent);
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Error($"Error al guardar XML en disco para UUID {uuid}: {ex.Message}");
                            totalErrors++;
                            continue;
                        }
                        
                       toUpdate.Add(registro);
                    }
                }
                else
                {
                    // New UUIDs follow the same order: file first, then queueing for the batch
                    // insert.
                    registro.RutaXml = fullPath;
                    try
                    {
                        xmlFileStore.SaveEncrypted(fullPath, xmlContent);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error($"Error al guardar XML en disco para UUID {uuid}: {ex.Message}");
                        totalErrors++;
                        continue;
                    }

                    toInsert.Add(registro);
                }
                }

                // Inserción masiva de nuevos en base de datos
                if (toInsert.Count > 0)
                {
                    // Inserts are batched per package while updates run one at a time, both after
                    // every XML of the package has been written to disk.
                    await cfdiRepo.BulkInsertAsync(toInsert).ConfigureAwait(false);
                }

                // Actualización de existentes
                foreach (var cfdi in toUpdate)
                {
                    await cfdiRepo.UpdateAsync(cfdi).ConfigureAwait(false);
                }

                // totalParsed counts saved rows, new or re-saved, not parsed XMLs: a package of 10
                // XMLs with 1 parse failure and 3 duplicates adds 6.
                totalParsed += toInsert.Count + toUpdate.Count;

                paqueteBytes = null!;
            }
        }

        // Metadata runs reuse the text set in their branch. With 2 errors it reads "Verificación
        // completada: 4 registros actualizados, 7 nuevos encontrados, 2 errores."
        var resumen = esMetadata
            ? solicitud.MensajeError
            : $"Completada. {totalParsed} nuevos, {totalDuplicados} duplicados";
        if (totalErrors > 0) resumen += $", {totalErrors} errores";
        resumen += ".";

        // completada is set even if every package failed; the error count in the summary is the
        // only trace of those failures.
        solicitud.Estado = "completada";
        solicitud.MensajeError = resumen;
        await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);

        // Al terminar una descarga CFDI de recibidas, se lanza automáticamente la solicitud
        // de Metadata del mismo período para conocer los estados (p.ej. cancelados).
        if (solicitud.TipoSolicitudSat == "CFDI")
        {
            // Only completed CFDI runs for recibidas, matched in any case, start the Metadata
            // request. Metadata runs never match, so the request created automatically cannot
            // start another.
            if (solicitud.Tipo?.Equals("recibidas", StringComparison.OrdinalIgnoreCase) == true)
            {
                // Started without awaiting, so the caller returns while the Metadata request runs
                // in its own scope; its failures are logged inside and never reach the caller.
                _ = InternalAutoMetadataAsync(solicitud.ContribuyenteId, solicitud.FechaInicio, solicitud.FechaFin);
            }
        }
    }

    /// <summary>
    /// Creates and processes a pendiente Metadata request for the same period unless a matching one
    /// is already active. It opens its own scope, since the caller's scope can be disposed while
    /// this runs, and resolves IDescargaMasivaService from it to run ProcesarSolicitudAsync. The
    /// two-request limit is not applied here, and the creating methods skip it for Metadata too.
    /// </summary>
    private async Task InternalAutoMetadataAsync(int contribuyenteId, DateTime inicio, DateTime fin)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<ISolicitudRepository>();
            
            // Every request of the contribuyente is loaded and then filtered in memory.
            var existing = await repo.GetByContribuyenteIdAsync(contribuyenteId).ConfigureAwait(false);
            
            // Verificar si ya existe una solicitud Metadata idéntica en curso para no duplicar
            var activeMetadataMatching = existing.Any(s => 
                s.TipoSolicitudSat == "Metadata" && 
                s.FechaInicio == inicio && 
                s.FechaFin == fin && 
                s.Estado != "error" && s.Estado != "completada");
                
            // Active means any Estado other than error or completada, so pendiente, procesando,
            // en_progreso and cancelada rows all prevent a new one. The match ignores Tipo.
            if (activeMetadataMatching)
            {
                AppLogger.Debug($"Auto-Metadata omitida — ya hay una solicitud Metadata en curso para {contribuyenteId}, período {inicio:yyyy-MM-dd} - {fin:yyyy-MM-dd}");
                return;
            }

            // Crear nueva solicitud Metadata en silencio
            var solicitudMeta = new SolicitudDescarga
            {
                ContribuyenteId = contribuyenteId,
                FechaInicio = inicio,
                FechaFin = fin,
                Tipo = "recibidas",
                TipoSolicitudSat = "Metadata",
                Estado = "pendiente"
            };

            await repo.AddAsync(solicitudMeta).ConfigureAwait(false);
            AppLogger.Info($"Auto-Metadata solicitud {solicitudMeta.Id} creada para contribuyente {contribuyenteId}, período {inicio:yyyy-MM-dd} - {fin:yyyy-MM-dd}");

            // Descargar y procesar la Metadata mediante el servicio del scope
            var descargaService = scope.ServiceProvider.GetRequiredService<IDescargaMasivaService>();
            // ProcesarSolicitudAsync stores and swallows errors that are not SatDownloadException;
            // whatever it does throw is logged as a warning by the catch below.
            await descargaService.ProcesarSolicitudAsync(solicitudMeta.Id).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"Auto-Metadata falló para contribuyente {contribuyenteId}, período {inicio}-{fin}: {ex}");
        }
    }

    /// <summary>
    /// Checks the SAT request up to maxAttempts times, 30 s apart, saving "Verificando... intento
    /// n/max" in MensajeError on every check. It returns the result and the possibly renewed token
    /// when the request is ready, when it is an error, or after 5 token renewals. Running out of
    /// attempts throws instead.
    /// </summary>
    private async Task<(VerificarResultDto Result, string Token)> PollForCompletionAsync(
        string token,
        Contribuyente contribuyente,
        string idSolicitud,
        SolicitudDescarga solicitud,
        ISatDownloadService downloadService,
        ISolicitudRepository solicitudRepo,
        int maxAttempts = MaxPollingAttempts)
    {
        var tokenRefreshes = 0;

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            AppLogger.Info($"Verificando solicitud {idSolicitud} (intento {attempt}/{maxAttempts})...");

            // No delay before the first check, so a request the SAT has already finished costs no
            // wait.
            if (attempt > 1)
                await Task.Delay(PollingInterval).ConfigureAwait(false);

            var result = await downloadService.VerificarSolicitudAsync(
                token, contribuyente.Rfc, string.Empty, idSolicitud).ConfigureAwait(false);

            // Guardar el progreso de la verificación en la solicitud
            var mensajeProgreso = $"Verificando... intento {attempt}/{maxAttempts}";
            
            AppLogger.Debug($"PollForCompletion: Intento {attempt}/{maxAttempts}, actualizando MensajeError a '{mensajeProgreso}'");
            
            solicitud.MensajeError = mensajeProgreso;
            await solicitudRepo.UpdateAsync(solicitud).ConfigureAwait(false);

            // Ready wins over the token and error tests, so a ready answer is returned before
            // either is looked at.
            if (result.IsReady)
                return (result, token);

            // CodEstatus 300 = token inválido/expirado → renovar y reintentar
            if (result.CodEstatus == "300" || result.Mensaje.Contains("Token", StringComparison.OrdinalIgnoreCase))
            {
                // A sixth token failure, after 5 renewals, returns the unready result, which
                // callers then treat as finished with no packages.
                if (tokenRefreshes >= 5)
                {
                    AppLogger.Error($"Token expirado después de {tokenRefreshes} renovaciones. Abortando.");
                    return (result, token);
                }

                // Renewals do not use up an attempt. A token failure on attempt 1 repeats attempt
                // 1 without a delay; on attempt 3 it repeats attempt 3 after the usual 30 s.
                AppLogger.Warning($"Token expirado (CodEstatus={result.CodEstatus}, intento {attempt}). Renovando...");
                token = await _authService.ObtenerTokenAsync(contribuyente).ConfigureAwait(false);
                tokenRefreshes++;
                attempt--; // No consumir un intento al refrescar el token
                continue;
            }

            if (result.IsError)
                return (result, token);
        }

        // Running out of attempts throws with the SAT request ID in the message and a
        // TimeoutException inside, on which the callers keep the request "en_progreso": with its
        // IdSolicitudSat it can be verified or resumed later.
        var timeoutMsg = $"La descarga no se completó después de {maxAttempts} intentos " +
            $"(~{maxAttempts * PollingInterval.TotalSeconds} segundos). " +
            $"IdSolicitud: {idSolicitud}. Puede reintentar manualmente con este ID.";
        // With 40 attempts the message reads "(~1200 segundos)", computed as 40 × 30 s.
        AppLogger.Warning($"Timeout en solicitud {idSolicitud} después de {maxAttempts} intentos.");
        throw new SatDownloadException(timeoutMsg, idSolicitud, new TimeoutException(timeoutMsg));
    }

    /// <summary>
    /// Reads, in archive order, each entry whose name ends in .xml in any case as UTF-8 text,
    /// skipping directory entries and blank contents. An empty array gives an empty list without
    /// opening a ZipArchive; bytes that are not a ZIP make ZipArchive throw.
    /// </summary>
    private static List<string> ExtractXmlsFromZip(byte[] zipBytes)
    {
        var xmls = new List<string>();
        if (zipBytes.Length == 0) return xmls;

        using var zipStream = new MemoryStream(zipBytes);
        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read);
        foreach (var entry in archive.Entries)
        {
            // Name is the file part of the entry and FullName its path inside the archive; the
            // trailing "/" test excludes directory entries.
            if (entry.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) &&
                !entry.FullName.EndsWith('/'))
            {
                using var entryStream = entry.Open();
                // StreamReader detects a byte-order mark by default, so one present in an entry
                // overrides the UTF-8 default.
                using var reader = new StreamReader(entryStream, System.Text.Encoding.UTF8);
                var content = reader.ReadToEnd();
                if (!string.IsNullOrWhiteSpace(content))
                    xmls.Add(content);
            }
        }
        return xmls;
    }

    /// <summary>
    /// Extrae TODOS los archivos del ZIP (a diferencia de ExtractXmlsFromZip que solo filtra .xml).
    /// Necesario para paquetes Metadata/TXT que internamente tienen el formato "...txt.xml".
    /// </summary>
    private static List<string> ExtractAllFromZip(byte[] zipBytes)
    {
        var all = new List<string>();
        // Same empty-input rule as ExtractXmlsFromZip: no bytes give an empty list without
        // touching ZipArchive.
        if (zipBytes.Length == 0) return all;

        using var zipStream = new MemoryStream(zipBytes);
        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read);
        foreach (var entry in archive.Entries)
        {
            // Solo ignorar directorios (entradas que terminan en /).
            if (!entry.FullName.EndsWith('/'))
            {
                using var entryStream = entry.Open();
                using var reader = new StreamReader(entryStream, System.Text.Encoding.UTF8);
                var content = reader.ReadToEnd();
                // Blank entries are dropped here as well, so the caller's zero-count check also
                // catches ZIPs that hold only empty files.
                if (!string.IsNullOrWhiteSpace(content))
                    all.Add(content);
            }
        }
        return all;
    }
}
