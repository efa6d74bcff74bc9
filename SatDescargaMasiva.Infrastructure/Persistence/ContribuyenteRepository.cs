/*
 * Reads and writes Contribuyente rows in the master database through MasterDbContext, saving after
 * each change. Deletion only clears Activo, so GetAllAsync and the two path lookups skip such
 * rows, while GetByIdAsync and GetByRfcAsync still return them. Every lookup except GetByIdAsync
 * is untracked, so changes made to its results are saved only if they are passed back to
 * UpdateAsync.
 */
using Microsoft.EntityFrameworkCore;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;

namespace SatDescargaMasiva.Infrastructure.Persistence;

public class ContribuyenteRepository : IContribuyenteRepository
{
    private readonly MasterDbContext _context;

    public ContribuyenteRepository(MasterDbContext context)
    {
        _context = context;
    }

    public async Task<List<Contribuyente>> GetAllAsync()
    {
        return await _context.Contribuyentes
            .Where(c => c.Activo)
            .OrderBy(c => c.Nombre)
            .AsNoTracking()
            .ToListAsync();
    }

    /// <summary>
    /// This query is tracked, so a later FindAsync for the same id on this context, as in
    /// UpdateAsync or DeleteAsync, gets back this same instance.
    /// </summary>
    public async Task<Contribuyente?> GetByIdAsync(int id)
    {
        return await _context.Contribuyentes.FirstOrDefaultAsync(c => c.Id == id);
    }

    public async Task<Contribuyente?> GetByRfcAsync(string rfc)
    {
        return await _context.Contribuyentes
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Rfc == rfc);
    }

    public async Task<Contribuyente?> GetByCertificadoPathAsync(string certificadoPath)
    {
        return await _context.Contribuyentes
            .AsNoTracking()
            .Where(c => c.Activo)
            .FirstOrDefaultAsync(c => c.CertificadoPath == certificadoPath);
    }

    public async Task<Contribuyente?> GetByKeyPathAsync(string keyPath)
    {
        return await _context.Contribuyentes
            .AsNoTracking()
            .Where(c => c.Activo)
            .FirstOrDefaultAsync(c => c.KeyPath == keyPath);
    }

    public async Task AddAsync(Contribuyente contribuyente)
    {
        await _context.Contribuyentes.AddAsync(contribuyente);
        await _context.SaveChangesAsync();
    }

    public async Task UpdateAsync(Contribuyente contribuyente)
    {
        // FindAsync checks the context's tracker before it queries. When a row is found, SetValues
        // copies the passed entity's scalar values onto the tracked instance. Otherwise Update
        // attaches the passed entity and marks all of its properties modified.
        var existing = await _context.Contribuyentes.FindAsync(contribuyente.Id);
        if (existing != null)
        {
            _context.Entry(existing).CurrentValues.SetValues(contribuyente);
        }
        else
        {
            _context.Contribuyentes.Update(contribuyente);
        }
        await _context.SaveChangesAsync();
    }

    public async Task DeleteAsync(int id)
    {
        var contribuyente = await _context.Contribuyentes.FindAsync(id);
        if (contribuyente != null)
        {
            contribuyente.Activo = false; // Soft delete
            await _context.SaveChangesAsync();
        }
    }
}
