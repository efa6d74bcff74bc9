/*
 * Loads, saves or deletes a contributor's FIEL record, looked up by contributor id.
 */
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Domain.Interfaces;

public interface IFielRepository
{
    Task<FielCentral?> GetByContribuyenteIdAsync(int contribuyenteId);
    Task SaveAsync(FielCentral fiel);
    Task DeleteAsync(int contribuyenteId);
}
