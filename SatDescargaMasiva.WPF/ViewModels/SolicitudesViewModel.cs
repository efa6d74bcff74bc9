/*
 * Drives the screen that creates, lists, checks, downloads, cancels and deletes SAT bulk-download
 * requests for the taxpayer held by the session service. The FIEL command asks the download
 * service to create requests and either leaves them deferred or processes them in fire-and-forget
 * background tasks. The CIEC command first makes sure there is an authenticated portal session
 * through a captcha login, then downloads through the portal while the user waits. Nearly every
 * operation ends by reloading the list through CargarSolicitudesAsync. On the first load after a
 * taxpayer change, that reload also offers to resume or cancel requests left in progress.
 * Exceptions go through the availability classifier into a banner, and a rejected login
 * invalidates the portal session.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Application.Logging;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.Domain.Models;
using SatDescargaMasiva.Infrastructure.Services;
using SatDescargaMasiva.WPF.Services;

namespace SatDescargaMasiva.WPF.ViewModels;

public partial class SolicitudesViewModel : ObservableObject
{
    private readonly ISolicitudRepository _solicitudRepo;
    private readonly IDescargaMasivaService _descargaMasivaService;
    private readonly IRfcSessionService _session;
    private readonly ISatPortalSessionManager _satSessionManager;
    private readonly ISatPortalScraper _satPortalScraper;
    private readonly IContribuyenteRepository _contribuyenteRepo;
    private readonly ISatAvailabilityClassifier _availabilityClassifier;

    /// <summary>
    /// Latest status record for each request processed in the background, keyed by request id. It
    /// is replaced when processing starts, succeeds or fails. It is a concurrent dictionary because
    /// writes happen on the continuations of the background tasks.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SolicitudStatus> _solicitudStatuses = new();
    /// <summary>
    /// Ids the user already resumed or cancelled from the pending-request prompt, so later checks
    /// skip them. It is never cleared, so it also filters after a taxpayer change.
    /// </summary>
    private readonly HashSet<Guid> _resumedSolicitudIds = new();
    /// <summary>
    /// Makes the pending-request check run once per taxpayer. The first check sets it and
    /// OnContribuyenteChanged resets it. CargarSolicitudesAsync runs after almost every action, so
    /// without this flag each reload would prompt again.
    /// </summary>
    private bool _pendingCheckDone;

    /// <summary>
    /// Status line shown to the user; each command overwrites it with its outcome or error.
    /// </summary>
    [ObservableProperty]
    private string _estadoMensaje = "Seleccione un método de descarga.";

    /// <summary>
    /// Banner text produced by SetAvailability from the latest availability classification.
    /// </summary>
    [ObservableProperty]
    private string? _availabilityBannerText;

    /// <summary>
    /// Derived in SetAvailability: true only when the banner text is not blank.
    /// </summary>
    [ObservableProperty]
    private bool _isSatAvailabilityBannerVisible;

    /// <summary>
    /// Progress percentage, 0 to 100, set at fixed steps or computed from completed over total
    /// tasks.
    /// </summary>
    [ObservableProperty]
    private int _progreso;

    [ObservableProperty]
    private bool _isProcessing;

    /// <summary>
    /// False while a FIEL or CIEC request command runs, mirroring _isDownloading for the view.
    /// </summary>
    [ObservableProperty]
    private bool _canDownload = true;

    /// <summary>
    /// Replaced with a new collection on each reload rather than edited in place, so the generated
    /// property raises one change notification for the whole list.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<SolicitudDescarga> _solicitudes = new();

    /// <summary>
    /// Filled by the view with the selected rows. EliminarSolicitudAsync casts every item to
    /// SolicitudDescarga, so any other item type throws there, and that command catches it.
    /// </summary>
    public IList SelectedSolicitudes { get; set; } = new List<object>();

    /// <summary>
    /// Assigned by the view to show the date and type dialog for the given method; returns null
    /// when cancelled. Callers compare tipo with "Metadata", "Emitidas / Recibidas" and
    /// "Recibidas", and treat any other value as emitidas.
    /// </summary>
    public Func<MetodoAutenticacion, (DateTime fechaInicio, DateTime fechaFin, string tipo, string tipoCfdi, bool diferido)?> ShowSolicitarDescargaDialog = null!;

    /// <summary>
    /// Assigned by the view to show the CIEC login dialog with the scraped login page info and the
    /// taxpayer RFC; returns null when cancelled.
    /// </summary>
    public Func<CiecLoginInfo, string, (string satRfc, string ciecPassword, string captchaText)?> ShowCiecLoginDialog = null!;

    /// <summary>
    /// Re-entrancy guard for both request commands: while set, a second click returns at once.
    /// </summary>
    private bool _isDownloading;

    /// <summary>
    /// Reloads the list every 5 seconds while background processing runs; null when stopped.
    /// </summary>
    private System.Threading.Timer? _refreshTimer;
    /// <summary>
    /// Background processing tasks still running, changed only with Interlocked. When it reaches
    /// zero, the refresh timer is stopped.
    /// </summary>
    private int _activeTaskCount;
    /// <summary>
    /// Number of requests in the current batch (1 or 2), used as the progress denominator.
    /// </summary>
    private int _totalTaskCount;
    /// <summary>
    /// Requests of the current batch that finished, with success or error.
    /// </summary>
    private int _completadoCount;

    public SolicitudesViewModel(
        ISolicitudRepository solicitudRepo,
        IDescargaMasivaService descargaMasivaService,
        IRfcSessionService session,
        ISatPortalSessionManager satSessionManager,
        ISatPortalScraper satPortalScraper,
        IContribuyenteRepository contribuyenteRepo,
        ISatAvailabilityClassifier availabilityClassifier)
    {
        _solicitudRepo = solicitudRepo;
        _descargaMasivaService = descargaMasivaService;
        _session = session;
        _satSessionManager = satSessionManager;
        _satPortalScraper = satPortalScraper;
        _contribuyenteRepo = contribuyenteRepo;
        _availabilityClassifier = availabilityClassifier;
        // Reloads the list, and re-arms the pending check, whenever the session switches taxpayer.
        _session.ContribuyenteChanged += OnContribuyenteChanged;
        // Initial load is fire-and-forget, so the constructor neither waits for it nor sees its
        // exceptions.
        _ = InitAsync();
    }

    private void OnContribuyenteChanged()
    {
        // Cleared before reloading so the new taxpayer's in-progress requests are offered for
        // resume.
        _pendingCheckDone = false;
        _ = CargarSolicitudesAsync();
    }

    [RelayCommand]
    private async Task SolicitarFielAsync()
    {
        // Ignores the click while another request command is still running.
        if (_isDownloading) return;

        // Clears the banner left by a previous operation before contacting SAT.
        ResetSatAvailabilityBanner();
        _isDownloading = true;
        CanDownload = false;
        try
        {
            var contribuyente = _session.Contribuyente;
            if (contribuyente == null)
            {
                EstadoMensaje = "No hay empresa seleccionada.";
                return;
            }

            // FIEL requests need the certificate path on the taxpayer; without it nothing is
            // requested.
            if (string.IsNullOrWhiteSpace(contribuyente.CertificadoPath))
            {
                MessageBox.Show("La FIEL no está configurada. Configurela desde Agregar empresa.", "FIEL no configurada", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // If the view never wired the dialog, it returns quietly; the outer finally still
            // re-enables the buttons.
            if (ShowSolicitarDescargaDialog == null) return;
            var result = ShowSolicitarDescargaDialog(MetodoAutenticacion.Fiel);
            if (result == null) return;

            var (fechaInicio, fechaFin, tipo, tipoCfdi, diferido) = result.Value;

            try
            {
                IsProcessing = true;
                _totalTaskCount = 1;
                _completadoCount = 0;
                Progreso = 10;
                EstadoMensaje = $"Solicitando descarga para {contribuyente.Rfc}...";

                // Mapping the dialog's tipo: "Metadata" becomes a Metadata request, "Emitidas /
                // Recibidas" becomes two CFDI requests, "Recibidas" becomes recibidas, and
                // anything else becomes emitidas.
                var esMetadata = tipo == "Metadata";
                var esEmitidasRecibidas = tipo == "Emitidas / Recibidas";
                _totalTaskCount = esEmitidasRecibidas ? 2 : 1;

                // Deferred requests are only registered with the service. No background task or
                // timer is started; the user checks them later with Verificar SAT.
                if (diferido)
                {
                    if (esEmitidasRecibidas)
                    {
                        // Emitidas and recibidas are requested one after the other. If the second
                        // call throws, the first request stays created and the catch below reports
                        // the error.
                        var filterEmi = new DateFilter
                        {
                            FechaInicio = fechaInicio,
                            FechaFin = fechaFin,
                            Tipo = "emitidas",
                            TipoSolicitudSat = "CFDI",
                            TipoCfdi = tipoCfdi,
                        };
                        await _descargaMasivaService.SolicitarDiferidoAsync(contribuyente.Id, filterEmi);
                        var filterRec = new DateFilter
                        {
                            FechaInicio = fechaInicio,
                            FechaFin = fechaFin,
                            Tipo = "recibidas",
                            TipoSolicitudSat = "CFDI",
                            TipoCfdi = tipoCfdi,
                        };
                        await _descargaMasivaService.SolicitarDiferidoAsync(contribuyente.Id, filterRec);
                        EstadoMensaje = "Solicitudes diferidas creadas. Use 'Verificar SAT' para consultar estado.";
                    }
                    else
                    {
                        // Example: tipo "Metadata" gives Tipo "metadata" and TipoSolicitudSat
                        // "Metadata"; tipo "Recibidas" gives "recibidas" and "CFDI"; any other
                        // value gives "emitidas" and "CFDI".
                        var filterDiferido = new DateFilter
                        {
                            FechaInicio = fechaInicio,
                            FechaFin = fechaFin,
                            Tipo = esMetadata ? "metadata" : tipo == "Recibidas" ? "recibidas" : "emitidas",
                            TipoSolicitudSat = esMetadata ? "Metadata" : "CFDI",
                            TipoCfdi = tipoCfdi,
                        };
                        await _descargaMasivaService.SolicitarDiferidoAsync(contribuyente.Id, filterDiferido);
                        EstadoMensaje = "Solicitud diferida creada. Use 'Verificar SAT' para consultar estado.";
                    }
                    await CargarSolicitudesAsync();
                    return;
                }

                if (esEmitidasRecibidas)
                {
                    var filterEmi = new DateFilter
                    {
                        FechaInicio = fechaInicio,
                        FechaFin = fechaFin,
                        Tipo = "emitidas",
                        TipoSolicitudSat = "CFDI",
                        TipoCfdi = tipoCfdi,
                    };
                    var solicitudEmi = await _descargaMasivaService.SolicitarDescargaAsync(contribuyente.Id, filterEmi);
                    // Counted before starting the task, so the task's own finally can never
                    // decrement below the real number of running tasks.
                    Interlocked.Increment(ref _activeTaskCount);
                    // Not awaited. Processing outlives this command, reports through its own
                    // status updates and dispatcher, and catches its own exceptions.
                    _ = ProcessSolicitudBackgroundAsync(solicitudEmi.Id);

                    var filterRec = new DateFilter
                    {
                        FechaInicio = fechaInicio,
                        FechaFin = fechaFin,
                        Tipo = "recibidas",
                        TipoSolicitudSat = "CFDI",
                        TipoCfdi = tipoCfdi,
                    };
                    var solicitudRec = await _descargaMasivaService.SolicitarDescargaAsync(contribuyente.Id, filterRec);
                    Interlocked.Increment(ref _activeTaskCount);
                    _ = ProcessSolicitudBackgroundAsync(solicitudRec.Id);

                    EstadoMensaje = "Solicitudes creadas. Procesando en segundo plano...";
                    // Started once both tasks are launched; StartRefreshTimer does nothing if a
                    // timer already runs.
                    StartRefreshTimer();
                    return;
                }

                var filter = new DateFilter
                {
                    FechaInicio = fechaInicio,
                    FechaFin = fechaFin,
                    Tipo = esMetadata ? "metadata" : tipo == "Recibidas" ? "recibidas" : "emitidas",
                    TipoSolicitudSat = esMetadata ? "Metadata" : "CFDI",
                    TipoCfdi = tipoCfdi,
                };
                var solicitud = await _descargaMasivaService.SolicitarDescargaAsync(contribuyente.Id, filter);

                // The request was created synchronously; only its processing continues in the
                // background.
                EstadoMensaje = $"Solicitud creada. Procesando en segundo plano (ID: {solicitud.Id})...";
                Interlocked.Increment(ref _activeTaskCount);
                StartRefreshTimer();
                _ = ProcessSolicitudBackgroundAsync(solicitud.Id);
            }
            catch (Exception ex)
            {
                // Converts the exception into an availability result for the banner; an
                // authentication rejection also drops the portal session.
                SetAvailability(_availabilityClassifier.Classify(ex));
                EstadoMensaje = "Error: " + ex.Message;
                // Only the busy flag is reset here; background tasks already started keep running.
                IsProcessing = false;
            }
        }
        finally
        {
            // The finally runs on every exit, including the early returns, so the buttons are
            // re-enabled after any outcome.
            _isDownloading = false;
            CanDownload = true;
        }
    }

    [RelayCommand]
    private async Task SolicitarCiecAsync()
    {
        if (_isDownloading) return;
        ResetSatAvailabilityBanner();
        _isDownloading = true;
        CanDownload = false;
        try
        {
            var contribuyente = _session.Contribuyente;
            if (contribuyente == null)
            {
                EstadoMensaje = "No hay empresa seleccionada.";
                return;
            }

            // Login happens only when no authenticated portal session exists; otherwise the stored
            // session is reused.
            if (!_satSessionManager.IsAuthenticated)
            {
                try
                {
                    EstadoMensaje = "Obteniendo página de login CIEC...";
                    // Fetches the login page data, including the captcha, that the dialog shows to
                    // the user.
                    var loginInfo = await _satPortalScraper.GetCiecLoginInfoAsync();

                    if (ShowCiecLoginDialog == null) return;
                    var credentials = ShowCiecLoginDialog(loginInfo, contribuyente.Rfc);
                    if (credentials == null)
                    {
                        EstadoMensaje = "Inicio de sesión CIEC cancelado.";
                        return;
                    }

                    // The dialog gives (RFC, password, captcha); as on the configuration screen, the
                    // login goes against the session's taxpayer, so the RFC is not used.
                    var (_, ciecPassword, captchaText) = credentials.Value;

                    EstadoMensaje = "Autenticando CIEC contra el SAT...";
                    var session = await _satPortalScraper.CompleteCiecLoginAsync(
                        contribuyente, ciecPassword, captchaText);

                    // Stores the session so later CIEC commands skip the login until
                    // SetAvailability invalidates it after a rejection.
                    _satSessionManager.SetSession(session);
                    EstadoMensaje = "Autenticación CIEC exitosa.";
                }
                catch (Exception ex)
                {
                    SetAvailability(_availabilityClassifier.Classify(ex));
                    EstadoMensaje = "Error de autenticación CIEC: " + ex.Message;
                    // Stops the command after a failed login; the outer finally re-enables the
                    // buttons.
                    return;
                }
            }

            if (ShowSolicitarDescargaDialog == null) return;
            var result = ShowSolicitarDescargaDialog(MetodoAutenticacion.Ciec);
            if (result == null) return;

            var (fechaInicio, fechaFin, tipo, tipoCfdi, diferido) = result.Value;
            var esMetadata = tipo == "Metadata";
            var esEmitidasRecibidas = tipo == "Emitidas / Recibidas";

            // Metadata is refused before any portal call, because the portal path only downloads
            // individual XML files.
            if (esMetadata)
            {
                EstadoMensaje = "La descarga de Metadata solo está disponible con FIEL (eFirma). Con CIEC (contraseña) solo se pueden descargar XML individuales.";
                MessageBox.Show(EstadoMensaje, "Metadata no disponible con CIEC", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Both directions go through the portal one after the other and are awaited here; no
            // background task or timer is involved.
            if (esEmitidasRecibidas)
            {
                try
                {
                    IsProcessing = true;
                    _totalTaskCount = 2;
                    _completadoCount = 0;
                    Progreso = 5;
                    EstadoMensaje = $"Iniciando descarga por portal para {contribuyente.Rfc}...";

                    var filterEmi = new DateFilter
                    {
                        FechaInicio = fechaInicio,
                        FechaFin = fechaFin,
                        Tipo = "emitidas",
                        TipoSolicitudSat = "CFDI",
                        TipoCfdi = tipoCfdi,
                    };
                    var solicitudEmi = await _descargaMasivaService.DescargarPorPortalAsync(contribuyente.Id, filterEmi);

                    var filterRec = new DateFilter
                    {
                        FechaInicio = fechaInicio,
                        FechaFin = fechaFin,
                        Tipo = "recibidas",
                        TipoSolicitudSat = "CFDI",
                        TipoCfdi = tipoCfdi,
                    };
                    var solicitudRec = await _descargaMasivaService.DescargarPorPortalAsync(contribuyente.Id, filterRec);

                    // MensajeError carries the summary even on success. Example: Estado
                    // "completada" shows the summary as is, and any other state shows it prefixed
                    // with "Error: ".
                    var msgEmi = solicitudEmi.Estado == "completada" ? solicitudEmi.MensajeError : "Error: " + solicitudEmi.MensajeError;
                    var msgRec = solicitudRec.Estado == "completada" ? solicitudRec.MensajeError : "Error: " + solicitudRec.MensajeError;
                    EstadoMensaje = $"Emitidas: {msgEmi} | Recibidas: {msgRec}";
                    IsProcessing = false;
                    Progreso = 100;
                    await CargarSolicitudesAsync();
                }
                catch (Exception ex)
                {
                    SetAvailability(_availabilityClassifier.Classify(ex));
                    EstadoMensaje = "Error en descarga por portal: " + ex.Message;
                    IsProcessing = false;
                }
                return;
            }

            var filter = new DateFilter
            {
                FechaInicio = fechaInicio,
                FechaFin = fechaFin,
                Tipo = esMetadata ? "metadata" : tipo == "Recibidas" ? "recibidas" : "emitidas",
                TipoSolicitudSat = esMetadata ? "Metadata" : "CFDI",
                TipoCfdi = tipoCfdi,
            };
            // Single-direction portal download, awaited to the end by the shared helper below.
            await DescargarPorPortalAsync(contribuyente, filter);
        }
        finally
        {
            _isDownloading = false;
            CanDownload = true;
        }
    }

    [RelayCommand]
    private async Task EliminarSolicitudAsync()
    {
        try
        {
            // Snapshot of the selection; the cast throws for non-request items, and the catch
            // below reports it.
            var selectedItems = SelectedSolicitudes.Cast<SolicitudDescarga>().ToList();
            if (selectedItems.Count == 0)
            {
                EstadoMensaje = "Seleccione al menos una solicitud para eliminar.";
                return;
            }

            // Only these states can be deleted. Selected requests in any other state, such as
            // "completada", are skipped and counted as omitted.
            var deletable = selectedItems.Where(s =>
                s.Estado == "pendiente" || s.Estado == "procesando" || s.Estado == "error" || s.Estado == "en_progreso").ToList();

            if (deletable.Count == 0)
            {
                EstadoMensaje = "Solo se pueden eliminar solicitudes en estado 'pendiente', 'procesando', 'error' o 'en_progreso'.";
                return;
            }

            // Example: 5 selected with 3 deletable asks "¿Eliminar 3 solicitud(es)? (2 omitida(s)
            // ...)".
            var omitidas = selectedItems.Count - deletable.Count;
            var msg = $"¿Eliminar {deletable.Count} solicitud(es)?";
            if (omitidas > 0)
                msg += $" ({omitidas} omitida(s) por no estar en estado eliminable)";

            var result = MessageBox.Show(msg, "Confirmar eliminación",
                MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;

            // Deleted one at a time. If one fails, the earlier ones stay deleted, the list is not
            // reloaded, and the catch shows the error.
            foreach (var solicitud in deletable)
            {
                await _solicitudRepo.DeleteAsync(solicitud.Id);
            }
            await CargarSolicitudesAsync();
            // Clears the selection only after the reload, since the old row objects no longer
            // belong to the new collection.
            SelectedSolicitudes.Clear();
            EstadoMensaje = $"{deletable.Count} solicitud(es) eliminada(s).";
        }
        catch (Exception ex)
        {
            EstadoMensaje = "Error al eliminar solicitud: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task CancelarSolicitud(Guid? id)
    {
        // A null command parameter is ignored.
        if (!id.HasValue) return;
        try
        {
            await _descargaMasivaService.CancelarSolicitudAsync(id.Value);
            await CargarSolicitudesAsync();
            EstadoMensaje = "Solicitud cancelada.";
        }
        catch (Exception ex)
        {
            EstadoMensaje = "Error al cancelar: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task ConsultarEstadoSatAsync(SolicitudDescarga? solicitud)
    {
        if (solicitud == null) return;
        ResetSatAvailabilityBanner();

        try
        {
            EstadoMensaje = "Verificando estado SAT para solicitud " + solicitud.IdSolicitudSatDisplay + "...";
            IsProcessing = true;

            // Asks the service for the SAT status of the stored request; the result carries codes,
            // message, readiness and package ids.
            var result = await _descargaMasivaService.VerificarEstadoAsync(solicitud.Id);
            // Here availability is classified from SAT's response codes and message rather than
            // from an exception.
            SetAvailability(_availabilityClassifier.Classify(result.Codigo, result.CodEstatus, result.Mensaje));
            await CargarSolicitudesAsync();

            // Three outcomes: ready with packages to download, a SAT error, or still in progress,
            // which asks the user to check again later.
            if (result.IsReady)
            {
                EstadoMensaje = $"¡Solicitud TERMINADA! {result.PaquetesIds.Count} paquete(s) disponibles. Use 'Descargar' para obtener los XMLs.";
            }
            else if (result.IsError)
            {
                EstadoMensaje = "Error en solicitud SAT: " + result.Mensaje;
            }
            else
            {
                EstadoMensaje = $"Estado SAT: {result.EstadoSolicitud} ({result.Codigo}). Vuelva a consultar más tarde.";
            }
        }
        catch (Exception ex)
        {
            SetAvailability(_availabilityClassifier.Classify(ex));
            EstadoMensaje = "Error al verificar: " + ex.Message;
            // Reloads even after a failure so the list shows whatever state is stored after the
            // attempt.
            await CargarSolicitudesAsync();
        }
        finally
        {
            IsProcessing = false;
        }
    }

    [RelayCommand]
    private async Task DescargarAhoraAsync(SolicitudDescarga? solicitud)
    {
        if (solicitud == null) return;
        ResetSatAvailabilityBanner();

        try
        {
            EstadoMensaje = "Descargando paquetes para solicitud " + solicitud.IdSolicitudSatDisplay + "...";
            IsProcessing = true;

            // The service reports success as a boolean. A false result leaves the banner untouched
            // and only points the user to the logs.
            var success = await _descargaMasivaService.DescargarPaquetesAsync(solicitud.Id);
            await CargarSolicitudesAsync();

            if (success)
            {
                // A successful download marks SAT as available, replacing any earlier banner.
                SetAvailability(new SatAvailabilityResult(SatAvailabilityClassification.Available));
                EstadoMensaje = "Descarga completada exitosamente.";
            }
            else
            {
                EstadoMensaje = "La descarga no se completó. Revise los logs para más detalles.";
            }
        }
        catch (Exception ex)
        {
            SetAvailability(_availabilityClassifier.Classify(ex));
            EstadoMensaje = "Error al descargar: " + ex.Message;
            await CargarSolicitudesAsync();
        }
        finally
        {
            IsProcessing = false;
        }
    }

    [RelayCommand]
    private async Task CargarSolicitudesAsync()
    {
        // Without a selected taxpayer, the list is emptied and nothing is queried.
        var contribuyenteId = _session.ContribuyenteId;
        if (contribuyenteId == null)
        {
            Solicitudes = new ObservableCollection<SolicitudDescarga>();
            EstadoMensaje = "No hay empresa seleccionada.";
            return;
        }

        var items = await _solicitudRepo.GetByContribuyenteIdAsync(contribuyenteId.Value);
        // Newest requests first, ordered by Creado.
        Solicitudes = new ObservableCollection<SolicitudDescarga>(items.OrderByDescending(s => s.Creado));
        EstadoMensaje = $"{items.Count} solicitudes cargadas.";
        // Runs on every reload, but _pendingCheckDone makes it do work only on the first reload
        // per taxpayer.
        await VerificarSolicitudesPendientesAsync();
    }

    private async Task InitAsync()
    {
        await CargarSolicitudesAsync();
    }

    private async Task ReanudarEnBackgroundAsync(Guid solicitudId)
    {
        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why the
            // UI updates below go through the dispatcher.
            await _descargaMasivaService.ReanudarSolicitudAsync(solicitudId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Failures are only logged here; the message shown to the user comes from the stored
            // state read afterwards.
            AppLogger.Error($"Error al reanudar solicitud {solicitudId}: {ex.Message}");
        }
        finally
        {
            // Marshals the end-of-resume UI updates and the reload onto the UI thread.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                IsProcessing = false;
                Progreso = 0;
                await CargarSolicitudesAsync();

                var solicitud = Solicitudes.FirstOrDefault(x => x.Id == solicitudId);
                // Built from the reloaded row. Example: "completada" gives "Solicitud completada:
                // " plus its message; a missing row gives "Solicitud finalizada: desconocido".
                EstadoMensaje = solicitud?.Estado switch
                {
                    "completada" => "Solicitud completada: " + solicitud!.MensajeError,
                    "error" => "Error: " + solicitud!.MensajeError,
                    _ => "Solicitud finalizada: " + (solicitud?.Estado ?? "desconocido"),
                };
            });
        }
    }

    private async Task VerificarSolicitudesPendientesAsync()
    {
        // Set before any work, so the reloads this method triggers return here at once instead of
        // prompting again.
        if (_pendingCheckDone) return;
        _pendingCheckDone = true;

        // Candidates are not yet handled, in state en_progreso or procesando, have a SAT request
        // id, and are not deferred.
        var pendientes = Solicitudes.Where(s =>
            !_resumedSolicitudIds.Contains(s.Id) &&
            (s.Estado == "en_progreso" || s.Estado == "procesando") &&
            !string.IsNullOrEmpty(s.IdSolicitudSat) &&
            !s.EsDiferido).ToList();
        if (pendientes.Count == 0) return;

        // The prompts and the follow-up work run on the UI thread, one request at a time.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            foreach (var pendiente in pendientes)
            {
                var result = MessageBox.Show(
                    $"Se encontró una solicitud pendiente de reanudar:\n\n" +
                    $"RFC: {_session.Contribuyente?.Rfc}\n" +
                    $"Período: {pendiente.FechaInicio:yyyy-MM-dd} a {pendiente.FechaFin:yyyy-MM-dd}\n" +
                    $"Tipo: {pendiente.Tipo}\n" +
                    $"Id SAT: {pendiente.IdSolicitudSat}\n\n" +
                    $"¿Desea reanudar el monitoreo de esta solicitud?",
                    "Solicitud pendiente encontrada",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // Recorded before reloading so this request is never offered again by this
                    // view model.
                    _resumedSolicitudIds.Add(pendiente.Id);
                    ResetSatAvailabilityBanner();
                    EstadoMensaje = $"Reanudando solicitud {pendiente.IdSolicitudSat}...";
                    IsProcessing = true;
                    Progreso = 10;
                    await CargarSolicitudesAsync();
                    // Resume runs in the background; ReanudarEnBackgroundAsync resets the busy
                    // state and message when it ends.
                    _ = ReanudarEnBackgroundAsync(pendiente.Id);
                    continue;
                }

                // Offered only when the user declines resuming. Declining both leaves the request
                // untouched, and it is offered again the next time the check runs for this
                // taxpayer.
                var cancelar = MessageBox.Show(
                    "¿Desea cancelar esta solicitud pendiente?\n\nSi no la cancela, quedará en estado pendiente y la app la detectará en el próximo inicio.",
                    "Cancelar solicitud",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (cancelar == MessageBoxResult.Yes)
                {
                    _resumedSolicitudIds.Add(pendiente.Id);
                    await _descargaMasivaService.CancelarSolicitudAsync(pendiente.Id);
                }
            }
            // Final reload so the list reflects any cancellations made in the loop.
            await CargarSolicitudesAsync();
        });
    }

    /// <summary>
    /// Shared single-filter portal download: sets the progress baseline, awaits the whole download,
    /// then reloads the list.
    /// </summary>
    private async Task DescargarPorPortalAsync(Contribuyente contribuyente, DateFilter filter)
    {
        ResetSatAvailabilityBanner();

        try
        {
            IsProcessing = true;
            Progreso = 5;
            EstadoMensaje = $"Iniciando descarga por portal para {contribuyente.Rfc}...";
            _totalTaskCount = 1;
            _completadoCount = 0;

            var solicitud = await _descargaMasivaService.DescargarPorPortalAsync(contribuyente.Id, filter);

            // A completed portal download also marks SAT as available; any other state just shows
            // the stored message as an error.
            if (solicitud.Estado == "completada")
            {
                EstadoMensaje = "Portal: " + solicitud.MensajeError;
                SetAvailability(new SatAvailabilityResult(SatAvailabilityClassification.Available));
            }
            else
            {
                EstadoMensaje = "Error: " + solicitud.MensajeError;
            }

            IsProcessing = false;
            Progreso = 100;
            await CargarSolicitudesAsync();
        }
        catch (Exception ex)
        {
            SetAvailability(_availabilityClassifier.Classify(ex));
            EstadoMensaje = "Error en descarga por portal: " + ex.Message;
            IsProcessing = false;
        }
    }

    private void SetAvailability(SatAvailabilityResult result)
    {
        // A rejected login drops the portal session, so the next CIEC command asks for credentials
        // again.
        if (result.Classification == SatAvailabilityClassification.AuthenticationRejected)
            _satSessionManager.InvalidateSession();

        // The banner is hidden whenever GetText returns blank text for the result.
        AvailabilityBannerText = SatAvailabilityBanner.GetText(result);
        IsSatAvailabilityBannerVisible = !string.IsNullOrWhiteSpace(AvailabilityBannerText);
    }

    private void ResetSatAvailabilityBanner()
    {
        // Resets through the same path as any other result, using the Unknown classification.
        SetAvailability(new SatAvailabilityResult(SatAvailabilityClassification.Unknown));
    }

    private async Task ProcessSolicitudBackgroundAsync(Guid solicitudId)
    {
        // Each background task resets the banner on start; with two concurrent tasks, the last
        // write wins.
        ResetSatAvailabilityBanner();
        try
        {
            // Marks the request as processing at 10% before the long-running call.
            _solicitudStatuses[solicitudId] = new SolicitudStatus(solicitudId, "procesando", "Iniciando descarga...", 10);
            // Awaits the service's whole processing of the request.
            await _descargaMasivaService.ProcesarSolicitudAsync(solicitudId);
            SetAvailability(new SatAvailabilityResult(SatAvailabilityClassification.Available));
            _solicitudStatuses[solicitudId] = new SolicitudStatus(solicitudId, "completada", "Descarga completada.", 100);
        }
        catch (Exception ex)
        {
            SetAvailability(_availabilityClassifier.Classify(ex));
            _solicitudStatuses[solicitudId] = new SolicitudStatus(solicitudId, "error", ex.Message, 0);
        }
        finally
        {
              // The task that brings the count to zero stops the refresh timer.
              var remaining = Interlocked.Decrement(ref _activeTaskCount);
            if (remaining <= 0)
                StopRefreshTimer();

            // Counts this request as finished, whether it succeeded or failed.
            var completed = Interlocked.Increment(ref _completadoCount);
            var total = _totalTaskCount;
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                // Example: total 2, the first finishes as 50% with "1 de 2 solicitudes completadas
                // (50%)", and the second as 100%.
                Progreso = (int)((double)completed / total * 100);
                EstadoMensaje = $"{completed} de {total} solicitudes completadas ({Progreso}%)";
                if (remaining <= 0)
                {
                    IsProcessing = false;
                    Progreso = 100;
                }
                // Reloads so the rows show the state the service stored for this request.
                await CargarSolicitudesAsync();
            });
        }
    }

    private void StartRefreshTimer()
    {
        // Only one timer exists at a time; repeated starts are ignored.
        if (_refreshTimer != null) return;
        // The callback runs on a thread-pool thread, so the reload is posted to the dispatcher. A
        // null dispatcher or any error simply skips that tick.
        _refreshTimer = new System.Threading.Timer(_ =>
        {
            try
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null) return;
                _ = dispatcher.InvokeAsync(async () =>
                {
                    try { await CargarSolicitudesAsync(); } catch { }
                });
            }
            catch { }
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    [RelayCommand]
    private void AbrirLogs()
    {
        var logPath = AppLogger.GetLogFilePath();
        if (File.Exists(logPath))
        {
            // UseShellExecute opens the log file with the default application associated with its
            // type.
            Process.Start(new ProcessStartInfo(logPath) { UseShellExecute = true });
        }
        else
        {
            EstadoMensaje = "No se encontró el archivo de logs: " + logPath;
        }
    }

    private void StopRefreshTimer()
    {
        // Disposing stops further ticks, and the null lets the next StartRefreshTimer create a
        // fresh timer.
        _refreshTimer?.Dispose();
        _refreshTimer = null;
    }

    /// <summary>
    /// Immutable snapshot of a request's background state, with Progreso as a percentage from 0 to
    /// 100.
    /// </summary>
    public record SolicitudStatus(Guid SolicitudId, string Estado, string Mensaje, int Progreso);
}
