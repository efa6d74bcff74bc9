/*
 * Builds yearly CFDI total reports from the per-period totals the repository returns, and fills in
 * empty periods with zero items. The quarterly and dual reports reuse the monthly report. The
 * annual report groups repository periods by year. The bandeja and incluirCancelados filters pass
 * straight through to the repository.
 */
using Microsoft.Extensions.Logging;
using SatDescargaMasiva.Domain.Interfaces;
using System.IO.Compression;

namespace SatDescargaMasiva.Application.Services;

public class ReporteService : IReporteService
{
    private readonly ICfdiRepository _cfdiRepo;
    private readonly ILogger<ReporteService> _logger;

    public ReporteService(ICfdiRepository cfdiRepo, ILogger<ReporteService> logger)
    {
        _cfdiRepo = cfdiRepo;
        _logger = logger;
    }

    public async Task<ReportePeriodo> GetTotalesMensualesAsync(int anio, int? contribuyenteId = null, string? bandeja = null, bool incluirCancelados = false)
    {
        var inicio = new DateTime(anio, 1, 1);
        // The range covers the whole calendar year, up to 23:59:59 on December 31.
        var fin = new DateTime(anio, 12, 31, 23, 59, 59);

        var reporte = await _cfdiRepo.GetTotalesPorPeriodoAsync(inicio, fin, bandeja, incluirCancelados);

        var periodosCompletos = new List<ReportePeriodoItem>();
        // The result always has exactly 12 items, one per month; months with no repository data
        // get zero totals.
        for (int mes = 1; mes <= 12; mes++)
        {
            // If the repository returns several periods with the same month, only the first one is
            // used.
            var existente = reporte.Periodos.FirstOrDefault(p => p.Mes == mes);
            periodosCompletos.Add(new ReportePeriodoItem
            {
                Anio = anio, Mes = mes,
                Cantidad = existente?.Cantidad ?? 0,
                Total = existente?.Total ?? 0,
                Subtotal = existente?.Subtotal ?? 0,
                Iva = existente?.Iva ?? 0
            });
        }

        return new ReportePeriodo { Periodos = periodosCompletos };
    }

    public async Task<ReportePeriodo> GetTotalesTrimestralesAsync(int anio, int? contribuyenteId = null, string? bandeja = null, bool incluirCancelados = false)
    {
        var reporteMensual = await GetTotalesMensualesAsync(anio, contribuyenteId, bandeja, incluirCancelados);

        var trimestres = new[]
        {
            (Q: 1, Meses: new[] { 1, 2, 3 }),
            (Q: 2, Meses: new[] { 4, 5, 6 }),
            (Q: 3, Meses: new[] { 7, 8, 9 }),
            (Q: 4, Meses: new[] { 10, 11, 12 })
        };

        var result = new List<ReportePeriodoItem>();
        // Each quarter sums the three monthly items that the monthly report always provides.
        foreach (var (q, months) in trimestres)
        {
            var items = reporteMensual.Periodos.Where(p => months.Contains(p.Mes)).ToList();
            result.Add(new ReportePeriodoItem
            {
                Anio = anio, Mes = q * 3,
                Cantidad = items.Sum(m => m.Cantidad),
                Total    = items.Sum(m => m.Total),
                Subtotal = items.Sum(m => m.Subtotal),
                Iva      = items.Sum(m => m.Iva)
            });
        }

        return new ReportePeriodo { Periodos = result };
    }

    public async Task<List<ReporteItem>> GetReporteDetalladoAsync(int año, string? bandeja = null, bool incluirCancelados = false)
    {
        var inicio = new DateTime(año, 1, 1);
        var fin = new DateTime(año, 12, 31, 23, 59, 59);
        return await _cfdiRepo.GetReporteDetalladoAsync(inicio, fin, bandeja, incluirCancelados);
    }

    public async Task<(ReportePeriodo Emitidos, ReportePeriodo Recibidos)> GetTotalesDualesAsync(int anio, int? contribuyenteId = null, bool incluirCancelados = false)
    {
        // The two directions use bandeja "E" and "R" as separate repository queries. They run one
        // after the other, with the same year and cancellation filter.
        var emitidos  = await GetTotalesMensualesAsync(anio, contribuyenteId, bandeja: "E", incluirCancelados: incluirCancelados);
        var recibidos = await GetTotalesMensualesAsync(anio, contribuyenteId, bandeja: "R", incluirCancelados: incluirCancelados);
        return (emitidos, recibidos);
    }

    public async Task<ReportePeriodo> GetTotalesAnualesAsync(DateTime inicio, DateTime fin, int? contribuyenteId = null, string? bandeja = null, bool incluirCancelados = false)
    {
        var reporte = await _cfdiRepo.GetTotalesPorPeriodoAsync(inicio, fin, bandeja, incluirCancelados);
        // Monthly periods are summed per year. Mes = 12 marks each item as a full-year total.
        var periodos = reporte.Periodos
            .GroupBy(p => p.Anio)
            .Select(g => new ReportePeriodoItem
            {
                Anio = g.Key, Mes = 12,
                Cantidad = g.Sum(m => m.Cantidad),
                Total    = g.Sum(m => m.Total),
                Subtotal = g.Sum(m => m.Subtotal),
                Iva      = g.Sum(m => m.Iva)
            })
            .ToList();

        var result = new List<ReportePeriodoItem>();
        // There is one item per calendar year from inicio.Year to fin.Year inclusive. For example,
        // 2021-03-01 to 2023-06-30 yields 2021, 2022 and 2023, with zeros for a year the
        // repository has no data for. Edge years only include data within the exact inicio–fin
        // range passed to the repository.
        for (int anio = inicio.Year; anio <= fin.Year; anio++)
        {
            var existente = periodos.FirstOrDefault(p => p.Anio == anio);
            result.Add(existente ?? new ReportePeriodoItem { Anio = anio, Mes = 12, Cantidad = 0, Total = 0, Subtotal = 0, Iva = 0 });
        }

        return new ReportePeriodo { Periodos = result };
    }
}
