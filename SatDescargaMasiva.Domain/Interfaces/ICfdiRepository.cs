/*
 * Declares storage for downloaded CFDI records: paged search, bulk and single inserts, lookups by
 * UUID together with a contributor id, per-period totals and detailed reports, date-range listing,
 * whole-record updates, and status history entries.
 */
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Domain.Interfaces;

public interface ICfdiRepository
{
    Task<PagedResult<CfdiDescargado>> SearchAsync(CfdiSearchFilter filter);
    Task BulkInsertAsync(IEnumerable<CfdiDescargado> cfdIs);
    Task<CfdiDescargado?> GetByUuidAsync(string uuid, int contribuyenteId);
    Task<bool> ExistsByUuidAsync(string uuid, int contribuyenteId);

    /// <summary>
    /// Bandeja and incluirCancelados may be omitted by callers, who then get null and true.
    /// </summary>
    Task<ReportePeriodo> GetTotalesPorPeriodoAsync(DateTime inicio, DateTime fin, string? bandeja = null, bool incluirCancelados = true);
    Task<List<ReporteItem>> GetReporteDetalladoAsync(DateTime inicio, DateTime fin, string? bandeja = null, bool incluirCancelados = true);
    Task<List<CfdiDescargado>> GetCfdIsByDateRangeAsync(DateTime inicio, DateTime fin, string? bandeja = null);
    /// <summary>
    /// The status, acknowledgment path and XML path updates are keyed by UUID alone, while tax
    /// replacement takes the record's Guid id.
    /// </summary>
    Task UpdateEstadoSatAsync(string uuid, string estadoSat, DateTime? fechaCancelacion);
    Task UpdateRutaAcuseAsync(string uuid, string rutaAcuse);
    
    Task UpdateAsync(CfdiDescargado cfdi);
    Task AddStatusHistoryAsync(CfdiStatusHistory history);
    Task UpdateRutaXmlAsync(string uuid, string rutaXml);
    Task AddAsync(CfdiDescargado cfdi);  // Para agregar un solo CFDI
    Task ReplaceImpuestosAsync(Guid cfdiId, IReadOnlyList<CfdIImpuesto> impuestos);  // Reemplazar impuestos de un CFDI
}
