/*
 * Lets the user pick a year, month, CFDI type label and whether to include cancelled items, then
 * asks the IVA book service for a report for the session's current taxpayer. The report is spread
 * into bindable row collections, currency-formatted summaries and a text determination block.
 * Export works only from the report cached by the last successful GenerarAsync, so generation must
 * succeed before ExportarAsync can write an .xlsx chosen through a save dialog. Both commands
 * report validation failures, progress and exceptions through ExportStatus instead of throwing.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Models;
using SatDescargaMasiva.WPF.Services;

namespace SatDescargaMasiva.WPF.ViewModels;

public partial class LibroIvaViewModel : ObservableObject
{
    private readonly ILibroIvaService _libroIvaService;
    private readonly IExcelExportService _excelExportService;
    private readonly IRfcSessionService _session;

    /// <summary>
    /// Selectors start at the current year and month when the view model is constructed.
    /// </summary>
    [ObservableProperty]
    private int _anioSeleccionado = DateTime.Today.Year;

    [ObservableProperty]
    private int _mesSeleccionado = DateTime.Today.Month;

    /// <summary>
    /// Must equal one of the TiposCfdiDisponibles strings, because GenerarAsync maps these exact
    /// labels to the codes it sends to the service.
    /// </summary>
    [ObservableProperty]
    private string _tipoCfdiSeleccionado = "Todos";

    [ObservableProperty]
    private bool _incluirCancelados;

    [ObservableProperty]
    private ObservableCollection<LibroIvaRow> _trasladadoRows = new();

    [ObservableProperty]
    private ObservableCollection<LibroIvaRow> _acreditableRows = new();

    [ObservableProperty]
    private string _summaryTrasladado = "$0.00";

    [ObservableProperty]
    private string _summaryAcreditable = "$0.00";

    [ObservableProperty]
    private string _summaryDiferencia = "$0.00";

    [ObservableProperty]
    private int _summaryTotalCfdIs;

    [ObservableProperty]
    private string _determinacionText = "";

    [ObservableProperty]
    private string _notasTexto = "";

    [ObservableProperty]
    private bool _hayDatos;

    [ObservableProperty]
    private bool _estaCargando;

    [ObservableProperty]
    private string _exportStatus = string.Empty;

    /// <summary>
    /// The generated setter raises HayPpd only when the collection reference is replaced, as
    /// GenerarAsync does; adding to or removing from the same collection would not refresh it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HayPpd))]
    private ObservableCollection<LibroIvaRow> _ppdPendientesRows = new();

    [ObservableProperty]
    private string _summaryPpdPendientes = "$0.00";

    [ObservableProperty]
    private ObservableCollection<ReportTypeSummary> _tiposIncluidos = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HayDesglose))]
    private ObservableCollection<DesglosePorTasaRow> _desglosePorTasa = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HayDesgloseNota))]
    private string _desgloseNota = string.Empty;

    [ObservableProperty]
    private int _summaryTotalPpd;

    /// <summary>
    /// Null until the first successful generation; a failed generation leaves the previous report
    /// here.
    /// </summary>
    private LibroIvaReport? _ultimoReporte;

    public bool HayDesglose => DesglosePorTasa.Count > 0;
    public bool HayDesgloseNota => !string.IsNullOrEmpty(DesgloseNota);
    public bool HayPpd => PpdPendientesRows.Count > 0;

    /// <summary>
    /// Count is the current year minus 2020 plus 5; in 2025 that gives Range(2020, 10), so 2020
    /// through 2029, four years past the current one.
    /// </summary>
    public List<int> AniosDisponibles =>
        Enumerable.Range(2020, DateTime.Today.Year - 2020 + 5).ToList();

    /// <summary>
    /// MonthNames holds 13 entries, the last for 13-month calendars, so Take(12) drops it; index 0
    /// becomes a label starting with "01 - ".
    /// </summary>
    public List<string> MesesDisponibles =>
        CultureInfo.CurrentUICulture.DateTimeFormat.MonthNames.Take(12).Select((name, i) => $"{i + 1:D2} - {name}").ToList();

    public List<string> TiposCfdiDisponibles => new() { "Todos", "Ingresos", "Egresos", "Ingresos+Egresos" };

    public LibroIvaViewModel(
        ILibroIvaService libroIvaService,
        IExcelExportService excelExportService,
        IRfcSessionService session)
    {
        _libroIvaService = libroIvaService;
        _excelExportService = excelExportService;
        _session = session;
    }

    [RelayCommand]
    private async Task GenerarAsync()
    {
        // With no taxpayer selected in the session, the command stops before any loading state is
        // set.
        if (_session.ContribuyenteId is not int contribuyenteId)
        {
            ExportStatus = "Seleccione una empresa primero.";
            return;
        }

        if (AnioSeleccionado < 2000 || AnioSeleccionado > 2100)
        {
            ExportStatus = "Ingrese un año válido.";
            return;
        }

        try
        {
            EstaCargando = true;
            ExportStatus = "Generando reporte...";

            var tipoInterno = TipoCfdiSeleccionado switch
            {
                "Todos" => null,
                "Ingresos" => "I",
                "Egresos" => "E",
                "Ingresos+Egresos" => "IE",
                _ => null
            };

            var reporte = await _libroIvaService.GenerarAsync(
                AnioSeleccionado, MesSeleccionado, tipoInterno, contribuyenteId, IncluirCancelados);

            // Export uses this cached report, not the current selectors; its file name and period
            // label come from the report's own year and month.
            _ultimoReporte = reporte;

            // Each collection is replaced wholesale so bindings, and the HayPpd and HayDesglose
            // notifications, see the new report.
            TrasladadoRows = new ObservableCollection<LibroIvaRow>(reporte.TrasladadoRows);
            AcreditableRows = new ObservableCollection<LibroIvaRow>(reporte.AcreditableRows);
            PpdPendientesRows = new ObservableCollection<LibroIvaRow>(reporte.PpdPendientesRows);

            SummaryTrasladado = $"${reporte.Resumen.TotalTrasladado:N2}";
            SummaryAcreditable = $"${reporte.Resumen.TotalAcreditable:N2}";
            SummaryDiferencia = $"${reporte.Resumen.Diferencia:N2}";
            SummaryTotalCfdIs = reporte.Resumen.TotalCfdIs;
            SummaryPpdPendientes = $"${reporte.Resumen.TotalIvaPpdPendiente:N2}";
            SummaryTotalPpd = reporte.Resumen.TotalPpdPendientes;

            // A zero difference is labelled "A Pagar". The label carries the sign and Math.Abs the
            // amount, so trasladado 1,000.00 with acreditable 1,500.00 gives -500 and reads "IVA
            // Saldo a Favor $500.00".
            var diferenciaLabel = reporte.Resumen.Diferencia >= 0 ? "A Pagar" : "Saldo a Favor";
            DeterminacionText =
                $"IVA Trasladado                ${reporte.Resumen.TotalTrasladado:N2}\n" +
                $"(-) IVA Acreditable           ${reporte.Resumen.TotalAcreditable:N2}\n" +
                $"═══════════════════════════════════════════\n" +
                $"IVA {diferenciaLabel}          ${Math.Abs(reporte.Resumen.Diferencia):N2}";

            TiposIncluidos = new ObservableCollection<ReportTypeSummary>(reporte.TiposIncluidos);
            DesglosePorTasa = new ObservableCollection<DesglosePorTasaRow>(reporte.DesglosePorTasa);
            DesgloseNota = reporte.DesgloseNota ?? "";
            NotasTexto = reporte.Notas ?? "";
            // PPD pending rows do not count here; only trasladado or acreditable rows make
            // HayDatos true.
            HayDatos = reporte.TrasladadoRows.Count > 0 || reporte.AcreditableRows.Count > 0;

            var mesNombre = CultureInfo.CurrentUICulture.DateTimeFormat.GetMonthName(MesSeleccionado);
            ExportStatus = HayDatos
                ? $"Reporte generado: {mesNombre} {AnioSeleccionado}"
                : $"Sin datos para {mesNombre} {AnioSeleccionado}";
        }
        catch (Exception ex)
        {
            // Rows and summaries from the previous run stay on screen, and the cached report is
            // unchanged, so export still writes the earlier report.
            ExportStatus = "Error al generar reporte: " + ex.Message;
            HayDatos = false;
        }
        finally
        {
            // Runs on every path through the try, including errors; the validation returns above
            // exit before the flag is ever set.
            EstaCargando = false;
        }
    }

    [RelayCommand]
    private async Task ExportarAsync()
    {
        if (_ultimoReporte is null)
        {
            ExportStatus = "Genere un reporte primero.";
            return;
        }

        try
        {
            var mesNombre = CultureInfo.CurrentUICulture.DateTimeFormat.GetMonthName(_ultimoReporte.Mes);
            var periodo = $"{mesNombre} {_ultimoReporte.Anio}";
            // The month is zero-padded, so a March 2024 report is suggested as
            // LibroIVA_2024_03.xlsx.
            var dialog = new SaveFileDialog
            {
                Filter = "Archivo de Excel|*.xlsx",
                DefaultExt = ".xlsx",
                FileName = $"LibroIVA_{_ultimoReporte.Anio}_{_ultimoReporte.Mes:D2}.xlsx"
            };

            // ShowDialog returns a nullable bool; both false and null count as cancelling.
            if (dialog.ShowDialog() != true)
            {
                ExportStatus = "Exportación cancelada.";
                return;
            }

            // The workbook is built fully in memory before anything is written, and
            // WriteAllBytesAsync replaces any existing file at the chosen path.
            var bytes = _excelExportService.ExportarLibroIva(_ultimoReporte, periodo);
            await File.WriteAllBytesAsync(dialog.FileName, bytes);
            ExportStatus = "Exportado a " + dialog.FileName;
        }
        catch (Exception ex)
        {
            // Covers failures both in building the workbook and in writing the file.
            ExportStatus = "Error al exportar: " + ex.Message;
        }
    }
}
