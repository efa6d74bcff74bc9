/*
 * Checks company registration on a fresh SQLite host. Adding a company creates a database file
 * under a folder named for its RFC, and a second add with the same RFC throws. A lookup by RFC
 * returns the stored name, and after deletion no active record keeps that id.
 */
using Microsoft.Extensions.DependencyInjection;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.Domain.Models;
using SatDescargaMasiva.Tests.TestSupport;

namespace SatDescargaMasiva.Tests.Services;

public class CompanySetupTests
{
    [Fact]
    public async Task AddCompany_CreatesItsDatabase_RejectsDuplicateRfc_AndSoftDeletes()
    {
        using var host = await TestHost.CreateSqliteAsync();
        var company = await host.AddCompanyAsync();

        Assert.True(File.Exists(Path.Combine(host.DataFolder, TestHost.Rfc, "data.db")));

        // The duplicate insert runs in its own scope, apart from the scope the later lookup and
        // delete use.
        using (var duplicateScope = host.Services.CreateScope())
            await Assert.ThrowsAnyAsync<Exception>(() => duplicateScope.ServiceProvider.GetRequiredService<IContribuyenteRepository>()
                .AddAsync(new Contribuyente { Rfc = TestHost.Rfc, Nombre = "OTRA", MetodoAutenticacion = MetodoAutenticacion.Ciec }));

        using var scope = host.Services.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IContribuyenteRepository>();
        Assert.Equal(TestHost.Nombre, (await repo.GetByRfcAsync(TestHost.Rfc))!.Nombre);

        await repo.DeleteAsync(company.Id);
        // The assertion still passes if the deleted row is returned, as long as it is inactive, so
        // it covers a soft delete as well as a removal.
        Assert.DoesNotContain(await repo.GetAllAsync(), c => c.Id == company.Id && c.Activo);
    }
}
