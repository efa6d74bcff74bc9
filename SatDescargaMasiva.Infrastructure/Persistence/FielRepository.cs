/*
 * Stores FielCentral rows in the master database, using ContribuyenteId as the lookup key. Reads
 * are untracked, SaveAsync inserts a new row or overwrites the matching one, and DeleteAsync
 * removes the row outright rather than flagging it.
 */
using Microsoft.EntityFrameworkCore;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;

namespace SatDescargaMasiva.Infrastructure.Persistence;

public class FielRepository : IFielRepository
{
    private readonly MasterDbContext _context;

    public FielRepository(MasterDbContext context)
    {
        _context = context;
    }

    public async Task<FielCentral?> GetByContribuyenteIdAsync(int contribuyenteId)
    {
        return await _context.FielsCentrales
            .AsNoTracking()
            .FirstOrDefaultAsync(f => f.ContribuyenteId == contribuyenteId);
    }

    public async Task SaveAsync(FielCentral fiel)
    {
        // The query is tracked so that the assignments below get saved. On update, only the
        // certificate, key and password values are copied and Actualizado is set to UTC now; other
        // values on the passed fiel are ignored. On insert, the passed fiel is saved as given.
        var existing = await _context.FielsCentrales
            .FirstOrDefaultAsync(f => f.ContribuyenteId == fiel.ContribuyenteId);

        if (existing != null)
        {
            existing.CertificadoData = fiel.CertificadoData;
            existing.KeyEncrypted = fiel.KeyEncrypted;
            existing.PasswordEncrypted = fiel.PasswordEncrypted;
            existing.Actualizado = DateTime.UtcNow;
            _context.FielsCentrales.Update(existing);
        }
        else
        {
            await _context.FielsCentrales.AddAsync(fiel);
        }

        await _context.SaveChangesAsync();
    }

    public async Task DeleteAsync(int contribuyenteId)
    {
        var fiel = await _context.FielsCentrales
            .FirstOrDefaultAsync(f => f.ContribuyenteId == contribuyenteId);
            
        if (fiel != null)
        {
            _context.FielsCentrales.Remove(fiel);
            await _context.SaveChangesAsync();
        }
    }
}
