/*
 * Contract that prepares a contribuyente's FIEL and reports success as a bool.
 */
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Application.Services
{
    public interface IFielLoader
    {
        Task<bool> PrepararFielCentralAsync(Contribuyente contribuyente);
    }
}
