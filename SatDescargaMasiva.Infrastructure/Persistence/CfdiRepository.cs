/*
 * Stores and queries downloaded CFDI records through Entity Framework Core, opening a new
 * SatDbContext on every call and disposing it when the call ends. Provider and connection string
 * are resolved per call: the session's current RFC selects that RFC's database, and with no RFC
 * the master connection string is used. Reads combine optional filters with paging or grouping.
 * Inserts go through change tracking with UUID deduplication, while bulk updates run raw
 * interpolated UPDATE statements that touch only the listed columns. Tax lines are replaced by
 * deleting the existing rows and adding the new ones in the same context before one save.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SatDescargaMasiva.Application.Logging;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.Domain.Models;

namespace SatDescargaMasiva.Infrastructure.Persistence;

public class CfdiRepository : ICfdiRepository
{
    private readonly IDbConnectionFactory _connectionFactory;
    private readonly IContribuyenteSession _session;

    public CfdiRepository(IDbConnectionFactory connectionFactory,
                          IContribuyenteSession session)
    {
        _connectionFactory = connectionFactory;
        _session = session;
    }

    /// <summary>
    /// Builds a context bound to whatever database the session points at right now, so switching
    /// the session's RFC between calls changes where the next call reads and writes.
    /// </summary>
    private SatDbContext CreateContext()
    {
        var connStr = ResolveConnectionString();
        var optionsBuilder = new DbContextOptionsBuilder<SatDbContext>();
        ApplyProvider(optionsBuilder, connStr);
        return new SatDbContext(optionsBuilder.Options);
    }

    private void ApplyProvider(DbContextOptionsBuilder<SatDbContext> builder, string connString)
    {
        // Sqlite and PostgreSql are matched explicitly; any other provider value falls through to
        // SQL Server.
        switch (_connectionFactory.GetProvider())
        {
            case DbProviderType.Sqlite:
                builder.UseSqlite(connString);
                break;
            case DbProviderType.PostgreSql:
                builder.UseNpgsql(connString);
                break;
            default:
                builder.UseSqlServer(connString);
                break;
        }
    }

    private string ResolveConnectionString()
    {
        // A null RFC means no taxpayer is selected, which routes to the master connection string
        // instead of a per-RFC one.
        var rfc = _session.CurrentRfc;
        return rfc is null
            ? _connectionFactory.GetMasterConnectionString()
            : _connectionFactory.GetRfcConnectionString(rfc);
    }

    public async Task<PagedResult<CfdiDescargado>> SearchAsync(CfdiSearchFilter filter)
    {
        await using var context = CreateContext();

        var query = context.CfdIsDescargados.AsQueryable();

        // Each filter is applied only when set, so an empty filter returns every row, paged.
        // String filters treat whitespace-only values as unset.
        if (filter.ContribuyenteId.HasValue)
            query = query.Where(c => c.ContribuyenteId == filter.ContribuyenteId.Value);

        if (!string.IsNullOrWhiteSpace(filter.RfcEmisor))
            query = query.Where(c => c.RfcEmisor == filter.RfcEmisor);

        if (!string.IsNullOrWhiteSpace(filter.RfcReceptor))
            query = query.Where(c => c.RfcReceptor == filter.RfcReceptor);

        if (!string.IsNullOrWhiteSpace(filter.NombreReceptor))
            query = query.Where(c => c.NombreReceptor != null && c.NombreReceptor.Contains(filter.NombreReceptor));

        if (!string.IsNullOrWhiteSpace(filter.TipoCfdi))
            query = query.Where(c => c.TipoCfdi == filter.TipoCfdi);

        if (!string.IsNullOrWhiteSpace(filter.Uuid))
            query = query.Where(c => c.Uuid == filter.Uuid);

        if (filter.FechaDesde.HasValue)
            query = query.Where(c => c.Fecha >= filter.FechaDesde.Value);

        // The upper bound is exclusive at the next midnight, so a FechaHasta at midnight of day D
        // still includes records timestamped late on D.
        if (filter.FechaHasta.HasValue)
            query = query.Where(c => c.Fecha < filter.FechaHasta.Value.AddDays(1));

        // The count runs before paging so TotalCount reflects every matching row, not just the
        // returned page.
        var totalCount = await query.CountAsync();

        // Page is 1-based: with Page 3 and PageSize 20, Skip is (3 - 1) * 20 = 40 and rows 41 to
        // 60 are returned. Ordering by Fecha then FechaDescarga, both descending, keeps page
        // boundaries stable for equal Fecha values.
        var items = await query
            .OrderByDescending(c => c.Fecha).ThenByDescending(c => c.FechaDescarga)
            .AsNoTracking()
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .ToListAsync();

        return new PagedResult<CfdiDescargado>
        {
            Items    = items,
            TotalCount = totalCount,
            Page     = filter.Page,
            PageSize = filter.PageSize
        };
    }

    public async Task BulkInsertAsync(IEnumerable<CfdiDescargado> cfdIs)
    {
        await using var context = CreateContext();

        var cfdIsList = cfdIs.ToList();
        if (cfdIsList.Count == 0) return;

        var uuids        = cfdIsList.Select(c => c.Uuid).Distinct().ToList();
        // The existence check is scoped to the first item's ContribuyenteId, so every item in one
        // batch is expected to belong to the same taxpayer.
        var contribuyenteId = cfdIsList.First().ContribuyenteId;

        var existingUuids = await context.CfdIsDescargados
            .Where(c => uuids.Contains(c.Uuid) && c.ContribuyenteId == contribuyenteId)
            .Select(c => c.Uuid)
            .ToListAsync();

        // UUIDs already stored are dropped, and a UUID repeated in the batch is added once. An
        // empty batch returns above before any query runs.
        var nuevos = cfdIsList.Where(c => !existingUuids.Contains(c.Uuid)).DistinctBy(c => c.Uuid).ToList();

        if (nuevos.Count > 0)
        {
            // Both the existence query and the inserts use the same context, and one
            // SaveChangesAsync writes the whole batch.
            await context.CfdIsDescargados.AddRangeAsync(nuevos);
            await context.SaveChangesAsync();
        }
    }

    public async Task<CfdiDescargado?> GetByUuidAsync(string uuid, int contribuyenteId)
    {
        await using var context = CreateContext();
        // Loads the tax lines with the CFDI and returns an untracked copy, or null when no row
        // matches both the UUID and the taxpayer.
        return await context.CfdIsDescargados
            .Include(c => c.Impuestos)
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Uuid == uuid && c.ContribuyenteId == contribuyenteId);
    }

    public async Task<bool> ExistsByUuidAsync(string uuid, int contribuyenteId)
    {
        await using var context = CreateContext();
        return await context.CfdIsDescargados
            .AnyAsync(c => c.Uuid == uuid && c.ContribuyenteId == contribuyenteId);
    }

    /// <summary>
    /// UPDATE surgico de las columnas de estado para preservar bandeja y datos existentes.
    /// No usa Update() generico que sobreescribe todos los campos.
    /// </summary>
    public async Task UpdateEstadoSatAsync(string uuid, string estadoSat, DateTime? fechaCancelacion)
    {
        await using var context = CreateContext();

        // The WHERE clause matches on Uuid alone, so every row with that UUID in the resolved
        // database is updated. The interpolated values become parameters, and UltimaVerificacion
        // is stamped in UTC.
        var rows = await context.Database.ExecuteSqlInterpolatedAsync(
            $@"UPDATE ""CfdIsDescargados""
                SET ""EstadoSat"" = {estadoSat},
                    ""FechaCancelacion"" = {fechaCancelacion},
                    ""UltimaVerificacion"" = {DateTime.UtcNow}
                WHERE ""Uuid"" = {uuid}");

        // No match is only logged at debug level; the caller gets no exception and no return value
        // to detect it.
        if (rows == 0)
            AppLogger.Debug($"UpdateEstadoSatAsync: UUID {uuid} no encontrado en DB para actualizar EstadoSat");
    }

    public async Task UpdateRutaAcuseAsync(string uuid, string rutaAcuse)
    {
        await using var context = CreateContext();
        // Loads a tracked entity so SaveChangesAsync writes only the changed RutaAcuse column; the
        // first match by UUID is used.
        var cfdi = await context.CfdIsDescargados
            .FirstOrDefaultAsync(c => c.Uuid == uuid);
        if (cfdi is null)
        {
            AppLogger.Debug($"UpdateRutaAcuseAsync: UUID {uuid} no encontrado en DB");
            return;
        }
        cfdi.RutaAcuse = rutaAcuse;
        await context.SaveChangesAsync();
    }

    public async Task UpdateAsync(CfdiDescargado cfdi)
    {
        await using var context = CreateContext();

        // The SET list leaves out Id, ContribuyenteId, EstadoSat, FechaCancelacion and RutaAcuse,
        // so those stored values are kept. The statement executes immediately, before and
        // separately from the later SaveChangesAsync.
        var rowsAffected = await context.Database.ExecuteSqlInterpolatedAsync(
            $@"UPDATE ""CfdIsDescargados""
                SET ""Subtotal"" = {cfdi.Subtotal},
                    ""Iva"" = {cfdi.Iva},
                    ""Total"" = {cfdi.Total},
                    ""Ieps"" = {cfdi.Ieps},
                    ""IsrRetenido"" = {cfdi.IsrRetenido},
                    ""IvaRetenido"" = {cfdi.IvaRetenido},
                    ""Fecha"" = {cfdi.Fecha},
                    ""FormaPago"" = {cfdi.FormaPago},
                    ""Moneda"" = {cfdi.Moneda},
                    ""RfcEmisor"" = {cfdi.RfcEmisor},
                    ""NombreEmisor"" = {cfdi.NombreEmisor},
                    ""RfcReceptor"" = {cfdi.RfcReceptor},
                    ""NombreReceptor"" = {cfdi.NombreReceptor},
                    ""TipoCfdi"" = {cfdi.TipoCfdi},
                    ""VersionCfdi"" = {cfdi.VersionCfdi},
                    ""EfectoComprobante"" = {cfdi.EfectoComprobante},
                    ""UsoCFDI"" = {cfdi.UsoCFDI},
                    ""MetodoPago"" = {cfdi.MetodoPago},
                    ""EstadoCancelacion"" = {cfdi.EstadoCancelacion},
                    ""CfdiRelacionadosUuids"" = {cfdi.CfdiRelacionadosUuids},
                    ""Serie"" = {cfdi.Serie},
                    ""Folio"" = {cfdi.Folio},
                    ""RegimenFiscalEmisor"" = {cfdi.RegimenFiscalEmisor},
                    ""RegimenFiscalReceptor"" = {cfdi.RegimenFiscalReceptor},
                    ""Bandeja"" = {cfdi.Bandeja},
                    ""RutaXml"" = {cfdi.RutaXml},
                    ""UltimaVerificacion"" = {DateTime.UtcNow}
                WHERE ""Uuid"" = {cfdi.Uuid}");

        // Refrescar impuestos cuando el caller los incluyo. Si viene null o vacio
        // no se toca (update parcial).
        if (cfdi.Impuestos is { Count: > 0 })
        {
            // Tax lines are keyed by cfdi.Id, not by UUID, so the caller's entity must carry the
            // stored Id. This step also runs when the UPDATE matched no row.
            await ReplaceImpuestosCoreAsync(context, cfdi.Id, cfdi.Impuestos.ToList());
            await context.SaveChangesAsync();
        }

        if (rowsAffected == 0)
        {
            AppLogger.Debug($"UpdateAsync: UUID {cfdi.Uuid} no encontrado en DB");
        }
    }

    public async Task UpdateRutaXmlAsync(string uuid, string rutaXml)
    {
        await using var context = CreateContext();
        var cfdi = await context.CfdIsDescargados
            .FirstOrDefaultAsync(c => c.Uuid == uuid);
        // When the UUID is not found nothing is written and nothing is logged, unlike
        // UpdateRutaAcuseAsync.
        if (cfdi is not null)
        {
            cfdi.RutaXml = rutaXml;
            cfdi.UltimaVerificacion = DateTime.UtcNow;
            await context.SaveChangesAsync();
        }
    }

    public async Task AddAsync(CfdiDescargado cfdi)
    {
        await using var context = CreateContext();
        // No UUID check is made here, so whether a duplicate is rejected depends on the database's
        // constraints.
        await context.CfdIsDescargados.AddAsync(cfdi);
        await context.SaveChangesAsync();
    }

    public async Task AddStatusHistoryAsync(CfdiStatusHistory history)
    {
        await using var context = CreateContext();

        try
        {
            // A failure on the first save is logged with its inner message and then retried once
            // after EnsureCreatedAsync creates the schema if it does not exist.
            context.CfdiStatusHistories.Add(history);
            await context.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"AddStatusHistoryAsync error: {ex.Message}. Inner: {ex.InnerException?.Message}");
            // Retry creando el esquema si el bootstrap no estaba listo
            try
            {
                // Any error in the retry is swallowed, so this method does not surface a failed
                // insert to its caller.
                await context.Database.EnsureCreatedAsync();
                context.CfdiStatusHistories.Add(history);
                await context.SaveChangesAsync();
            }
            catch { }
        }
    }

    public async Task<Domain.Interfaces.ReportePeriodo> GetTotalesPorPeriodoAsync(DateTime inicio, DateTime fin, string? bandeja = null, bool incluirCancelados = true)
    {
        await using var context = CreateContext();

        // Rows with a null Fecha fail this range test and never reach the grouping, which is what
        // makes the Fecha! dereference below hold.
        var query = context.CfdIsDescargados
            .Where(c => c.Fecha >= inicio && c.Fecha < fin.AddDays(1));

        if (!string.IsNullOrEmpty(bandeja))
            query = query.Where(c => c.Bandeja == bandeja);

        if (!incluirCancelados)
            query = query.Where(c => c.EstadoSat != "Cancelado");

        // Each group is one calendar month. Amounts are summed as double and converted back to
        // decimal, so totals carry double precision, and null amounts count as zero.
        var grouped = await query
            .GroupBy(c => new { c.Fecha!.Value.Year, c.Fecha!.Value.Month })
            .Select(g => new ReportePeriodoItem
            {
                Anio = g.Key.Year,
                Mes = g.Key.Month,
                Cantidad = g.Count(),
                Total = (decimal)g.Sum(c => (double)(c.Total ?? 0)),
                Subtotal = (decimal)g.Sum(c => (double)(c.Subtotal ?? 0)),
                Iva = (decimal)g.Sum(c => (double)(c.Iva ?? 0))
            })
            .OrderBy(r => r.Anio).ThenBy(r => r.Mes)
            .ToListAsync();

        var result = new Domain.Interfaces.ReportePeriodo();
        result.Periodos = grouped;

        return result;
    }

    public async Task<List<CfdiDescargado>> GetCfdIsByDateRangeAsync(DateTime inicio, DateTime fin, string? bandeja = null)
    {
        await using var context = CreateContext();

        var query = context.CfdIsDescargados
            .Include(c => c.Impuestos)
            .Where(c => c.Fecha >= inicio && c.Fecha < fin.AddDays(1));

        if (!string.IsNullOrEmpty(bandeja))
            query = query.Where(c => c.Bandeja == bandeja);

        return await query.OrderByDescending(c => c.Fecha).AsNoTracking().ToListAsync();
    }

    public async Task<List<Domain.Interfaces.ReporteItem>> GetReporteDetalladoAsync(DateTime inicio, DateTime fin, string? bandeja = null, bool incluirCancelados = true)
    {
        await using var context = CreateContext();

        // Applies the same date, tray and cancellation filters as the monthly totals, but groups
        // by tray and CFDI type.
        var query = context.CfdIsDescargados
            .Where(c => c.Fecha >= inicio && c.Fecha < fin.AddDays(1));

        if (!string.IsNullOrEmpty(bandeja))
            query = query.Where(c => c.Bandeja == bandeja);

        if (!incluirCancelados)
            query = query.Where(c => c.EstadoSat != "Cancelado");

        return await query
            .GroupBy(c => new { c.Bandeja, c.TipoCfdi })
            .Select(g => new ReporteItem
            {
                Bandeja = g.Key.Bandeja ?? "",
                TipoCfdi = g.Key.TipoCfdi ?? "",
                Cantidad = g.Count(),
                Total = (decimal)g.Sum(c => (double)(c.Total ?? 0)),
                Iva = (decimal)g.Sum(c => (double)(c.Iva ?? 0))
            })
            .OrderBy(r => r.Bandeja).ThenBy(r => r.TipoCfdi)
            .ToListAsync();
    }

    /// <summary>
    /// Reemplaza los impuestos de un CFDI.
    /// Si <paramref name="impuestos"/> viene vacio, solo elimina los impuestos
    /// existentes del CFDI.
    /// </summary>
    public async Task ReplaceImpuestosAsync(Guid cfdiId, IReadOnlyList<CfdIImpuesto> impuestos)
    {
        await using var context = CreateContext();
        // The delete and insert of tax lines commit together in this one SaveChangesAsync.
        await ReplaceImpuestosCoreAsync(context, cfdiId, impuestos);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Saves nothing itself; the caller must call SaveChangesAsync on the same context for the
    /// removal and additions to take effect.
    /// </summary>
    private static async Task ReplaceImpuestosCoreAsync(
        SatDbContext context, Guid cfdiId, IReadOnlyList<CfdIImpuesto> impuestos)
    {
        var existing = await context.CfdIImpuestos
            .Where(i => i.CfdiDescargadoId == cfdiId)
            .ToListAsync();
        // Removal is queued before the empty check, so an empty list still deletes every existing
        // tax line for the CFDI.
        if (existing.Count > 0) context.CfdIImpuestos.RemoveRange(existing);

        if (impuestos.Count == 0) return;

        foreach (var imp in impuestos)
        {
            // The passed objects are mutated: each gets a fresh Id and is pointed at cfdiId, so
            // any Id the caller supplied is replaced and the items are always inserted as new
            // rows.
            imp.Id = Guid.NewGuid();
            imp.CfdiDescargadoId = cfdiId;
        }
        await context.CfdIImpuestos.AddRangeAsync(impuestos);
    }
}
