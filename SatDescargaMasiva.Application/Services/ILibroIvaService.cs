/*
 * Contract that builds a LibroIvaReport for one year, month, CFDI type and contribuyente.
 */
using SatDescargaMasiva.Domain.Models;

namespace SatDescargaMasiva.Application.Services
{
    public interface ILibroIvaService
    {
        Task<LibroIvaReport> GenerarAsync(int anio, int mes, string tipoCfdi, int contribuyenteId, bool incluirCancelados = false);
    }
}
