/*
 * Contract for CFDI totals by month, by quarter or over a date range, plus a detail list for one
 * year. Each query can be narrowed by tray (bandeja) and most by contribuyente. Cancelled CFDIs
 * are included only when incluirCancelados is true, which is false by default.
 */
using SatDescargaMasiva.Domain.Interfaces;

namespace SatDescargaMasiva.Application.Services
{
    public interface IReporteService
    {
        Task<ReportePeriodo> GetTotalesMensualesAsync(int anio, int? contribuyenteId = null, string bandeja = null, bool incluirCancelados = false);
        Task<ReportePeriodo> GetTotalesTrimestralesAsync(int anio, int? contribuyenteId = null, string bandeja = null, bool incluirCancelados = false);
        /// <summary>
        /// Unlike the monthly and quarterly queries, this one takes explicit start and end dates
        /// instead of a year.
        /// </summary>
        Task<ReportePeriodo> GetTotalesAnualesAsync(DateTime inicio, DateTime fin, int? contribuyenteId = null, string bandeja = null, bool incluirCancelados = false);
        Task<List<ReporteItem>> GetReporteDetalladoAsync(int año, string bandeja = null, bool incluirCancelados = false);
        /// <summary>
        /// Returns the monthly totals of the issued and of the received tray for the same year.
        /// </summary>
        Task<(ReportePeriodo Emitidos, ReportePeriodo Recibidos)> GetTotalesDualesAsync(int anio, int? contribuyenteId = null, bool incluirCancelados = false);
    }
}
