/*
 * Declares persistence for contributors, with lookups by numeric id, RFC, certificate path or key
 * path, plus listing, adding, updating and deleting by id.
 */
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Domain.Interfaces;

public interface IContribuyenteRepository
{
    Task<List<Contribuyente>> GetAllAsync();
    Task<Contribuyente?> GetByIdAsync(int id);
    Task<Contribuyente?> GetByRfcAsync(string rfc);
    Task<Contribuyente?> GetByCertificadoPathAsync(string certificadoPath);
    Task<Contribuyente?> GetByKeyPathAsync(string keyPath);
    Task AddAsync(Contribuyente contribuyente);
    Task UpdateAsync(Contribuyente contribuyente);
    Task DeleteAsync(int id);
}
