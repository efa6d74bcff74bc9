/*
 * Runs the status-check loop over a company's imported CFDIs against the local SAT server and
 * checks what it stores. The first pass covers every CFDI without a state, including one added
 * directly whose UUID the server does not know. The second pass repeats the one already marked
 * Vigente. The history table must then hold exactly one row per first-pass CFDI and none from the
 * second pass.
 */
using EstatusCFDI.Sat;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.Infrastructure.Persistence;
using SatDescargaMasiva.Tests.TestSupport;

namespace SatDescargaMasiva.Tests.Status;

public class VerificarVigenciaTests
{
    /// <summary>
    /// These are the UUIDs expected to come back Vigente, Cancelado and unknown. Only the last one
    /// is inserted by the test itself rather than imported.
    /// </summary>
    private const string Vigente = "A1B2C3D4-0001-4A5B-8C9D-0E1F2A3B4C5D";
    private const string Cancelado = "A1B2C3D4-0004-4A5B-8C9D-0E1F2A3B4C5D";
    private const string Desconocido = "A1B2C3D4-0009-4A5B-8C9D-0E1F2A3B4C5D";

    /// <summary>
    /// CfdiListViewModel.VerificarVigenciaAsync: the company's CFDIs without a state are queried
    /// through EstatusFacade against the stand-in status service; a changed state writes a history
    /// row, and the state is stored.
    /// </summary>
    [Fact]
    public async Task VerificarVigencia_StoresVigenteCanceladoAndNotFound_WithHistoryOnChange()
    {
        await SatServerFixture.EnsureStartedAsync();
        using var host = await TestHost.CreateSqliteAsync();
        var company = await host.AddCompanyAsync();
        await host.ImportXmlsAsync(TestHost.DataPath("Cfdi"));
        await host.ImportXmlsAsync(TestHost.DataPath("SatServer"));
        using var scope = host.Services.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<ICfdiRepository>();
        await repo.AddAsync(new CfdiDescargado
        {
            ContribuyenteId = company.Id, Uuid = Desconocido, RfcEmisor = "GOMJ750315AB2", RfcReceptor = company.Rfc, Total = 100m
        });

        // "All": the CFDIs without a state.
        var todos = await repo.SearchAsync(new CfdiSearchFilter { ContribuyenteId = company.Id, Page = 1, PageSize = 10000 });
        await VerificarAsync(repo, company, todos.Items.Where(c => string.IsNullOrEmpty(c.EstadoSat)));

        Assert.Equal("Vigente", (await repo.GetByUuidAsync(Vigente, company.Id))!.EstadoSat);
        Assert.Equal("Cancelado", (await repo.GetByUuidAsync(Cancelado, company.Id))!.EstadoSat);
        // An unknown UUID is stored under whatever text the service returns, here No Encontrado.
        Assert.Equal("No Encontrado", (await repo.GetByUuidAsync(Desconocido, company.Id))!.EstadoSat);

        // "Selected" again: the state is unchanged, so no second history row.
        await VerificarAsync(repo, company, [(await repo.GetByUuidAsync(Vigente, company.Id))!]);

        var historia = await scope.ServiceProvider.GetRequiredService<SatDbContext>().CfdiStatusHistories.AsNoTracking().ToListAsync();
        // The first pass moves every CFDI from no state to its first, one row each. The second
        // pass finds Vigente unchanged and adds nothing.
        Assert.Equal(todos.Items.Count, historia.Count);
        var cancelado = Assert.Single(historia, h => h.Uuid == Cancelado);
        // EstadoAnterior is null because the row had no state before its first check.
        Assert.Equal((company.Id, null, "Cancelado", "Verificar vigencia"),
            (cancelado.ContribuyenteId, cancelado.EstadoAnterior, cancelado.EstadoNuevo, cancelado.MetodoDeteccion));
    }

    /// <summary>The loop of VerificarVigenciaAsync, with its calls.</summary>
    private static async Task VerificarAsync(ICfdiRepository repo, Contribuyente contribuyente, IEnumerable<CfdiDescargado> pendientes)
    {
        // Rows missing either RFC are skipped, since the query needs both. ToList fixes the set
        // before the loop starts writing to the repository.
        foreach (var cfdi in pendientes.Where(c => !string.IsNullOrEmpty(c.RfcEmisor) && !string.IsNullOrEmpty(c.RfcReceptor)).ToList())
        {
            // A missing Total is sent as 0.
            var acuse = await EstatusFacade.ConsultarEstatusAsync(cfdi.RfcEmisor!, cfdi.RfcReceptor!, cfdi.Total ?? 0m, cfdi.Uuid);
            // Vigente and Cancelado map to themselves and any other text passes through unchanged,
            // so the service's own text is what gets stored.
            var nuevoEstado = acuse.Estado switch
            {
                "Vigente" => "Vigente",
                "Cancelado" => "Cancelado",
                _ => acuse.Estado
            };
            // A plain string comparison decides whether the state changed. A null previous state
            // therefore always counts as a change and gets a history row.
            if (cfdi.EstadoSat != nuevoEstado)
            {
                await repo.AddStatusHistoryAsync(new CfdiStatusHistory
                {
                    Uuid = cfdi.Uuid,
                    ContribuyenteId = contribuyente.Id,
                    EstadoAnterior = cfdi.EstadoSat,
                    EstadoNuevo = nuevoEstado,
                    MetodoDeteccion = "Verificar vigencia"
                });
            }
            // The state is written on every pass, changed or not, and the CFDI's existing
            // FechaCancelacion is passed back unchanged.
            await repo.UpdateEstadoSatAsync(cfdi.Uuid, nuevoEstado, cfdi.FechaCancelacion);
        }
    }
}
