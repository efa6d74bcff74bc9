/*
 * Loads yearly CFDI totals for the session's contribuyente and turns them into chart series,
 * period rows, summary figures and per-bandeja detail tables, and exports that year's CFDIs to an
 * Excel file the user picks. GenerarAsync picks a monthly, quarterly or yearly query from
 * AgrupacionSeleccionada, fills the chart and summaries from the emitidos and recibidos results,
 * then builds the detail tables from a separate full-year query through BuildDetalleRows.
 * ExportarReporteAsync reads CFDIs directly from the repository and filters by bandeja and
 * cancellation before writing bytes from the export service. Both commands report progress, errors
 * and outcomes through the one ExportStatus string.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Win32;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Interfaces;
using SkiaSharp;

namespace SatDescargaMasiva.WPF.ViewModels;

public partial class ReportesViewModel : ObservableObject
{
    /// <summary>
    /// Injected collaborators; the session supplies the contribuyente id that scopes the chart
    /// queries.
    /// </summary>
    private readonly IReporteService _reporteService;
    private readonly IExcelExportService _excelExportService;
    private readonly ICfdiRepository _cfdiRepository;
    private readonly Services.IRfcSessionService _session;

    /// <summary>
    /// Both commands accept only years 2000 through 2100 inclusive and reject anything else with a
    /// message.
    /// </summary>
    [ObservableProperty] private int _anioSeleccionado = DateTime.Today.Year;
    /// <summary>
    /// Any value other than "Trimestral" or "Anual" falls through to the monthly branch in
    /// GenerarAsync.
    /// </summary>
    [ObservableProperty] private string _agrupacionSeleccionada = "Mensual";
    [ObservableProperty] private bool _incluirCancelados;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmitidosTableVisible))]
    [NotifyPropertyChangedFor(nameof(RecibidosTableVisible))]
    private string _bandejaSeleccionada = "Todos";
    public bool EmitidosTableVisible   => BandejaSeleccionada is "Todos" or "Emitido";
    public bool RecibidosTableVisible  => BandejaSeleccionada is "Todos" or "Recibido";

    /// <summary>
    /// Filled from the emitidos periods only; recibidos periods appear only in the chart and
    /// summaries.
    /// </summary>
    [ObservableProperty] private ObservableCollection<ReportePeriodoItem> _periodos = new();
    [ObservableProperty] private ObservableCollection<ReporteItem> _reporteItems = new();

    // Detail tables: 5 rows per bandeja via reporteItems
    [ObservableProperty] private ObservableCollection<ReporteDetalleRow> _emitidosDetalle = new();
    [ObservableProperty] private ObservableCollection<ReporteDetalleRow> _recibidosDetalle = new();

    /// <summary>
    /// Chart properties are replaced with new arrays rather than mutated, so the bound chart is
    /// notified through the property setter.
    /// </summary>
    [ObservableProperty] private ISeries[] _chartSeries = Array.Empty<ISeries>();
    [ObservableProperty] private Axis[] _chartXAxes;

    [ObservableProperty] private Axis[] _chartYAxes;
    /// <summary>
    /// Shared by both commands; the last command to finish decides the text shown.
    /// </summary>
    [ObservableProperty] private string _exportStatus = string.Empty;
    [ObservableProperty] private bool _hayDatos;
    [ObservableProperty] private string _summaryEmitidos = string.Empty;
    [ObservableProperty] private string _summaryRecibidos = string.Empty;
    [ObservableProperty] private int _summaryTotalCfdIs;
    /// <summary>
    /// Labels from the latest run; they pair with chart columns by position, so their count should
    /// match the period count.
    /// </summary>
    private string[] _etiquetas = Array.Empty<string>();

    public ReportesViewModel(
        IReporteService reporteService,
        IExcelExportService excelExportService,
        ICfdiRepository cfdiRepository,
        Services.IRfcSessionService session)
    {
        _reporteService = reporteService;
        _excelExportService = excelExportService;
        _cfdiRepository = cfdiRepository;
        _session = session;

        // Starts with empty labels so the chart can render before any report has been generated.
        ChartXAxes = new[]
        {
            new Axis
            {
                Labels = Array.Empty<string>(),
                SeparatorsPaint = new SolidColorPaint(SKColors.LightGray) { StrokeThickness = 0.5f }
            }
        };

        ChartYAxes = new[]
        {
            new Axis
            {
                // Formats tick values as whole currency in the current culture, for example 1234.5
                // becomes "$1,235".
                Labeler = value => value == 0 ? "$0" : $"${value:N0}",
                SeparatorsPaint = new SolidColorPaint(SKColors.LightGray) { StrokeThickness = 0.5f }
            }
        };
    }

    /// <summary>
    /// The count is (current year − 2020 + 5), so the list runs from 2020 through four years after
    /// the current year.
    /// </summary>
    public List<int> AniosDisponibles =>
        Enumerable.Range(2020, DateTime.Today.Year - 2020 + 5).ToList();

    [RelayCommand]
    private async Task GenerarAsync()
    {
        var anio = AnioSeleccionado;
        // Checked before any query so no request is made for an out-of-range year.
        if (anio < 2000 || anio > 2100)
        {
            ExportStatus = "Ingrese un año válido.";
            return;
        }

        try
        {
            // Cleared first so that a detail-table failure message set later in this run can be
            // told apart from the success case.
            ExportStatus = string.Empty;
            var contribuyenteId = _session.ContribuyenteId;

            ReportePeriodo emitidos, recibidos;

            switch (AgrupacionSeleccionada)
            {
                case "Trimestral":
                    // Quarterly and yearly totals take two calls, one for "E" and one for "R",
                    // while the monthly branch gets both from one call.
                    emitidos  = await _reporteService.GetTotalesTrimestralesAsync(anio, contribuyenteId, "E", IncluirCancelados);
                    recibidos = await _reporteService.GetTotalesTrimestralesAsync(anio, contribuyenteId, "R", IncluirCancelados);
                    _etiquetas = new[] { "Q1", "Q2", "Q3", "Q4" };
                    break;

                case "Anual":
                    var inicio = new DateTime(anio, 1, 1);
                    // The range ends at midnight at the start of December 31.
                    var fin    = new DateTime(anio, 12, 31);
                    emitidos  = await _reporteService.GetTotalesAnualesAsync(inicio, fin, contribuyenteId, "E", IncluirCancelados);
                    recibidos = await _reporteService.GetTotalesAnualesAsync(inicio, fin, contribuyenteId, "R", IncluirCancelados);
                    _etiquetas = emitidos.Periodos.Select(p => p.Anio.ToString()).ToArray();
                    break;

                default: // Mensual
                    (emitidos, recibidos) = await _reporteService.GetTotalesDualesAsync(anio, contribuyenteId, IncluirCancelados);
                    // AbbreviatedMonthNames has thirteen entries, the last being empty, so only
                    // the first twelve are kept.
                    _etiquetas = CultureInfo.CurrentUICulture.DateTimeFormat.AbbreviatedMonthNames.Take(12).ToArray();
                    break;
            }

            Periodos = new ObservableCollection<ReportePeriodoItem>(emitidos.Periodos);

            ChartSeries = new ISeries[]
            {
                new ColumnSeries<ObservableValue>
                {
                    // Totals are cast to double because the chart values are doubles; emitidos is
                    // the first series and recibidos the second.
                    Values = emitidos.Periodos.Select(p => new ObservableValue((double)p.Total)).ToArray(),
                    Name = "Emitidos",
                    Fill = new SolidColorPaint(new SKColor(113, 75, 103)) { StrokeThickness = 0 }
                },
                new ColumnSeries<ObservableValue>
                {
                    Values = recibidos.Periodos.Select(p => new ObservableValue((double)p.Total)).ToArray(),
                    Name = "Recibidos",
                    Fill = new SolidColorPaint(new SKColor(33, 183, 153)) { StrokeThickness = 0 }
                }
            };

            ChartXAxes = new[]
            {
                new Axis
                {
                    Labels = _etiquetas,
                    SeparatorsPaint = new SolidColorPaint(SKColors.LightGray) { StrokeThickness = 0.5f }
                }
            };

            // Sums over the returned periods, so the figures follow the chosen grouping and the
            // cancellation flag.
            SummaryEmitidos = $"${emitidos.Periodos.Sum(p => p.Total):N2}";
            SummaryRecibidos = $"${recibidos.Periodos.Sum(p => p.Total):N2}";
            SummaryTotalCfdIs = emitidos.Periodos.Sum(p => p.Cantidad) + recibidos.Periodos.Sum(p => p.Cantidad);

            // La tabla de resumen siempre muestra el año completo.
            try
            {
                // Always asks for the whole year and passes null as the second argument, unlike
                // the chart queries that pass the session's contribuyente id.
                var detalle = await _reporteService.GetReporteDetalladoAsync(anio, null, IncluirCancelados);
                ReporteItems = new ObservableCollection<ReporteItem>(detalle);

                // Construir las 5 filas por bandeja a partir de reporteItems
                EmitidosDetalle  = new ObservableCollection<ReporteDetalleRow>(BuildDetalleRows("E"));
                // Both tables are built from ReporteItems, so it must be assigned before these
                // calls.
                RecibidosDetalle = new ObservableCollection<ReporteDetalleRow>(BuildDetalleRows("R"));
                HayDatos = detalle.Count > 0;
            }
            catch (Exception exDetalle)
            {
                // Only the detail tables are cleared here; the chart and summaries already set in
                // this run stay, and the run goes on.
                ReporteItems = new ObservableCollection<ReporteItem>();
                EmitidosDetalle = new ObservableCollection<ReporteDetalleRow>();
                RecibidosDetalle = new ObservableCollection<ReporteDetalleRow>();
                ExportStatus = "Tablas de detalle no disponibles: " + exDetalle.Message;
            }

            // Data counts as present if the detail query returned rows or either bandeja returned
            // periods.
            HayDatos = HayDatos || emitidos.Periodos.Count > 0 || recibidos.Periodos.Count > 0;

            // ExportStatus is cleared at the start of a run, so only a detail-table failure message
            // from this run survives here; otherwise the success text is shown.
            if (string.IsNullOrEmpty(ExportStatus) || ExportStatus.StartsWith("Error al generar"))
                ExportStatus = $"Reporte {AgrupacionSeleccionada} generado para {anio}.";
        }
        catch (Exception ex)
        {
            // Properties assigned before the failure keep their new values, and the rest keep
            // those of the previous run.
            ExportStatus = "Error al generar reporte: " + ex.Message;
        }
    }

    /// <summary>
    /// Construye una fila de detalle por tipo de CFDI (I, E, P, T, N) más una fila de totales,
    /// usando los datos de ReporteItems de la bandeja indicada.
    /// </summary>
    private List<ReporteDetalleRow> BuildDetalleRows(string bandeja)
    {
        // A bandeja with no items still yields six rows: five zero rows plus a zero totals row.
        var items = ReporteItems.Where(r => r.Bandeja == bandeja).ToList();

        var rows = new List<ReporteDetalleRow>();

        // The five CFDI type codes in fixed display order; a type not present in the items still
        // gets a row.
        var tipos = new[] { "I", "E", "P", "T", "N" };

        foreach (var tipo in tipos)
        {
            // Only the first item of each type is used, so each type is expected to appear at most
            // once per bandeja.
            var item = items.FirstOrDefault(r => r.TipoCfdi == tipo);
            // A missing type shows quantity "0" and a null total; its label comes from a throwaway
            // item holding only the type code.
            rows.Add(new ReporteDetalleRow
            {
                Tipo     = item?.TipoDisplay ?? new ReporteItem { TipoCfdi = tipo }.TipoDisplay,
                Cantidad = (item?.Cantidad ?? 0).ToString(),
                Total    = item?.Total,
            });
        }

        // Fila de totales (bold)
        var totalCant  = items.Sum(r => r.Cantidad);
        // LINQ Sum over nullable decimals skips nulls and returns 0, not null, for an empty set,
        // so the totals row always has an amount.
        var totalMonto = items.Sum(r => r.Total);
        rows.Add(new ReporteDetalleRow
        {
            Tipo     = "Totales",
            Cantidad = totalCant.ToString(),
            Total    = totalMonto,
            IsBold   = true
        });

        return rows;
    }

    // Summary totals per bandeja (for row totals in detail tables)
    public int TotalesEmitidosCantidad => ReporteItems.Where(r => r.Bandeja == "E").Sum(r => r.Cantidad);
    /// <summary>
    /// Computed on each read from ReporteItems.
    /// </summary>
    public decimal? TotalesEmitidosTotal => ReporteItems.Where(r => r.Bandeja == "E").Sum(r => r.Total);
    public int TotalesRecibidosCantidad => ReporteItems.Where(r => r.Bandeja == "R").Sum(r => r.Cantidad);
    public decimal? TotalesRecibidosTotal => ReporteItems.Where(r => r.Bandeja == "R").Sum(r => r.Total);

    [RelayCommand]
    private async Task ExportarReporteAsync()
    {
        var anio = AnioSeleccionado;
        if (anio < 2000 || anio > 2100)
        {
            ExportStatus = "Ingrese un año válido.";
            return;
        }

        try
        {
            var tipoFiltro = BandejaSeleccionada switch
            {
                "Emitido" => "E",
                "Recibido" => "R",
                _ => null
            };
            var inicio = new DateTime(anio, 1, 1);
            // Ends at 23:59:59 so CFDIs from the last day of the year fall inside the range.
            var fin = new DateTime(anio, 12, 31, 23, 59, 59);

            var cfdis = await _cfdiRepository.GetCfdIsByDateRangeAsync(inicio, fin, tipoFiltro);

            // Cancellation is filtered in memory, ignoring case, after loading the year's CFDIs.
            if (!IncluirCancelados)
                cfdis = cfdis.Where(c => !string.Equals(c.EstadoSat, "Cancelado", StringComparison.OrdinalIgnoreCase))
                             .ToList();

            // Checked after the cancellation filter, so a year holding only cancelled CFDIs gives
            // this message and no dialog is shown.
            if (cfdis.Count == 0)
            {
                ExportStatus = "No hay CFDIs en el período seleccionado para exportar.";
                return;
            }

            // The suggested name includes the grouping, although the exported content is the
            // year's CFDI list, whatever the grouping.
            var dialog = new SaveFileDialog
            {
                Filter = "Archivo de Excel|*.xlsx",
                DefaultExt = ".xlsx",
                FileName = $"Reporte_{AgrupacionSeleccionada}_{AnioSeleccionado}.xlsx"
            };

            // ShowDialog returns a nullable bool, so both false and null count as cancellation.
            if (dialog.ShowDialog() != true)
            {
                ExportStatus = "Exportación cancelada.";
                return;
            }

            // The workbook is built in memory as bytes and written only after the user has picked
            // a path.
            var data = _excelExportService.ExportarReporte(cfdis);
            await File.WriteAllBytesAsync(dialog.FileName, data);

            ExportStatus = "Reporte exportado a " + dialog.FileName;
        }
        catch (Exception ex)
        {
            // Catches query, export and file-write failures alike and reports them through the
            // same status line.
            ExportStatus = "Error al exportar reporte: " + ex.Message;
        }
    }
}
