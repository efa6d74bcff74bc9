/*
 * Stores and queries download requests through Entity Framework Core. Every public method builds
 * its own SatDbContext and disposes it when the call ends, so entities never stay tracked between
 * calls. Where the context points is decided per call: the current session RFC picks the master
 * database when it is null and a per-RFC database otherwise, and the connection factory picks the
 * database provider. AddAsync refuses to insert a request while an active one with the same
 * criteria exists.
 */
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SatDescargaMasiva.Infrastructure.Persistence;

public class SolicitudRepository : ISolicitudRepository
{
    private readonly IDbConnectionFactory _connectionFactory;
    private readonly IContribuyenteSession _session;

    public SolicitudRepository(IDbConnectionFactory connectionFactory, IContribuyenteSession session)
    {
        _connectionFactory = connectionFactory;
        _session = session;
    }

    /// <summary>
    /// Options are rebuilt on every call, so a change of session RFC between calls sends the next
    /// call to a different database.
    /// </summary>
    private SatDbContext CreateContext()
    {
        var connString = ResolveConnectionString();
        var builder = new DbContextOptionsBuilder<SatDbContext>();
        ApplyProvider(builder, connString);
        return new SatDbContext(builder.Options);
    }

    private void ApplyProvider(DbContextOptionsBuilder<SatDbContext> builder, string connString)
    {
        // Only Sqlite and PostgreSql are matched explicitly; any other provider value falls
        // through to SQL Server.
        switch (_connectionFactory.GetProvider())
        {
            case SatDescargaMasiva.Domain.Models.DbProviderType.Sqlite:
                builder.UseSqlite(connString);
                break;
            case SatDescargaMasiva.Domain.Models.DbProviderType.PostgreSql:
                builder.UseNpgsql(connString);
                break;
            default:
                builder.UseSqlServer(connString);
                break;
        }
    }

    private string ResolveConnectionString()
    {
        // A null RFC means no contributor is selected, which routes the call to the master
        // database instead of a per-RFC one.
        var contribuyenteRfc = _session.CurrentRfc;
        if (contribuyenteRfc == null)
        {
            return _connectionFactory.GetMasterConnectionString();
        }
        return _connectionFactory.GetRfcConnectionString(contribuyenteRfc);
    }

    public async Task<SolicitudDescarga?> GetByIdAsync(Guid id)
    {
        await using var context = CreateContext();
        return await context.SolicitudesDescarga.FirstOrDefaultAsync(s => s.Id == id);
    }

    public async Task<List<SolicitudDescarga>> GetByContribuyenteIdAsync(int contribuyenteId)
    {
        await using var context = CreateContext();
        return await context.SolicitudesDescarga
            .Where(s => s.ContribuyenteId == contribuyenteId)
            .OrderByDescending(s => s.Creado)
            .AsNoTracking()
            .ToListAsync();
    }

    public async Task<List<SolicitudDescarga>> GetByEstadoAsync(string estado)
    {
        await using var context = CreateContext();
        return await context.SolicitudesDescarga
            .Where(s => s.Estado == estado)
            .OrderByDescending(s => s.Creado)
            .AsNoTracking()
            .ToListAsync();
    }

    /// <summary>
    /// Counts requests with exactly the same contributor, start, end and tipo that already carry a
    /// SAT id and are not of SAT type "Metadata". The dates are compared for exact equality, so a
    /// request for 00:00 to 23:59 does not match one for 00:00 to 23:58.
    /// </summary>
    public async Task<int> CountByCriterioExactoAsync(int contribuyenteId, DateTime fechaInicio, DateTime fechaFin, string tipo)
    {
        await using var context = CreateContext();
        return await context.SolicitudesDescarga
            .Where(s => s.ContribuyenteId == contribuyenteId &&
                        s.FechaInicio == fechaInicio &&
                        s.FechaFin == fechaFin &&
                        s.Tipo == tipo &&
                        s.TipoSolicitudSat != "Metadata" &&
                        s.IdSolicitudSat != null)
            .CountAsync();
    }

