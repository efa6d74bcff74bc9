/*
 * Contract that obtains a SAT web-service token string for a contribuyente.
 */
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Application.Services
{
    public interface ISatAuthService
    {
        Task<string> ObtenerTokenAsync(Contribuyente contribuyente);
    }
}
