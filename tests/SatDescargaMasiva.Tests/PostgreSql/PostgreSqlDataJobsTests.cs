/*
 * Runs one set of data jobs on PostgreSQL and on SQLite and requires both to give the same JSON,
 * then runs a bulk download on PostgreSQL. OnPostgreSqlAsync gives each test its own master
 * database and config file. It drops the per-RFC company database before the run, and drops both
 * databases after it. RunJobsAsync imports the sample CFDIs twice, searches, reads the reports and
 * the libro de IVA, updates rows, and takes a download request through SolicitudesAsync. It
 * serializes every result with DecimalValue, so amounts stored with and without decimals print the
 * same way. Because whole JSON strings are compared, any difference in values, order or paging
 * between the providers fails the test.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.Domain.Models;
using SatDescargaMasiva.Infrastructure.Persistence;
using SatDescargaMasiva.Infrastructure.Security;
using SatDescargaMasiva.Tests.Download;
using SatDescargaMasiva.Tests.TestSupport;

namespace SatDescargaMasiva.Tests.PostgreSql;

/// <summary>
/// The data jobs through the one registration method with the PostgreSQL provider, compared with
/// the same jobs on SQLite: add a company, import the sample CFDIs, search and update them, keep
/// download requests, and the reports and libro de IVA over them; and a bulk download.
/// </summary>
public class PostgreSqlDataJobsTests
{
    private const string CompanyDatabase = "SatCFDI_" + TestHost.Rfc; // as PostgreSqlConnectionFactory names it

    /// <summary>
    /// The PostgreSQL run comes first, and its host is disposed before the company database is
    /// checked; the SQLite run then produces the expected string.
    /// </summary>
    [Fact]
    public Task DataJobs_OnPostgreSql_GiveTheSameResultsAsOnSqlite() => OnPostgreSqlAsync("satdm_data", async store =>
    {
        string onPostgreSql;
        using (var pg = TestHost.FromConfig(store))
            onPostgreSql = await RunJobsAsync(pg);
        // The company database that the PostgreSQL factory names after the RFC must now exist,
        // with no error.
        Assert.Equal((true, null), await new PostgreSqlInitializer().CheckDatabaseExistsAsync(PgServer.ConnectionString(store, CompanyDatabase)));

        using var sqlite = await TestHost.CreateSqliteAsync();
        Assert.Equal(await RunJobsAsync(sqlite), onPostgreSql);

        var results = JsonNode.Parse(onPostgreSql)!;
        // These are spot checks on the JSON: three files come in on the first import and none on
        // the second, since all are duplicates. They also check the first quarter's IVA of
        // received CFDIs, and that the detailed report has two rows once one CFDI is cancelled.
        Assert.Equal(3, (int)results["importados"]!);
        Assert.Equal(0, (int)results["reimportados"]!);
        Assert.Equal(2880m, (decimal)results["trimestral"]!["Periodos"]![0]!["Iva"]!);
        Assert.Equal(2, results["sinCancelados"]!.AsArray().Count);
    });

    /// <summary>A bulk download against the stand-in SAT server, as DescargaMasivaTests runs it on SQLite.</summary>
    [Fact]
    public async Task BulkDownload_OnPostgreSql_CompletesStoresRowAndXml()
    {
        // The SAT server is started before any database is made for the test.
        await SatServerFixture.EnsureStartedAsync();
        await OnPostgreSqlAsync("satdm_dl", async store =>
        {
            using var host = TestHost.FromConfig(store);
            var company = await host.AddCompanyAsync();
            var service = host.Get<IDescargaMasivaService>();
            var periodo = DescargaMasivaTests.Periodo(10, "recibidas"); // a period no other test asks for

            var solicitud = await service.SolicitarDescargaAsync(company.Id, periodo);
            // ProcesarSolicitudAsync is awaited to its end here, so the stored state and message
            // can be checked right after it.
            await service.ProcesarSolicitudAsync(solicitud.Id);

            var stored = await DescargaMasivaTests.Solicitud(host, solicitud.Id);
            Assert.Equal(("completada", "Completada. 1 nuevos, 0 duplicados."), (stored.Estado, stored.MensajeError));
            // The received Ingreso's XML must be saved, and its row must be linked to this
            // request.
            var cfdi = await DescargaMasivaTests.AssertXmlSavedAsync(host, company, DescargaMasivaTests.Ingreso, "R");
            Assert.Equal(solicitud.Id, cfdi.SolicitudId);
            // The automatic Metadata request of the period ends before the databases are dropped.
            await DescargaMasivaTests.WaitForAsync(host, company, s => s.TipoSolicitudSat == "Metadata" && s.Estado == "completada");
            Assert.Equal("Vigente", (await DescargaMasivaTests.Cfdi(host, company, DescargaMasivaTests.Ingreso))!.EstadoSat);

            using var scope = host.Services.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<ISolicitudRepository>();
            // There must be one request with exactly this period and type, and one completed
            // period for the company.
            Assert.Equal(1, await repo.CountByCriterioExactoAsync(company.Id, periodo.FechaInicio, periodo.FechaFin, "recibidas"));
            Assert.Equal([(company.Id, periodo.FechaInicio, periodo.FechaFin)], await repo.GetCompletedPeriodsAsync(company.Id));
        });
    }

    /// <summary>
    /// A master database of its own, saved as the PostgreSQL configuration; it and the company
    /// database are dropped at the end.
    /// </summary>
    private static async Task OnPostgreSqlAsync(string prefix, Func<DbConfigStore, Task> run)
    {
        // A unique master database name and a temp folder hold this test's configuration, so the
        // tests do not share either.
        var master = PgServer.UniqueName(prefix);
        var folder = Directory.CreateTempSubdirectory("satdm-pg-").FullName;
        var store = new DbConfigStore(Path.Combine(folder, "dbconfig.json"));
        var initializer = new PostgreSqlInitializer();
        // The company database's name is fixed by the RFC, so each run must start without it.
        await PgServer.DropDatabasesAsync(CompanyDatabase); // left by an interrupted run
        try
        {
            var connectionString = PgServer.ConnectionString(store, master);
            // Creates the master database and its schema, then saves the provider and connection
            // string with a data folder inside the temp folder, as the wizard's Save does.
            await initializer.EnsureMasterDatabaseAsync(connectionString);
            await initializer.EnsureMasterSchemaAsync(connectionString);
            store.SaveConfig(connectionString, DbProviderType.PostgreSql, Path.Combine(folder, "data"));
            await run(store);
        }
        finally
        {
            // This runs even when the jobs fail, so neither database nor the folder outlives the
            // test.
            await PgServer.DropDatabasesAsync(master, CompanyDatabase);
            Directory.Delete(folder, true);
        }
    }

    private static async Task<string> RunJobsAsync(TestHost host)
    {
        var company = await host.AddCompanyAsync();
        using var scope = host.Services.CreateScope();
        var cfdis = scope.ServiceProvider.GetRequiredService<ICfdiRepository>();
        var reportes = scope.ServiceProvider.GetRequiredService<IReporteService>();
        var libroIva = scope.ServiceProvider.GetRequiredService<ILibroIvaService>();
        // Each job's result goes into one dictionary under a fixed key, and the indented JSON of
        // the whole dictionary is the value that both providers must match.
        var r = new Dictionary<string, object?>
        {
            ["importados"] = await host.ImportXmlsAsync(TestHost.DataPath("Cfdi")),
            ["reimportados"] = await host.ImportXmlsAsync(TestHost.DataPath("Cfdi"))
        };

        // Sets the company on every filter and projects each page to plain fields;
        // UltimaVerificacion becomes a flag so that its time does not enter the comparison.
        async Task<object> Search(CfdiSearchFilter filter)
        {
            filter.ContribuyenteId = company.Id;
            var page = await cfdis.SearchAsync(filter);
            return new { page.TotalCount, page.TotalPages, Items = page.Items.Select(c => new
            {
                c.Uuid, c.Bandeja, c.TipoCfdi, c.Fecha, c.RfcEmisor, c.NombreReceptor, c.Subtotal, c.Iva, c.Total,
                c.IvaRetenido, c.MetodoPago, c.EstadoSat, c.FechaCancelacion, Verificado = c.UltimaVerificacion.HasValue
            }) };
        }
        r["todos"] = await Search(new());
        r["pagina2"] = await Search(new() { Page = 2, PageSize = 2 });
        r["emisor"] = await Search(new() { RfcEmisor = "GOMJ750315AB2" });
        r["nombre"] = await Search(new() { NombreReceptor = "PEREZ", TipoCfdi = "N" });
        r["enero"] = await Search(new() { FechaDesde = new DateTime(2026, 1, 15), FechaHasta = new DateTime(2026, 1, 31) });
        // The taxes of one CFDI are sorted by type and then by tax, so their order does not depend
        // on the provider.
        r["impuestos"] = (await cfdis.GetByUuidAsync("A1B2C3D4-0001-4A5B-8C9D-0E1F2A3B4C5D", company.Id))!.Impuestos
            .OrderBy(i => i.Tipo).ThenBy(i => i.Impuesto).Select(i => new { i.Tipo, i.Impuesto, i.TasaOCuota, i.Base, i.Importe });

        // These are the 2026 reports: monthly, quarterly for received CFDIs, yearly from mid-2025,
        // issued against received, and the libro de IVA for January and for February.
        r["mensual"] = await reportes.GetTotalesMensualesAsync(2026, company.Id);
        r["trimestral"] = await reportes.GetTotalesTrimestralesAsync(2026, company.Id, "R");
        r["anual"] = await reportes.GetTotalesAnualesAsync(new DateTime(2025, 6, 1), new DateTime(2026, 12, 31), company.Id);
        var (emitidos, recibidos) = await reportes.GetTotalesDualesAsync(2026, company.Id);
        r["duales"] = new { emitidos, recibidos };
        r["libroIva01"] = await libroIva.GenerarAsync(2026, 1, "Todos", company.Id);
        r["libroIva02"] = await libroIva.GenerarAsync(2026, 2, "Todos", company.Id);

        // The raw UPDATEs: a SAT status (cancelled ones leave the reports) and a recalculated row
        // as the list saves it (the row from the search, without its taxes).
        await cfdis.UpdateEstadoSatAsync("A1B2C3D4-0003-4A5B-8C9D-0E1F2A3B4C5D", "Cancelado", new DateTime(2026, 2, 3, 9, 15, 0));
        // A Total of 9999.99 shows whether UpdateAsync writes the amount back on both providers.
        var recalculado = (await cfdis.SearchAsync(new() { ContribuyenteId = company.Id, Uuid = "A1B2C3D4-0001-4A5B-8C9D-0E1F2A3B4C5D" })).Items.Single();
        recalculado.Total = 9999.99m;
        await cfdis.UpdateAsync(recalculado);
        r["actualizados"] = await Search(new());
        // The detailed report is read with and without cancelled CFDIs, after one was cancelled
        // above.
        r["sinCancelados"] = await reportes.GetReporteDetalladoAsync(2026);
        r["conCancelados"] = await reportes.GetReporteDetalladoAsync(2026, incluirCancelados: true);

        r["solicitudes"] = await SolicitudesAsync(scope.ServiceProvider.GetRequiredService<ISolicitudRepository>(), company.Id);
        return JsonSerializer.Serialize(r, new JsonSerializerOptions { WriteIndented = true, Converters = { new DecimalValue() } });
    }

    /// <summary>A download request as DescargaMasivaService keeps it, and the queries over it.</summary>
    private static async Task<object> SolicitudesAsync(ISolicitudRepository repo, int contribuyenteId)
    {
        // Every request built here has the same company, type, kind and January period, so by its
        // criterion each one repeats the first.
        SolicitudDescarga Enero(string estado) => new()
        {
            ContribuyenteId = contribuyenteId, Tipo = "recibidas", TipoSolicitudSat = "CFDI", Estado = estado,
            FechaInicio = new DateTime(2026, 1, 1), FechaFin = new DateTime(2026, 1, 31, 23, 59, 59)
        };
        var enero = Enero("solicitando");
        await repo.AddAsync(enero);
        // The second add is caught instead of failing the test, and its message, or null if there
        // is none, becomes part of the compared result.
        var duplicada = await Record.ExceptionAsync(() => repo.AddAsync(Enero("pendiente")));
        enero.IdSolicitudSat = "4e1b2c3d-0001";
        enero.Estado = "en_progreso";
        await repo.UpdateAsync(enero);
        // These counts are taken while the request is in progress with a SAT id, before it is
        // marked completed.
        var pendientes = (await repo.GetPendientesVerificacionAsync(contribuyenteId)).Count;
        var exactas = await repo.CountByCriterioExactoAsync(contribuyenteId, enero.FechaInicio, enero.FechaFin, "recibidas");

        enero.Estado = "completada";
        enero.UltimaVerificacion = DateTime.UtcNow;
        await repo.UpdateAsync(enero);
        // A second completed request with the same period is added before the listing, and the
        // last request listed is deleted at the end.
        await repo.AddAsync(Enero("completada"));
        var todas = await repo.GetByContribuyenteIdAsync(contribuyenteId);
        return new
        {
            duplicada = duplicada?.Message, pendientes, exactas, todas = todas.Count,
            periodos = (await repo.GetCompletedPeriodsAsync(contribuyenteId)).Select(p => new { p.FechaInicio, p.FechaFin }),
            porIdSat = (await repo.GetBySatIdAsync("4e1b2c3d-0001"))?.Estado,
            completadas = (await repo.GetByEstadoAsync("completada")).Count,
            borrada = await repo.DeleteAsync(todas[^1].Id)
        };
    }

    /// <summary>Amounts by value: PostgreSQL's numeric(18,2) keeps two decimals, SQLite none.</summary>
    private sealed class DecimalValue : JsonConverter<decimal>
    {
        public override decimal Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => reader.GetDecimal();
        /// <summary>
        /// G29 prints a decimal without trailing zeros, so 580.00m from PostgreSQL and 580m from
        /// SQLite are both written as 580, and the raw write keeps the value a JSON number.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options) =>
            writer.WriteRawValue(value.ToString("G29", CultureInfo.InvariantCulture));
    }
}
