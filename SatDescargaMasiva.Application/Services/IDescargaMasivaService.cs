/*
 * Contract for a contribuyente's bulk download. SolicitarDescargaAsync, SolicitarDiferidoAsync and
 * DescargarPorPortalAsync start from a contribuyente id and a DateFilter and return a
 * SolicitudDescarga. Its Guid then drives verification, package download, processing, resuming and
 * cancelling.
 */
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Application.Services
{
    public interface IDescargaMasivaService
    {
        Task<SolicitudDescarga> SolicitarDescargaAsync(int contribuyenteId, DateFilter filter);
        Task<SolicitudDescarga> SolicitarDiferidoAsync(int contribuyenteId, DateFilter filter);
        Task<VerificarResult?> VerificarEstadoAsync(Guid solicitudId, CancellationToken ct = default);
        Task<bool> DescargarPaquetesAsync(Guid solicitudId, CancellationToken ct = default);
        Task ProcesarSolicitudAsync(Guid solicitudId);
        Task ReanudarSolicitudAsync(Guid solicitudId);
        Task CancelarSolicitudAsync(Guid solicitudId);
        Task<SolicitudDescarga> DescargarPorPortalAsync(int contribuyenteId, DateFilter filter);
    }
}
