/*
 * Backs the CFDI list screen for the company chosen in the session service. It pages through
 * stored CFDIs using the filter fields, and runs actions on the listed or selected rows: Excel
 * export, SAT status checks, cancellation receipt download, opening the XML, single and batch PDF
 * generation, re-parsing the stored XML, fetching missing XML from the SAT portal, and importing a
 * folder of XML files. Each action either builds a CfdiSearchFilter scoped to the company or takes
 * the selection, then calls the repositories and services and writes progress to a status
 * property. A busy flag is set inside the try block and cleared in finally. Several actions finish
 * by calling BuscarAsync to reload the current page, and a company change resets paging to page 1
 * and reloads.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;

namespace SatDescargaMasiva.WPF.ViewModels;

public partial class CfdiListViewModel : ObservableObject
{
    /// <summary>
    /// Dependencies come in through the constructor and are never reassigned. The repository serves
    /// every search and update, the portal scraper and session manager handle SAT portal downloads,
    /// and the XML store decrypts saved files before they are parsed or rendered.
    /// </summary>
    private readonly ICfdiRepository _cfdiRepo;
    private readonly IExcelExportService _excelExportService;
    private readonly IContribuyenteRepository _contribuyenteRepo;
    private readonly ISatPortalScraper _portalScraper;
    private readonly ISatPortalSessionManager _sessionManager;
    private readonly IPdfRepresentacionService _pdfService;
    private readonly IXmlFileStore _xmlFileStore;
    private readonly ICfdiParserService _cfdiParserService;
    /// <summary>
    /// The session service supplies the active company (Contribuyente and ContribuyenteId) that
    /// scopes every query in this class, and raises ContribuyenteChanged, which the constructor
    /// hooks.
    /// </summary>
    private readonly SatDescargaMasiva.WPF.Services.IRfcSessionService _session;
    private readonly IDbConfigService _configService;

    /// <summary>
    /// ProgresoPdf and ProgresoPdfMax are set only by the batch PDF command. Max is the number of
    /// rows to process, and ProgresoPdf is raised before each row is attempted, so it reaches Max
    /// even when some rows fail.
    /// </summary>
    [ObservableProperty] private int _progresoPdf;
    [ObservableProperty] private int _progresoPdfMax;
    /// <summary>
    /// The single and batch PDF commands share this busy flag and PdfStatus.
    /// </summary>
    [ObservableProperty] private bool _isGeneratingPdf;
    [ObservableProperty]
    private string _pdfStatus = string.Empty;
    [ObservableProperty]
    private string _dataFolderStatus = string.Empty;
    [ObservableProperty]
    private ObservableCollection<CfdiDescargado> _cfdIs = new();
    /// <summary>
    /// A snapshot list filled by SetSelectedItems. It raises no change notification. The "selected"
    /// choices of the status check and batch PDF commands read it.
    /// </summary>
    public List<CfdiDescargado> SelectedCfdIs { get; private set; } = [];
    [ObservableProperty]
    private CfdiDescargado? _selectedCfdi;

    /// <summary>
    /// Blank or whitespace-only filter text is sent to the repository as null. The two date filters
    /// are passed as they are.
    /// </summary>
    [ObservableProperty]
    private string _filtroRfcEmisor = string.Empty;
    [ObservableProperty]
    private string _filtroRfcReceptor = string.Empty;
    [ObservableProperty]
    private string _filtroNombreReceptor = string.Empty;
    [ObservableProperty]
    private string _filtroTipo = string.Empty;
    [ObservableProperty]
    private string _filtroUuid = string.Empty;
    [ObservableProperty] private DateTime? _filtroFechaDesde;
    [ObservableProperty] private DateTime? _filtroFechaHasta;
    /// <summary>
    /// Shared by export and by BuscarAsync, which overwrites it with the "Mostrando…" summary after
    /// every reload.
    /// </summary>
    [ObservableProperty]
    private string _exportStatus = string.Empty;

    /// <summary>
    /// 1-based page index. It is changed only by the paging commands and the company-change
    /// handler. BuscarAsync reads it and raises the notifications that depend on it.
    /// </summary>
    private int _currentPage = 1;
    /// <summary>
    /// Rows per grid page. The number of pages comes back from the repository's result, not from a
    /// calculation in this class.
    /// </summary>
    private const int PageSize = 100;

    /// <summary>
    /// Shared busy flag for three commands: status check, download of missing XML, and folder
    /// import. All three also report through VerificarStatus.
    /// </summary>
    [ObservableProperty] private bool _isVerifying;
    /// <summary>
    /// AcuseStatus is written by the receipt download and also by the XML and receipt viewers.
    /// </summary>
    [ObservableProperty] private bool _isObtainingAcuse;
    [ObservableProperty]
    private string _verificarStatus = string.Empty;
    [ObservableProperty]
    private string _acuseStatus = string.Empty;
    /// <summary>
    /// The single recalculation and the bulk repair share this flag and RecalcularStatus.
    /// </summary>
    [ObservableProperty] private bool _isRecalculando;
    [ObservableProperty]
    private string _recalcularStatus = string.Empty;

    public CfdiListViewModel(ICfdiRepository cfdiRepo, IExcelExportService excelExportService,
        IContribuyenteRepository contribuyenteRepo, ISatPortalScraper portalScraper, ISatPortalSessionManager sessionManager,
        IPdfRepresentacionService pdfService, IXmlFileStore xmlFileStore, ICfdiParserService cfdiParserService,
        SatDescargaMasiva.WPF.Services.IRfcSessionService session, IDbConfigService configService)
    {
        _cfdiRepo = cfdiRepo;
        _excelExportService = excelExportService;
        _contribuyenteRepo = contribuyenteRepo;
        _portalScraper = portalScraper;
        _sessionManager = sessionManager;
        _pdfService = pdfService;
        _xmlFileStore = xmlFileStore;
        _cfdiParserService = cfdiParserService;
        _session = session;
        _configService = configService;
        // Computed once here from the configured data folder. Nothing else in this class refreshes
        // it.
        DataFolderStatus = "Carpeta de datos: " + CfdiPathHelper.GetDataFolder(_configService);

        // Reloads the list whenever the active company changes. A failed reload is only logged,
        // because the try/catch keeps the exception from escaping the event handler.
        session.ContribuyenteChanged += async () =>
        {
            // Goes back to page 1 because the new company may have fewer pages than the page that
            // was showing.
            _currentPage = 1;
            try
            {
                await BuscarAsync();
            }
            catch (Exception ex)
            {
                Application.Logging.AppLogger.Error($"Error al cargar CFDIs al cambiar de empresa: {ex.Message}");
            }
        };
    }

    /// <summary>
    /// Takes a non-generic list, such as a multi-select control's selected items, and stores a
    /// typed copy. A null list becomes an empty one. Later changes to the source list are not seen
    /// until this method is called again.
    /// </summary>
    public void SetSelectedItems(System.Collections.IList items)
    {
        // Cast throws InvalidCastException when ToList enumerates an item that is not a
        // CfdiDescargado.
        var cfdis = items?.Cast<CfdiDescargado>().ToList();
        if (cfdis == null)
        {
            cfdis = new List<CfdiDescargado>();
        }
        SelectedCfdIs = cfdis!;
    }

    /// <summary>
    /// These paging properties are computed and have no notifications of their own. BuscarAsync
    /// raises them by name after each load.
    /// </summary>
    public int PaginaActual => _currentPage;
    public int TotalPaginas { get; private set; }
    public bool HayPaginaAnterior => _currentPage > 1;
    /// <summary>
    /// On page 3 of 3 this is false. When the search finds nothing and TotalPaginas is 0, it is
    /// false too, because the page never goes below 1.
    /// </summary>
    public bool HayPaginaSiguiente => _currentPage < TotalPaginas;

    /// <summary>
    /// Builds the filter from the filter fields and the current page, queries the repository, and
    /// replaces the grid rows. It then refreshes the paging state and the summary text. The paging
    /// commands, the company-change handler and the end of the batch commands all call it.
    /// </summary>
    [RelayCommand]
    private async Task BuscarAsync()
    {
        var filtro = new CfdiSearchFilter
        {
            ContribuyenteId = _session.ContribuyenteId,
            RfcEmisor = string.IsNullOrWhiteSpace(FiltroRfcEmisor) ? null : FiltroRfcEmisor,
            RfcReceptor = string.IsNullOrWhiteSpace(FiltroRfcReceptor) ? null : FiltroRfcReceptor,
            NombreReceptor = string.IsNullOrWhiteSpace(FiltroNombreReceptor) ? null : FiltroNombreReceptor,
            TipoCfdi = string.IsNullOrWhiteSpace(FiltroTipo) ? null : FiltroTipo,
            Uuid = string.IsNullOrWhiteSpace(FiltroUuid) ? null : FiltroUuid,
            FechaDesde = FiltroFechaDesde,
            FechaHasta = FiltroFechaHasta,
            Page = _currentPage,
            PageSize = PageSize
        };

        // The query runs before Clear, so if it throws, the grid keeps its previous rows.
        var resultado = await _cfdiRepo.SearchAsync(filtro);

        CfdIs.Clear();
        foreach (var c in resultado.Items)
            CfdIs.Add(c);

        // TotalPaginas has a private setter with no notification, so these four raises are what
        // update a bound page display and the prev/next buttons.
        TotalPaginas = resultado.TotalPages;
        OnPropertyChanged(nameof(PaginaActual));
        OnPropertyChanged(nameof(TotalPaginas));
        OnPropertyChanged(nameof(HayPaginaAnterior));
        OnPropertyChanged(nameof(HayPaginaSiguiente));
        // For example, if the repository reports 100 items, a total of 250 and 3 pages, page 1
        // shows "Mostrando 100 de 250 CFDIs (página 1 de 3)".
        ExportStatus = $"Mostrando {resultado.Items.Count} de {resultado.TotalCount} CFDIs (página {_currentPage} de {resultado.TotalPages})";
    }

    [RelayCommand]
    private async Task PaginaAnteriorAsync()
    {
        // Repeats HayPaginaAnterior, so invoking the command on page 1 does nothing.
        if (_currentPage <= 1) return;
        _currentPage--;
        await BuscarAsync();
    }

    [RelayCommand]
    private async Task PaginaSiguienteAsync()
    {
        // Does nothing on the last page, and also when TotalPaginas is 0.
        if (_currentPage >= TotalPaginas) return;
        _currentPage++;
        await BuscarAsync();
    }

    [RelayCommand]
    private async Task ExportarExcelAsync()
    {
        // Passing the Excel service where ExportarAsync expects an IExportService means it must be
        // convertible to that interface. Only the file filter and the extension are specific to
        // Excel.
        await ExportarAsync(_excelExportService, "Archivo de Excel|*.xlsx", ".xlsx");
    }

    /// <summary>
    /// Asks whether to check all or only the selected rows, collects the CFDIs to check, and
    /// queries each one's SAT status through EstatusFacade. It writes a history entry when the
    /// state changed, stores the new state, and then reloads the page.
    /// </summary>
    [RelayCommand]
    private async Task VerificarVigenciaAsync()
    {
        var contribuyente = _session?.Contribuyente;
        if (contribuyente is null)
        {
            VerificarStatus = "Seleccione una empresa desde el menú Empresas.";
            System.Windows.MessageBox.Show("Seleccione una empresa.", "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The same selection dialog as the batch PDF command, here with a different title.
        var dialog = new Views.PdfSelectionDialog
        {
            Owner = System.Windows.Application.Current.MainWindow,
            Title = "Verificar vigencia"
        };
        // ShowDialog returns false or null when the dialog is closed without accepting, and both
        // count as a cancel.
        if (dialog.ShowDialog() != true)
        {
            VerificarStatus = "Verificación cancelada.";
            return;
        }

        try
        {
            IsVerifying = true;

            List<CfdiDescargado> pendientes;
            if (dialog.Result == Views.PdfSelectionDialog.PdfSelection.Todos)
            {
                // Shows the UUID filter when one is set, otherwise the words "filtro activo".
                VerificarStatus = $"Buscando CFDIs sin estado ({(string.IsNullOrWhiteSpace(FiltroUuid) ? "filtro activo" : FiltroUuid)})...";
                var filtro = new CfdiSearchFilter
                {
                    ContribuyenteId = contribuyente.Id,
                    RfcEmisor = string.IsNullOrWhiteSpace(FiltroRfcEmisor) ? null : FiltroRfcEmisor,
                    RfcReceptor = string.IsNullOrWhiteSpace(FiltroRfcReceptor) ? null : FiltroRfcReceptor,
                    NombreReceptor = string.IsNullOrWhiteSpace(FiltroNombreReceptor) ? null : FiltroNombreReceptor,
                    TipoCfdi = string.IsNullOrWhiteSpace(FiltroTipo) ? null : FiltroTipo,
                    Uuid = string.IsNullOrWhiteSpace(FiltroUuid) ? null : FiltroUuid,
                    FechaDesde = FiltroFechaDesde,
                    FechaHasta = FiltroFechaHasta,
                    Page = 1,
                    PageSize = 10000
                };
                var resultado = await _cfdiRepo.SearchAsync(filtro);
                pendientes = resultado.Items.Where(c => string.IsNullOrEmpty(c.EstadoSat) && !string.IsNullOrEmpty(c.RfcEmisor) && !string.IsNullOrEmpty(c.RfcReceptor)).ToList();
            }
            else
            {
                // Selected rows are not filtered by EstadoSat, so rows that already have a state
                // are checked again.
                pendientes = SelectedCfdIs.Where(c => !string.IsNullOrEmpty(c.RfcEmisor) && !string.IsNullOrEmpty(c.RfcReceptor)).ToList();
                if (pendientes.Count == 0)
                {
                    VerificarStatus = "No hay CFDIs seleccionados válidos.";
                    return;
                }
            }
            if (pendientes.Count == 0)
            {
                VerificarStatus = "Todos los CFDIs ya tienen estado asignado.";
                return;
            }

            int total = pendientes.Count;
            int ok = 0, fail = 0;

            VerificarStatus = $"Verificando {total} CFDIs...";

            for (int i = 0; i < pendientes.Count; i++)
            {
                var cfdi = pendientes[i];
                VerificarStatus = $"Verificando {i + 1}/{total}: {cfdi.Uuid}";

                try
                {
                    // Each CFDI is sent with emitter RFC, receiver RFC, total (null becomes 0) and
                    // UUID. Both RFCs are non-empty because of the filters that built the list.
                    var acuse = await EstatusCFDI.Sat.EstatusFacade.ConsultarEstatusAsync(
                        cfdi.RfcEmisor!, cfdi.RfcReceptor!, cfdi.Total ?? 0m, cfdi.Uuid);

                    // Every arm yields acuse.Estado unchanged, so the stored state is exactly the
                    // text the SAT response returned.
                    var nuevoEstado = acuse.Estado switch
                    {
                        "Vigente" => "Vigente",
                        "Cancelado" => "Cancelado",
                        _ => acuse.Estado
                    };

                    // Ordinal string comparison. A row checked for the first time has a null
                    // state, so it always gets a history entry whose EstadoAnterior is null.
                    if (cfdi.EstadoSat != nuevoEstado)
                    {
                        await _cfdiRepo.AddStatusHistoryAsync(new CfdiStatusHistory
                        {
                            Uuid = cfdi.Uuid,
                            ContribuyenteId = contribuyente.Id,
                            EstadoAnterior = cfdi.EstadoSat,
                            EstadoNuevo = nuevoEstado,
                            MetodoDeteccion = "Verificar vigencia"
                        });
                    }

                    // Runs even when the state did not change. The cancellation date written back
                    // is the row's own FechaCancelacion, not one taken from the response.
                    await _cfdiRepo.UpdateEstadoSatAsync(cfdi.Uuid, nuevoEstado, cfdi.FechaCancelacion);
                    ok++;
                }
                catch (Exception ex)
                {
                    // A failure on one CFDI is logged as a warning and counted, and the loop moves
                    // on to the next.
                    Application.Logging.AppLogger.Warning($"Error verificando UUID {cfdi.Uuid}: {ex.Message}. Inner: {ex.InnerException?.Message}. Stack: {ex.InnerException?.StackTrace?.Substring(0, Math.Min(200, ex.InnerException!.StackTrace!.Length))}");
                    fail++;
                }

                // Pauses 200 ms after indexes 10, 20, 30 and so on. With 25 CFDIs it pauses twice,
                // after i=10 and i=20.
                if (i % 10 == 0 && i > 0)
                    await Task.Delay(200);
            }

            VerificarStatus = $"Verificación completada: {ok} OK, {fail} errores.";
            // Reloads the current page so the new states show. This call is inside the try, so if
            // the reload fails the outer catch reports it and the summary box is not shown.
            await BuscarAsync();

            System.Windows.MessageBox.Show($"Verificación completada:\n{ok} CFDIs actualizados\n{fail} errores",
                "Resultado", System.Windows.MessageBoxButton.OK,
                fail > 0 ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            VerificarStatus = "Error: " + ex.Message;
            Application.Logging.AppLogger.Error("Error en verificación de vigencia: " + ex.Message);
        }
        finally
        {
            IsVerifying = false;
        }
    }

    /// <summary>
    /// Downloads the SAT cancellation receipt PDF for the selected CFDI through the portal scraper,
    /// saves it in an "Acuses" folder next to its XML, and records the path both in the database
    /// and on the row.
    /// </summary>
    [RelayCommand]
    private async Task ObtenerAcuseAsync()
    {
        // The row is taken once, so a selection change during the download can't file the
        // receipt under another CFDI.
        var cfdi = SelectedCfdi;
        if (cfdi == null)
        {
            AcuseStatus = "Seleccione un CFDI.";
            System.Windows.MessageBox.Show("Seleccione un CFDI de la lista para obtener el acuse.", "CFDI no seleccionado", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        var contribuyente = _session.Contribuyente;
        if (contribuyente == null)
        {
            AcuseStatus = "No hay empresa seleccionada.";
            System.Windows.MessageBox.Show("No hay empresa seleccionada.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Only CIEC companies get this login check. Companies using other methods go straight to
        // GetSessionAsync.
        if (contribuyente.MetodoAutenticacion == Domain.Models.MetodoAutenticacion.Ciec && !_sessionManager.IsAuthenticated)
        {
            AcuseStatus = "Debe iniciar sesión CIEC primero desde la pantalla de Configuración.";
            System.Windows.MessageBox.Show(
                "Este contribuyente usa autenticación CIEC. Vaya a la pantalla de Configuración y use el botón \"Login CIEC\" para iniciar sesión.",
                "Sesión CIEC requerida", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        try
        {
            IsObtainingAcuse = true;
            var session = await _sessionManager.GetSessionAsync();
            AcuseStatus = $"Buscando acuse para UUID {cfdi.Uuid}...";
            var acuseBytes = await _portalScraper.DownloadAcuseAsync(session, cfdi.Uuid);

            // A null or empty download writes no file and touches no database row. The finally
            // block still clears the busy flag.
            if (acuseBytes == null || acuseBytes.Length == 0)
            {
                AcuseStatus = $"No se encontró acuse de cancelación para UUID {cfdi.Uuid}.";
                return;
            }

            // With an XML path, this is the XML's folder plus "Acuses". When RutaXml is null,
            // GetDirectoryName(".") returns an empty string, not null, so the result is the
            // relative folder "Acuses" under the process's current directory.
            var acuseDir = Path.Combine(Path.GetDirectoryName(cfdi.RutaXml ?? ".") ?? ".", "Acuses");
            Directory.CreateDirectory(acuseDir);
            var acusePath = Path.Combine(acuseDir, $"Acuse_{cfdi.Uuid}.pdf");
            // Overwrites any earlier receipt for the same UUID at this path.
            await File.WriteAllBytesAsync(acusePath, acuseBytes);

            // Persist in BD
            await _cfdiRepo.UpdateRutaAcuseAsync(cfdi.Uuid, acusePath);
            // The row in memory gets the path too, so VerAcusePdfAsync can open the file without a
            // reload.
            cfdi.RutaAcuse = acusePath;

            AcuseStatus = $"Acuse guardado en {acusePath}";
        }
        catch (Exception ex)
        {
            AcuseStatus = $"Error: {ex.Message}";
            Application.Logging.AppLogger.Error($"Error al obtener acuse para UUID {cfdi.Uuid}: {ex.Message}");
        }
        finally
        {
            IsObtainingAcuse = false;
        }
    }

    /// <summary>
    /// Shows the save dialog first, so cancelling runs no query. It then fetches the rows, converts
    /// them to bytes through the given service, and writes the file. Any failure goes only to
    /// ExportStatus and is not logged. The suggested file name uses the local time in
    /// yyyyMMdd_HHmmss form.
    /// </summary>
    private async Task ExportarAsync(IExportService exportService, string filter, string extension)
    {
        try
        {
            ExportStatus = "Exportando...";
            var dialog = new SaveFileDialog
            {
                Filter = filter,
                DefaultExt = extension,
                FileName = $"CFDIs_{DateTime.Now:yyyyMMdd_HHmmss}{extension}"
            };
            if (dialog.ShowDialog() != true)
            {
                ExportStatus = "Exportación cancelada.";
                return;
            }

            var datos = await ObtenerDatosCompletosAsync();

            // Exportar is synchronous and runs on the calling thread.
            var archivo = exportService.Exportar(datos);
            await File.WriteAllBytesAsync(dialog.FileName, archivo);
            ExportStatus = $"Exportado correctamente a {dialog.FileName}";
        }
        catch (Exception ex)
        {
            ExportStatus = $"Error al exportar: {ex.Message}";
        }
    }

    /// <summary>
    /// Export reads at most 5,000 rows on one page, starting from page 1, so rows beyond that are
    /// not exported. Like the search, it is limited to the active company.
    /// </summary>
    private async Task<IReadOnlyList<CfdiDescargado>> ObtenerDatosCompletosAsync()
    {
        // The same filter fields as BuscarAsync, except that the page is always 1 and the size is
        // 5000, whatever page the grid shows.
        var filtro = new CfdiSearchFilter
        {
            ContribuyenteId = _session.ContribuyenteId,
            RfcEmisor = string.IsNullOrWhiteSpace(FiltroRfcEmisor) ? null : FiltroRfcEmisor,
            RfcReceptor = string.IsNullOrWhiteSpace(FiltroRfcReceptor) ? null : FiltroRfcReceptor,
            NombreReceptor = string.IsNullOrWhiteSpace(FiltroNombreReceptor) ? null : FiltroNombreReceptor,
            TipoCfdi = string.IsNullOrWhiteSpace(FiltroTipo) ? null : FiltroTipo,
            Uuid = string.IsNullOrWhiteSpace(FiltroUuid) ? null : FiltroUuid,
            FechaDesde = FiltroFechaDesde,
            FechaHasta = FiltroFechaHasta,
            Page = 1,
            PageSize = 5000
        };

        var resultado = await _cfdiRepo.SearchAsync(filtro);
        return resultado.Items;
    }

    /// <summary>
    /// Decrypts the stored XML away from the UI thread, writes the plain text to a
    /// "SatDescargaMasiva" folder under the temp path as UUID.xml, and opens that file with its
    /// associated program. That temp file is overwritten on each view and is not deleted here.
    /// </summary>
    [RelayCommand]
    private async Task VerXmlAsync()
    {
        var cfdi = SelectedCfdi;
        // A missing path and a path whose file is gone both give the same status message, with no
        // log entry.
        if (cfdi?.RutaXml == null || !File.Exists(cfdi.RutaXml))
        {
            AcuseStatus = "El CFDI seleccionado no tiene archivo XML.";
            return;
        }
        try
        {
            var path = cfdi.RutaXml;
            // The out parameters of TryLoadDecrypted are packed into a tuple inside a synchronous
            // lambda, which lets the decryption run on the thread pool and its results be awaited.
            var (ok, xmlString, error) = await Task.Run(() =>
            {
                string? xmlString;
                string? error;
                bool ok = _xmlFileStore.TryLoadDecrypted(path, out xmlString, out error);
                return (ok, xmlString, error);
            });

            if (!ok || xmlString == null)
            {
                AcuseStatus = $"Error al abrir XML: {error}";
                Application.Logging.AppLogger.Error($"Error al abrir XML para UUID {cfdi.Uuid}: {error}");
                return;
            }

            var tempDir = Path.Combine(Path.GetTempPath(), "SatDescargaMasiva");
            Directory.CreateDirectory(tempDir);
            var tempFile = Path.Combine(tempDir, cfdi.Uuid + ".xml");
            // WriteAllTextAsync without an encoding argument writes UTF-8 with no byte order mark.
            await File.WriteAllTextAsync(tempFile, xmlString);
            // UseShellExecute lets the shell pick the program registered for .xml files.
            var psi = new System.Diagnostics.ProcessStartInfo(tempFile) { UseShellExecute = true, Verb = "open" };
            await Task.Run(() => System.Diagnostics.Process.Start(psi));
            AcuseStatus = $"Abriendo XML: {cfdi.Uuid}";
        }
        catch (Exception ex)
        {
            AcuseStatus = $"Error al abrir XML: {ex.Message}";
            Application.Logging.AppLogger.Error($"Error al abrir XML para UUID {cfdi.Uuid}: {ex.Message}");
        }
    }

    /// <summary>
    /// If there is no receipt file on disk, it first runs ObtenerAcuseAsync, which on success sets
    /// RutaAcuse on the row object. That is why the second check on the same object can then find
    /// the file without a reload.
    /// </summary>
    [RelayCommand]
    private async Task VerAcusePdfAsync()
    {
        var cfdi = SelectedCfdi;
        if (string.IsNullOrEmpty(cfdi?.RutaAcuse) || !File.Exists(cfdi.RutaAcuse))
        {
            AcuseStatus = "Acuse no disponible localmente. Descargando...";
            await ObtenerAcuseAsync();
        }

        if (cfdi?.RutaAcuse != null && File.Exists(cfdi.RutaAcuse))
        {
            // Opens the receipt PDF with the program associated with .pdf files.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(cfdi.RutaAcuse) { UseShellExecute = true });
            AcuseStatus = $"Abriendo acuse: {cfdi.RutaAcuse}";
        }
    }

    /// <summary>
    /// Decrypts the selected CFDI's XML, renders it through the PDF service, saves it as
    /// CFDI_{UUID}.pdf next to the XML, and opens the result.
    /// </summary>
    [RelayCommand]
    private async Task GenerarPdfAsync()
    {
        // The row is taken once, so a selection change while the XML is decrypted can't give the
        // PDF another CFDI's name and folder.
        var cfdi = SelectedCfdi;
        if (cfdi == null)
        {
            PdfStatus = "Seleccione un CFDI.";
            System.Windows.MessageBox.Show("Seleccione un CFDI de la lista.", "CFDI no seleccionado", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // A null RutaXml becomes an empty string, for which File.Exists returns false.
        if (!File.Exists(cfdi.RutaXml ?? ""))
        {
            PdfStatus = "El CFDI seleccionado no tiene archivo XML.";
            System.Windows.MessageBox.Show("El CFDI seleccionado no tiene archivo XML.", "Sin XML", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        try
        {
            IsGeneratingPdf = true;
            PdfStatus = $"Generando PDF para UUID {cfdi.Uuid}...";

            var path = cfdi.RutaXml!;
            var (ok, xmlString, error) = await Task.Run(() =>
            {
                string? xmlString;
                string? err;
                bool ok = _xmlFileStore.TryLoadDecrypted(path, out xmlString, out err);
                return (ok, xmlString, err);
            });

            if (!ok || xmlString == null)
            {
                var errorMessage = $"Error al descifrar XML: {error}";
                PdfStatus = errorMessage;
                Application.Logging.AppLogger.Error($"Error al generar PDF para UUID {cfdi.Uuid}: {error}");
                System.Windows.MessageBox.Show(errorMessage, "Error al generar PDF", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            // PDF rendering runs synchronously on the calling thread, unlike the decryption above
            // it.
            var pdfBytes = _pdfService.GenerarPdf(xmlString!, cfdi.Uuid);

            var rutaDir = Path.GetDirectoryName(cfdi.RutaXml!);
            // This single-row command names the file CFDI_{UUID}.pdf, while the batch command
            // names it {UUID}.pdf. Both files can therefore exist for the same CFDI.
            var pdfPath = Path.Combine(rutaDir!, $"CFDI_{cfdi.Uuid}.pdf");
            await File.WriteAllBytesAsync(pdfPath, pdfBytes);

            // Only the in-memory row gets the PDF path. This method does not write it to the
            // repository.
            cfdi.RutaPdf = pdfPath;
            PdfStatus = $"PDF guardado en {pdfPath}";

            // If starting the viewer fails, the catch below shows a PDF error even though the file
            // was already written.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pdfPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            var err = $"Error al generar PDF: {ex.Message}";
            PdfStatus = err;
            Application.Logging.AppLogger.Error($"Error al generar PDF para UUID {cfdi.Uuid}: {ex.Message}");
            System.Windows.MessageBox.Show(err, "Error al generar PDF", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            IsGeneratingPdf = false;
        }
    }

    /// <summary>
    /// Generates PDFs for many rows: either all rows on the current page or the selected rows,
    /// keeping only those with TieneXml. Each row is decrypted, rendered and saved as {UUID}.pdf
    /// next to its XML. Failures are counted, and the first message is kept for the summary.
    /// </summary>
    [RelayCommand]
    private async Task GenerarPdfMasivoAsync()
    {
        var contribuyente = _session.Contribuyente;
        if (contribuyente == null)
        {
            PdfStatus = "No hay empresa seleccionada.";
            System.Windows.MessageBox.Show("No hay empresa seleccionada.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        var dialog = new Views.PdfSelectionDialog
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (dialog.ShowDialog() != true)
        {
            PdfStatus = "Generación cancelada.";
            return;
        }

        List<CfdiDescargado> conXml;
        if (dialog.Result == Views.PdfSelectionDialog.PdfSelection.Todos)
        {
            conXml = CfdIs.Where(c => c.TieneXml).ToList();
        }
        else
        {
            conXml = SelectedCfdIs.Where(c => c.TieneXml).ToList();
            if (conXml.Count == 0)
            {
                PdfStatus = "No hay CFDIs seleccionados con XML.";
                return;
            }
        }

        if (conXml.Count == 0)
        {
            PdfStatus = "No hay CFDIs con XML para procesar.";
            return;
        }

        try
        {
            IsGeneratingPdf = true;
            ProgresoPdf = 0;
            ProgresoPdfMax = conXml.Count;
            PdfStatus = $"Generando {conXml.Count} PDFs...";

            int ok = 0, fail = 0;
            string firstError = string.Empty;

            foreach (var cfdi in conXml)
            {
                // Counts attempts, not successes, so the bar moves on failed rows too.
                ProgresoPdf++;
                PdfStatus = $"Generando {ProgresoPdf}/{ProgresoPdfMax}: {cfdi.Uuid}...";
                try
                {
                    // A row whose file is missing is counted as failed, but it leaves no log entry
                    // and no firstError.
                    if (string.IsNullOrEmpty(cfdi.RutaXml) || !File.Exists(cfdi.RutaXml))
                    {
                        fail++;
                        continue;
                    }

                    var path = cfdi.RutaXml!;
                    var (pdfOk, xmlString, pdfError) = await Task.Run(() =>
                    {
                        string? xmlString;
                        string? err;
                        bool ok = _xmlFileStore.TryLoadDecrypted(path, out xmlString, out err);
                        return (ok, xmlString, err);
                    });

                    if (!pdfOk || xmlString == null)
                    {
                        fail++;
                        var itemError = $"Error descifrando XML para {cfdi.Uuid}: {pdfError}";
                        if (string.IsNullOrEmpty(firstError)) firstError = itemError;
                        Application.Logging.AppLogger.Error(itemError);
                        continue;
                    }

                    var pdfBytes = _pdfService.GenerarPdf(xmlString!, cfdi.Uuid);

                    var rutaDir = Path.GetDirectoryName(cfdi.RutaXml!);
                    // Overwrites any existing {UUID}.pdf in the XML's folder.
                    var pdfPath = Path.Combine(rutaDir!, $"{cfdi.Uuid}.pdf");
                    await File.WriteAllBytesAsync(pdfPath, pdfBytes);

                    cfdi.RutaPdf = pdfPath;
                    ok++;
                }
                catch (Exception ex)
                {
                    fail++;
                    var itemError = $"Error generando PDF para {cfdi.Uuid}: {ex.Message}";
                    if (string.IsNullOrEmpty(firstError)) firstError = itemError;
                    Application.Logging.AppLogger.Error(itemError);
                }
            }

            // For example, with 10 rows, 8 saved and 2 failed on decryption, the text is "PDFs
            // generados: 8 correctos, 2 errores. Primer error: …" using the first of the two
            // messages.
            var status = $"PDFs generados: {ok} correctos, {fail} errores.";
            if (!string.IsNullOrEmpty(firstError)) status += $" Primer error: {firstError}";
            PdfStatus = status;
        }
        catch (Exception ex)
        {
            PdfStatus = $"Error: {ex.Message}";
            Application.Logging.AppLogger.Error($"Error en generación masiva de PDFs: {ex.Message}");
        }
        finally
        {
            IsGeneratingPdf = false;
        }
    }

    /// <summary>
    /// Re-parses the selected CFDI's stored XML and copies the parsed values onto the row. It then
    /// recomputes Bandeja for the active company, saves the row, and refreshes it in the grid.
    /// </summary>
    [RelayCommand]
    private async Task RecalcularAsync()
    {
        // The row is taken once, so a selection change while the XML loads can't make the parsed
        // values of one CFDI overwrite another.
        var cfdiActual = SelectedCfdi;
        if (cfdiActual == null)
        {
            RecalcularStatus = "Seleccione un CFDI.";
            System.Windows.MessageBox.Show("Seleccione un CFDI de la lista.", "CFDI no seleccionado", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        if (!File.Exists(cfdiActual.RutaXml ?? ""))
        {
            RecalcularStatus = "El CFDI seleccionado no tiene archivo XML.";
            System.Windows.MessageBox.Show("El CFDI seleccionado no tiene archivo XML.", "Recalcular", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        try
        {
            IsRecalculando = true;
            RecalcularStatus = $"Recalculando UUID {cfdiActual.Uuid}...";

            // The lambda reads cfdiActual.RutaXml on the worker thread. That is the captured row,
            // not whatever SelectedCfdi is by then.
            var (ok, xmlString, error) = await Task.Run(() =>
            {
                string? xmlString;
                string? err;
                bool ok = _xmlFileStore.TryLoadDecrypted(cfdiActual.RutaXml!, out xmlString, out err);
                return (ok, xmlString, err);
            });

            if (!ok || xmlString == null)
            {
                RecalcularStatus = $"Error al leer XML: {error}";
                Application.Logging.AppLogger.Error($"Recalcular: error al leer XML para UUID {cfdiActual.Uuid}: {error}");
                return;
            }

            CfdiDescargado? parsedCfdi;
            // Parser exceptions are caught separately so that the status and the message box show
            // the exception type name. A null result is handled after this block.
            try
            {
                parsedCfdi = _cfdiParserService.Parsear(xmlString!);
                Application.Logging.AppLogger.Debug($"Recalcular: UUID={cfdiActual.Uuid}, Subtotal parseado={parsedCfdi?.Subtotal}, Total={parsedCfdi?.Total}, IVA={parsedCfdi?.Iva}");
            }
            catch (Exception parseEx)
            {
                var msg = $"Error al parsear XML para UUID {cfdiActual.Uuid}: {parseEx.GetType().Name}: {parseEx.Message}";
                RecalcularStatus = msg;
                Application.Logging.AppLogger.Error(msg);
                System.Windows.MessageBox.Show(msg, "Error al parsear XML", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            if (parsedCfdi == null)
            {
                RecalcularStatus = "Error: El parser devolvió un resultado nulo.";
                return;
            }

            // Captured for the final status text.
            var uuidActual = cfdiActual?.Uuid ?? "desconocido";
            var subtotalActual = parsedCfdi?.Subtotal;
            var totalActual = parsedCfdi?.Total;
            var ivaActual = parsedCfdi?.Iva;

            if (cfdiActual != null && parsedCfdi != null)
            {
                // Fields not assigned here, such as Uuid, RutaXml, RutaAcuse, RutaPdf and
                // EstadoSat, keep their stored values.
                cfdiActual.Total = parsedCfdi.Total;
                cfdiActual.Subtotal = parsedCfdi.Subtotal;
                cfdiActual.Iva = parsedCfdi.Iva;
                cfdiActual.Ieps = parsedCfdi.Ieps;
                cfdiActual.IsrRetenido = parsedCfdi.IsrRetenido;
                cfdiActual.IvaRetenido = parsedCfdi.IvaRetenido;
                cfdiActual.Fecha = parsedCfdi.Fecha;
                cfdiActual.FormaPago = parsedCfdi.FormaPago;
                cfdiActual.Moneda = parsedCfdi.Moneda;
                cfdiActual.RfcEmisor = parsedCfdi.RfcEmisor;
                cfdiActual.NombreEmisor = parsedCfdi.NombreEmisor;
                cfdiActual.RfcReceptor = parsedCfdi.RfcReceptor;
                cfdiActual.NombreReceptor = parsedCfdi.NombreReceptor;
                cfdiActual.TipoCfdi = parsedCfdi.TipoCfdi;
                cfdiActual.VersionCfdi = parsedCfdi.VersionCfdi;
                cfdiActual.EfectoComprobante = parsedCfdi.EfectoComprobante;
                cfdiActual.UsoCFDI = parsedCfdi.UsoCFDI;
                cfdiActual.MetodoPago = parsedCfdi.MetodoPago;
                cfdiActual.EstadoCancelacion = parsedCfdi.EstadoCancelacion;
                cfdiActual.CfdiRelacionadosUuids = parsedCfdi.CfdiRelacionadosUuids;
                cfdiActual.Serie = parsedCfdi.Serie;
                cfdiActual.Folio = parsedCfdi.Folio;
                cfdiActual.RegimenFiscalEmisor = parsedCfdi.RegimenFiscalEmisor;
                cfdiActual.RegimenFiscalReceptor = parsedCfdi.RegimenFiscalReceptor;
                // Bandeja becomes "E" when the company RFC matches the emitter, otherwise "R" when
                // it matches the receiver, compared case-insensitively. If neither matches, or no
                // company is set, the old value stays. The emitter is checked first, so a CFDI
                // issued to the company itself gets "E".
                var rfcActual = _session.Contribuyente?.Rfc;
                if (!string.IsNullOrEmpty(rfcActual))
                {
                    if (string.Equals(cfdiActual.RfcEmisor, rfcActual, StringComparison.OrdinalIgnoreCase))
                        cfdiActual.Bandeja = "E";
                    else if (string.Equals(cfdiActual.RfcReceptor, rfcActual, StringComparison.OrdinalIgnoreCase))
                        cfdiActual.Bandeja = "R";
                }

                // Saves the whole row, with all the overwritten fields, to the repository.
                await _cfdiRepo.UpdateAsync(cfdiActual);

                // Setting the same object back at its index raises a Replace change on the
                // ObservableCollection, which makes the grid redraw that row. If the row is no
                // longer in the page, IndexOf returns -1 and nothing is replaced.
                var listIndex = CfdIs.IndexOf(cfdiActual);
                if (listIndex >= 0)
                    CfdIs[listIndex] = cfdiActual;

                RecalcularStatus = $"CFDI {uuidActual} recalculado: " +
                    $"Subtotal={subtotalActual}, Total={totalActual}, IVA={ivaActual}";
            }
        }
        catch (Exception ex)
        {
            // The message box and the log get the type, message and stack trace. The status line
            // gets only the message.
            var msg = $"{ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}";
            RecalcularStatus = $"Error al recalcular: {ex.Message}";
            Application.Logging.AppLogger.Error($"Error al recalcular UUID {cfdiActual?.Uuid}: {msg}");
            System.Windows.MessageBox.Show(msg, "Error al recalcular", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            IsRecalculando = false;
        }
    }

    /// <summary>
    /// Finds the company's CFDIs whose XML path is empty or points to a missing file. When the
    /// expected path already holds the file, it just records that path. Otherwise it downloads the
    /// XML from the SAT portal, writes it to the expected path and records that path. At the end it
    /// reloads the page and offers a per-UUID error list.
    /// </summary>
    [RelayCommand]
    private async Task DescargarFaltantesAsync()
    {
        var contribuyente = _session?.Contribuyente;
        if (contribuyente is null)
        {
            System.Windows.MessageBox.Show("Seleccione una empresa desde el menú Empresas.", "Sin empresa", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // This requires an authenticated portal session for every authentication method, unlike
        // the receipt download, which checks login only for CIEC.
        if (_sessionManager?.IsAuthenticated != true)
        {
            System.Windows.MessageBox.Show("Primero inicie sesión en el portal SAT desde Solicitudes (FIEL o Por Contraseña).", "Sin sesión activa", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        try
        {
            IsVerifying = true;
            VerificarStatus = $"Buscando CFDIs sin XML en disco para {contribuyente.Rfc}...";

            // Only the company filter is set, so the grid's other filters and the current page are
            // ignored. Up to 100000 rows are read.
            var filtro = new CfdiSearchFilter { ContribuyenteId = contribuyente.Id, PageSize = 100000 };
            var resultado = await _cfdiRepo.SearchAsync(filtro);
            var pendientes = resultado.Items
                .Where(c => !string.IsNullOrEmpty(c.Uuid) && (string.IsNullOrEmpty(c.RutaXml) || !File.Exists(c.RutaXml)))
                .ToList();

            if (pendientes.Count == 0)
            {
                VerificarStatus = "Todos los CFDIs ya tienen XML descargado.";
                System.Windows.MessageBox.Show("No hay CFDIs faltantes por descargar.", "Completado", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            VerificarStatus = $"Descargando {pendientes.Count} XMLs faltantes...";
            int ok = 0, fail = 0;
            var errores = new List<(string uuid, string motivo)>();

            // One portal session is obtained before the loop and reused for every download.
            var session = await _sessionManager.GetSessionAsync();

            for (int i = 0; i < pendientes.Count; i++)
            {
                var cfdi = pendientes[i];
                VerificarStatus = $"Descargando {i + 1}/{pendientes.Count}: {cfdi.Uuid}";

                try
                {
                    // Only rows with a recorded path try this step. If the path CfdiPathHelper now
                    // builds differs (case-insensitively) and a file exists there, only the
                    // database path is updated and the row counts as a success without any
                    // download.
                    if (!string.IsNullOrEmpty(cfdi.RutaXml))
                    {
                        var resuelta = CfdiPathHelper.BuildXmlPath(_configService, contribuyente.Rfc, cfdi.Fecha, cfdi.Uuid);
                        if (!string.Equals(cfdi.RutaXml, resuelta, StringComparison.OrdinalIgnoreCase)
                            && File.Exists(resuelta))
                        {
                            await _cfdiRepo.UpdateRutaXmlAsync(cfdi.Uuid, resuelta);
                            ok++;
                            continue;
                        }
                    }

                    // Returns null or an empty array when the XML is not obtained, and that case
                    // is reported as not found in the SAT.
                    var xmlBytes = await _portalScraper.DownloadXmlAsync(session, cfdi.Uuid);
                    if (xmlBytes == null || xmlBytes.Length == 0)
                    {
                        var motivo = "No encontrado en el SAT";
                        Application.Logging.AppLogger.Warning($"UUID {cfdi.Uuid} no descargado: {motivo}");
                        errores.Add((cfdi.Uuid, motivo));
                        fail++;
                        continue;
                    }

                    // The target path is built from the company RFC, the CFDI date and the UUID,
                    // and its folder is created if needed.
                    var fullPath = CfdiPathHelper.BuildXmlPath(_configService, contribuyente.Rfc, cfdi.Fecha, cfdi.Uuid);
                    Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);

                    // UTF8.GetString keeps a leading byte order mark as the character U+FEFF.
                    // Removing it matters because writing with Encoding.UTF8 emits its own
                    // preamble, so the saved file ends up with exactly one mark.
                    var xmlText = System.Text.Encoding.UTF8.GetString(xmlBytes);
                    if (xmlText.Length > 0 && xmlText[0] == '\uFEFF')
                        xmlText = xmlText.Substring(1);
                    await File.WriteAllTextAsync(fullPath, xmlText, System.Text.Encoding.UTF8);
                    // The database path is recorded only after the file is written.
                    await _cfdiRepo.UpdateRutaXmlAsync(cfdi.Uuid, fullPath);
                    ok++;
                }
                catch (Exception ex)
                {
                    // Maps the exception message to a short reason by case-insensitive substring,
                    // and the first match wins. "cancelado" is checked before "no encontrado",
                    // which is checked before "XML". For example, "XML no encontrado" becomes "No
                    // encontrado en el SAT".
                    var motivo = ex.Message switch
                    {
                        var m when m.Contains("cancelado", StringComparison.OrdinalIgnoreCase) => "CFDI cancelado",
                        var m when m.Contains("no encontrado", StringComparison.OrdinalIgnoreCase) => "No encontrado en el SAT",
                        var m when m.Contains("XML", StringComparison.OrdinalIgnoreCase) => "Error al obtener XML",
                        _ => $"Error: {ex.Message}"
                    };
                    Application.Logging.AppLogger.Warning($"UUID {cfdi.Uuid} no descargado: {motivo}");
                    errores.Add((cfdi.Uuid, motivo));
                    fail++;
                }
            }

            // The ok count includes rows that were only re-pointed to an existing file.
            VerificarStatus = $"Descarga completada: {ok} descargados, {fail} no encontrados en SAT.";
            await BuscarAsync();

            var msg = $"Descarga completada:\n{ok} descargados\n{fail} no encontrados en SAT";
            var owner = System.Windows.Application.Current?.MainWindow;
            if (fail > 0) msg += "\n\n¿Desea ver el detalle de los errores?";
            // The box always has Yes/No buttons. The question about the details is appended only
            // when something failed.
            var result = System.Windows.MessageBox.Show(owner,
                msg, "Resultado", System.Windows.MessageBoxButton.YesNo,
                fail > 0 ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Information);

            if (result == System.Windows.MessageBoxResult.Yes && errores.Count > 0)
            {
                // Lists one line per failed UUID with its reason.
                var detalle = string.Join("\n", errores.Select(e => $"• {e.uuid}: {e.motivo}"));
                System.Windows.MessageBox.Show(owner, $"{detalle}",
                    "Detalle de errores", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            VerificarStatus = $"Error: {ex.Message}";
            Application.Logging.AppLogger.Error("Error en descarga de XMLs faltantes: " + ex.Message);
        }
        finally
        {
            IsVerifying = false;
        }
    }

    /// <summary>
    /// Re-parses every stored CFDI of the company (up to 100000) that has TieneXml, using the same
    /// field copy and Bandeja rule as RecalcularAsync. Each row is saved, failures are counted with
    /// the first message kept, and the page is reloaded at the end.
    /// </summary>
    [RelayCommand]
    private async Task RepararTodosAsync()
    {
        // The search runs before the try, so its exceptions leave the method instead of reaching
        // the catch below.
        var filtro = new CfdiSearchFilter { ContribuyenteId = _session.ContribuyenteId, PageSize = 100000 };
        var resultado = await _cfdiRepo.SearchAsync(filtro);
        var pendientes = resultado.Items.Where(c => c.TieneXml).ToList();
        if (pendientes.Count == 0)
        {
            RecalcularStatus = "No hay CFDIs con XML en la lista actual.";
            System.Windows.MessageBox.Show("No hay CFDIs con XML en la lista actual.", "Reparar", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        try
        {
            IsRecalculando = true;
            int ok = 0, fail = 0;
            string firstError = string.Empty;

            foreach (var cfdi in pendientes)
            {
                // There is no loop index, so the position is derived from the counters. Every path
                // through an iteration raises exactly one of them. After 3 successes and 1
                // failure, the next item shows as 5 of the total.
                RecalcularStatus = $"Recalculando {ok + fail + 1}/{pendientes.Count}: {cfdi.Uuid ?? "desconocido"}...";
                try
                {
                    if (string.IsNullOrEmpty(cfdi.RutaXml) || !File.Exists(cfdi.RutaXml))
                    {
                        fail++;
                        continue;
                    }

                    var (success, xmlString, error) = await Task.Run(() =>
                    {
                        string? xmlString;
                        string? err;
                        // RutaXml is known to be non-empty here because of the check just above.
                        bool success = _xmlFileStore.TryLoadDecrypted(cfdi.RutaXml, out xmlString, out err);
                        return (success, xmlString, err);
                    });

                    if (!success || xmlString == null)
                    {
                        fail++;
                        var itemError = $"Error al leer XML para {cfdi.Uuid}: {error}";
                        if (string.IsNullOrEmpty(firstError)) firstError = itemError;
                        Application.Logging.AppLogger.Error(itemError);
                        continue;
                    }

                    // Unlike RecalcularAsync, a parser exception here is handled by the per-item
                    // catch and counted as one failure.
                    var parsedCfdi = _cfdiParserService.Parsear(xmlString!);
                    if (parsedCfdi == null)
                    {
                        fail++;
                        var itemError = $"Error: parser devolvió nulo para {cfdi.Uuid}";
                        if (string.IsNullOrEmpty(firstError)) firstError = itemError;
                        Application.Logging.AppLogger.Error(itemError);
                        continue;
                    }

                    cfdi.Total = parsedCfdi.Total;
                    cfdi.Subtotal = parsedCfdi.Subtotal;
                    cfdi.Iva = parsedCfdi.Iva;
                    cfdi.Ieps = parsedCfdi.Ieps;
                    cfdi.IsrRetenido = parsedCfdi.IsrRetenido;
                    cfdi.IvaRetenido = parsedCfdi.IvaRetenido;
                    cfdi.Fecha = parsedCfdi.Fecha;
                    cfdi.FormaPago = parsedCfdi.FormaPago;
                    cfdi.Moneda = parsedCfdi.Moneda;
                    cfdi.RfcEmisor = parsedCfdi.RfcEmisor;
                    cfdi.NombreEmisor = parsedCfdi.NombreEmisor;
                    cfdi.RfcReceptor = parsedCfdi.RfcReceptor;
                    cfdi.NombreReceptor = parsedCfdi.NombreReceptor;
                    cfdi.TipoCfdi = parsedCfdi.TipoCfdi;
                    cfdi.VersionCfdi = parsedCfdi.VersionCfdi;
                    cfdi.EfectoComprobante = parsedCfdi.EfectoComprobante;
                    cfdi.UsoCFDI = parsedCfdi.UsoCFDI;
                    cfdi.MetodoPago = parsedCfdi.MetodoPago;
                    cfdi.EstadoCancelacion = parsedCfdi.EstadoCancelacion;
                    cfdi.CfdiRelacionadosUuids = parsedCfdi.CfdiRelacionadosUuids;
                    cfdi.Serie = parsedCfdi.Serie;
                    cfdi.Folio = parsedCfdi.Folio;
                    cfdi.RegimenFiscalEmisor = parsedCfdi.RegimenFiscalEmisor;
                    cfdi.RegimenFiscalReceptor = parsedCfdi.RegimenFiscalReceptor;
                    // Same Bandeja rule as RecalcularAsync: the emitter match takes priority, and
                    // the old value stays when neither RFC matches.
                    var rfcActual = _session.Contribuyente?.Rfc;
                    if (!string.IsNullOrEmpty(rfcActual))
                    {
                        if (string.Equals(cfdi.RfcEmisor, rfcActual, StringComparison.OrdinalIgnoreCase))
                            cfdi.Bandeja = "E";
                        else if (string.Equals(cfdi.RfcReceptor, rfcActual, StringComparison.OrdinalIgnoreCase))
                            cfdi.Bandeja = "R";
                    }

                    await _cfdiRepo.UpdateAsync(cfdi);
                    ok++;
                }
                catch (Exception ex)
                {
                    fail++;
                    var itemError = $"Error recalculando {cfdi.Uuid}: {ex.Message}";
                    if (string.IsNullOrEmpty(firstError)) firstError = itemError;
                    Application.Logging.AppLogger.Error(itemError);
                }
            }

            // Reloads the current page so the repaired values show.
            await BuscarAsync();
            var msg = $"Recalculados: {ok} correctos, {fail} errores";
            if (!string.IsNullOrEmpty(firstError)) msg += $". Primer error: {firstError}";
            RecalcularStatus = msg;
            System.Windows.MessageBox.Show(msg, "Reparar completado", System.Windows.MessageBoxButton.OK, fail > 0 ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            RecalcularStatus = $"Error: {ex.Message}";
            Application.Logging.AppLogger.Error($"Error en RepararTodos: {ex.Message}");
        }
        finally
        {
            IsRecalculando = false;
        }
    }

    /// <summary>
    /// Imports every .xml file under a chosen folder, searching all subfolders. Each file is parsed
    /// and kept only if the company RFC is its emitter or receiver and its UUID is not yet stored
    /// for this company. The file is then copied into the data folder path and inserted. Per-file
    /// outcomes are counted for the summary.
    /// </summary>
    [RelayCommand]
    private async Task ImportarXmlsAsync()
    {
        var contribuyente = _session.Contribuyente;
        if (contribuyente is null)
        {
            VerificarStatus = "Seleccione una empresa desde el menú Empresas.";
            System.Windows.MessageBox.Show("Seleccione una empresa.", "Sin empresa",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Seleccionar carpeta con archivos XML"
        };
        // Cancelling the folder dialog returns without changing any status text.
        if (dialog.ShowDialog() != true)
            return;

        // Enumerates all subfolders recursively. This runs before the try block.
        var xmlFiles = Directory.GetFiles(dialog.FolderName, "*.xml", SearchOption.AllDirectories);
        if (xmlFiles.Length == 0)
        {
            VerificarStatus = "No se encontraron archivos XML en la carpeta seleccionada.";
            System.Windows.MessageBox.Show("No se encontraron archivos XML en la carpeta seleccionada.",
                "Sin archivos", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        try
        {
            IsVerifying = true;
            VerificarStatus = $"Procesando {xmlFiles.Length} archivos XML...";

            int imported = 0, skippedNoMatch = 0, skippedDuplicates = 0, errors = 0;

            foreach (var filePath in xmlFiles)
            {
                VerificarStatus = $"Procesando: {Path.GetFileName(filePath)}...";

                try
                {
                    // Files are read as plain text and go straight to the parser, without going
                    // through the XML store's decryption.
                    var xmlString = await File.ReadAllTextAsync(filePath);

                    CfdiDescargado parsed;
                    try
                    {
                        // A file that fails to parse is counted as an error without a log entry,
                        // unlike the other per-file errors.
                        parsed = _cfdiParserService.Parsear(xmlString);
                    }
                    catch (Exception)
                    {
                        errors++;
                        continue;
                    }

                    var rfcContribuyente = contribuyente.Rfc;
                    var rfcEmisor = parsed.RfcEmisor ?? "";
                    var rfcReceptor = parsed.RfcReceptor ?? "";

                    bool emisorMatch = string.Equals(rfcEmisor, rfcContribuyente, StringComparison.OrdinalIgnoreCase);
                    bool receptorMatch = string.Equals(rfcReceptor, rfcContribuyente, StringComparison.OrdinalIgnoreCase);

                    if (!emisorMatch && !receptorMatch)
                    {
                        skippedNoMatch++;
                        continue;
                    }

                    // When both RFCs match the company, emitter wins and the CFDI is filed as "E".
                    var bandeja = emisorMatch ? "E" : "R";

                    var uuid = parsed.Uuid;
                    // The duplicate check is per company, so a UUID stored only for another
                    // company is not treated as a duplicate.
                    var exists = await _cfdiRepo.ExistsByUuidAsync(uuid, contribuyente.Id);
                    if (exists)
                    {
                        skippedDuplicates++;
                        continue;
                    }

                    parsed.ContribuyenteId = contribuyente.Id;
                    parsed.Bandeja = bandeja;
                    // The source path is set first and then replaced by the copy's path before
                    // AddAsync, so the stored row points to the copy in the data folder.
                    parsed.RutaXml = filePath;
                    parsed.FechaDescarga = DateTime.UtcNow;

                    var fullPath = CfdiPathHelper.BuildXmlPath(_configService, contribuyente.Rfc, parsed.Fecha, uuid);
                    Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
                    // Overwrites any file already at the target path. If AddAsync then fails, the
                    // copied file stays on disk and the file counts as an error.
                    File.Copy(filePath, fullPath, overwrite: true);

                    parsed.RutaXml = fullPath;

                    await _cfdiRepo.AddAsync(parsed);
                    imported++;
                }
                catch (Exception ex)
                {
                    Application.Logging.AppLogger.Warning($"Error importando {Path.GetFileName(filePath)}: {ex.Message}");
                    errors++;
                }
            }

            // For example, 12 files with 9 imported, 2 from other RFCs and 1 already stored give
            // "9 importados, 2 saltados (no coinciden RFC), 1 duplicados". The error count is
            // appended only when it is above zero.
            var statusMessage = $"{imported} importados, {skippedNoMatch} saltados (no coinciden RFC), {skippedDuplicates} duplicados";
            if (errors > 0) statusMessage += $", {errors} errores";

            VerificarStatus = statusMessage;
            await BuscarAsync();

            // Shows a warning icon when nothing was imported, even if every file was merely a
            // duplicate.
            System.Windows.MessageBox.Show(
                statusMessage,
                "Importación completada",
                System.Windows.MessageBoxButton.OK,
                imported > 0 ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            var msg = "Error durante la importación: " + ex.Message;
            VerificarStatus = msg;
            Application.Logging.AppLogger.Error(msg);
            System.Windows.MessageBox.Show(msg, "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            IsVerifying = false;
        }
    }
}