    /// <summary>
    /// Only completed "recibidas" CFDI requests count, and single-point periods where start equals
    /// end are left out. Distinct collapses repeats, so three completed requests for the same
    /// period give one tuple. The rows are projected to an anonymous type for the query and turned
    /// into tuples in memory afterwards.
    /// </summary>
    public async Task<List<(int ContribuyenteId, DateTime FechaInicio, DateTime FechaFin)>> GetCompletedPeriodsAsync(int contribuyenteId)
    {
        await using var context = CreateContext();

        // Obtener todas las solicitudes CFDI completadas del contribuyente
        var periodos = await context.SolicitudesDescarga
            .Where(s => s.ContribuyenteId == contribuyenteId &&
                        s.Estado == "completada" &&
                        s.Tipo == "recibidas" &&
                        s.TipoSolicitudSat == "CFDI" &&
                        s.FechaInicio != s.FechaFin)
            .Select(s => new { s.ContribuyenteId, s.FechaInicio, s.FechaFin })
            .Distinct()
            .ToListAsync();

        return periodos.Select(p => (p.ContribuyenteId, p.FechaInicio, p.FechaFin)).ToList();
    }

    public async Task<SolicitudDescarga?> GetBySatIdAsync(string idSolicitudSat)
    {
        await using var context = CreateContext();
        return await context.SolicitudesDescarga
            .FirstOrDefaultAsync(s => s.IdSolicitudSat == idSolicitudSat);
    }

    /// <summary>
    /// Rows whose EstadoSat is still null are kept by the explicit null test, together with every
    /// state other than "Terminado".
    /// </summary>
    public async Task<List<SolicitudDescarga>> GetPendientesVerificacionAsync(int contribuyenteId)
    {
        await using var context = CreateContext();
        return await context.SolicitudesDescarga
            .Where(s => s.ContribuyenteId == contribuyenteId &&
                        s.Estado == "en_progreso" &&
                        s.IdSolicitudSat != null &&
                        (s.EstadoSat == null || s.EstadoSat != "Terminado"))
            .OrderByDescending(s => s.Creado)
            .AsNoTracking()
            .ToListAsync();
    }

    public async Task AddAsync(SolicitudDescarga solicitud)
    {
        await using var context = CreateContext();
        // Only requests in one of these three states can be repeated. Any other Estado counts as
        // active, so an existing "en_progreso" row with the same criteria makes the insert throw,
        // while an "error" row does not.
        var estadosTerminales = new[] { "completada", "error", "cancelada" };
        // Verificar duplicado: no crear si ya existe una solicitud activa con el mismo criterio
        var existe = await context.SolicitudesDescarga
            .AnyAsync(s => s.ContribuyenteId == solicitud.ContribuyenteId &&
                           s.FechaInicio == solicitud.FechaInicio &&
                           s.FechaFin == solicitud.FechaFin &&
                           s.Tipo == solicitud.Tipo &&
                           s.TipoSolicitudSat == solicitud.TipoSolicitudSat &&
                           !estadosTerminales.Contains(s.Estado));
        if (existe)
        {
            throw new InvalidOperationException("Ya existe una solicitud activa con el mismo contribuyente, período y tipo. No se puede crear una solicitud duplicada.");
        }
        await context.SolicitudesDescarga.AddAsync(solicitud);
        await context.SaveChangesAsync();
    }

    public async Task UpdateAsync(SolicitudDescarga solicitud)
    {
        await using var context = CreateContext();
        // Update marks the whole entity as modified, so every mapped column is written. This lets
        // an entity read through another, already disposed context be saved here.
        context.SolicitudesDescarga.Update(solicitud);
        await context.SaveChangesAsync();
    }

    public async Task<bool> DeleteAsync(Guid id)
    {
        await using var context = CreateContext();
        // The entity is looked up by its primary key first, so an unknown id returns false and
        // nothing is deleted.
        var solicitud = await context.SolicitudesDescarga.FindAsync(id);
        if (solicitud == null) return false;

        context.SolicitudesDescarga.Remove(solicitud);
        await context.SaveChangesAsync();
        return true;
    }
}
