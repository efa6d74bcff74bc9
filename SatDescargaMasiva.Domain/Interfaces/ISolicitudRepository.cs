/*
 * Declares persistence for download requests, keyed both by a Guid and by a SAT request id string,
 * with queries by contributor, state, exact criteria, completed periods and pending verification.
 */
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Domain.Interfaces;

public interface ISolicitudRepository
{
    Task<SolicitudDescarga?> GetByIdAsync(Guid id);
    Task<List<SolicitudDescarga>> GetByContribuyenteIdAsync(int contribuyenteId);
    Task<List<SolicitudDescarga>> GetByEstadoAsync(string estado);
    Task<int> CountByCriterioExactoAsync(int contribuyenteId, DateTime fechaInicio, DateTime fechaFin, string tipo);
    Task<List<(int ContribuyenteId, DateTime FechaInicio, DateTime FechaFin)>> GetCompletedPeriodsAsync(int contribuyenteId);
    Task<SolicitudDescarga?> GetBySatIdAsync(string idSolicitudSat);
    Task<List<SolicitudDescarga>> GetPendientesVerificacionAsync(int contribuyenteId);
    Task AddAsync(SolicitudDescarga solicitud);
    Task UpdateAsync(SolicitudDescarga solicitud);
    /// <summary>
    /// Delete returns a bool, unlike the other write methods here.
    /// </summary>
    Task<bool> DeleteAsync(Guid id);
}
