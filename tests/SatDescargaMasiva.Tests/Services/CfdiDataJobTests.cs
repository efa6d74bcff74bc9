/*
 * Runs the repository, report, IVA book, Excel and XML viewer jobs against a SQLite host with one
 * company, whose sample ingreso, pago and nómina XMLs are imported from Data/Cfdi. Most tests
 * start from CompanyWithSamplesAsync and read rows through an ICfdiRepository taken from a freshly
 * created scope. The recalculation test loads a row's XML through IXmlFileStore, reparses it and
 * writes the amounts back. The IVA book test derives its own February CFDIs by text replacement
 * and encrypts the pago file. The viewer test drives VisorXmlViewModel over plain, encrypted,
 * missing and altered files.
 */
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.Tests.TestSupport;

namespace SatDescargaMasiva.Tests.Services;

/// <summary>
/// The CFDI data jobs of the list, report and libro de IVA views on a SQLite company.
/// </summary>
public class CfdiDataJobTests
{
    /// <summary>
    /// The three UUIDs differ only in the second group, and the IVA book test rewrites that group
    /// to 0011 and 0012 to derive new UUIDs from the ingreso.
    /// </summary>
    private const string Ingreso = "A1B2C3D4-0001-4A5B-8C9D-0E1F2A3B4C5D";
    private const string Pago = "A1B2C3D4-0002-4A5B-8C9D-0E1F2A3B4C5D";
    private const string Nomina = "A1B2C3D4-0003-4A5B-8C9D-0E1F2A3B4C5D";

    /// <summary>
    /// Asserting exactly three imports gives every caller the same three rows; the caller owns and
    /// disposes the returned host.
    /// </summary>
    private static async Task<TestHost> CompanyWithSamplesAsync()
    {
        var host = await TestHost.CreateSqliteAsync();
        await host.AddCompanyAsync();
        Assert.Equal(3, await host.ImportXmlsAsync(TestHost.DataPath("Cfdi")));
        return host;
    }

    /// <summary>
    /// The scope is disposed once the search completes, so the returned entities outlive the scope
    /// that loaded them.
    /// </summary>
    private static async Task<PagedResult<Domain.Entities.CfdiDescargado>> SearchAsync(TestHost host, CfdiSearchFilter filter)
    {
        using var scope = host.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<ICfdiRepository>().SearchAsync(filter);
    }

    [Fact]
    public async Task ImportedXmls_AreFoundByEachFilter_AndPaged()
    {
        using var host = await CompanyWithSamplesAsync();
        var id = host.Get<WPF.Services.IRfcSessionService>().ContribuyenteId;
        Assert.Equal(0, await host.ImportXmlsAsync(TestHost.DataPath("Cfdi"))); // duplicates skipped

        var all = await SearchAsync(host, new CfdiSearchFilter { ContribuyenteId = id });
        Assert.Equal(3, all.TotalCount);
        // Each imported row points at a copy under the host's data folder, not at the file in the
        // source folder.
        Assert.All(all.Items, c => Assert.True(File.Exists(c.RutaXml) && c.RutaXml!.StartsWith(host.DataFolder)));
        // Bandeja is set per row at import, and the samples cover both "R" and "E".
        Assert.Equal("R", all.Items.Single(c => c.Uuid == Ingreso).Bandeja);
        Assert.Equal("E", all.Items.Single(c => c.Uuid == Nomina).Bandeja);

        // Each filter narrows the three rows: two were issued by this RFC, and the type "P"
        // isolates the pago.
        Assert.Equal(2, (await SearchAsync(host, new CfdiSearchFilter { ContribuyenteId = id, RfcEmisor = "GOMJ750315AB2" })).TotalCount);
        Assert.Equal(Nomina, (await SearchAsync(host, new CfdiSearchFilter { ContribuyenteId = id, RfcReceptor = "PERJ850612KL7" })).Items.Single().Uuid);
        Assert.Equal(2, (await SearchAsync(host, new CfdiSearchFilter { ContribuyenteId = id, NombreReceptor = "PRUEBA" })).TotalCount);
        Assert.Equal(Pago, (await SearchAsync(host, new CfdiSearchFilter { ContribuyenteId = id, TipoCfdi = "P" })).Items.Single().Uuid);
        Assert.Equal(Ingreso, (await SearchAsync(host, new CfdiSearchFilter { ContribuyenteId = id, Uuid = Ingreso })).Items.Single().Uuid);
        // FechaHasta counts its whole day.
        var january = await SearchAsync(host, new CfdiSearchFilter
            { ContribuyenteId = id, FechaDesde = new DateTime(2026, 1, 15), FechaHasta = new DateTime(2026, 1, 31) });
        // The pago falls outside 15–31 January, and the nómina is listed ahead of the ingreso.
        Assert.Equal([Nomina, Ingreso], january.Items.Select(c => c.Uuid));
        // Another contribuyente's id sees none of the rows, so every search is limited to its
        // company.
        Assert.Equal(0, (await SearchAsync(host, new CfdiSearchFilter { ContribuyenteId = id + 1 })).TotalCount);

        var page2 = await SearchAsync(host, new CfdiSearchFilter { ContribuyenteId = id, PageSize = 2, Page = 2 });
        // Three rows in pages of two give two pages, and page 2 holds the one remaining row.
        Assert.Equal((3, 2, 1), (page2.TotalCount, page2.TotalPages, page2.Items.Count));
        Assert.Equal(Ingreso, page2.Items.Single().Uuid); // newest first
    }

    [Fact]
    public async Task Recalcular_RestoresTheRowFromItsXml()
    {
        using var host = await CompanyWithSamplesAsync();
        var id = host.Get<WPF.Services.IRfcSessionService>().ContribuyenteId;
        using var scope = host.Services.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<ICfdiRepository>();
        // The amounts are corrupted and saved, so the values asserted at the end can only come
        // from reparsing the XML.
        var row = (await repo.GetByUuidAsync(Ingreso, id!.Value))!;
        row.Impuestos.Clear();
        row.Total = 1; row.Iva = 0;
        await repo.UpdateAsync(row);

        // As RecalcularAsync / RepararTodosAsync on a row of the search: read the XML, parse,
        // copy the amounts, update.
        row = (await repo.SearchAsync(new CfdiSearchFilter { ContribuyenteId = id, Uuid = Ingreso })).Items.Single();
        Assert.Equal(1, row.Total);
        Assert.True(host.Get<IXmlFileStore>().TryLoadDecrypted(row.RutaXml!, out var xml, out _));
        var parsed = host.Get<ICfdiParserService>().Parsear(xml);
        // Only these four amounts are copied back; the cleared Impuestos collection is not
        // rebuilt.
        row.Total = parsed.Total; row.Subtotal = parsed.Subtotal; row.Iva = parsed.Iva; row.IvaRetenido = parsed.IvaRetenido;
        await repo.UpdateAsync(row);

        var stored = (await repo.GetByUuidAsync(Ingreso, id.Value))!;
        Assert.Equal((8580.00m, 9000.00m, 1440.00m, 960.00m), (stored.Total, stored.Subtotal, stored.Iva, stored.IvaRetenido));
    }

    [Fact]
    public async Task Reports_MonthlyQuarterlyYearlyAndDual_WithAndWithoutCancelled()
    {
        using var host = await CompanyWithSamplesAsync();
        using var scope = host.Services.CreateScope();
        // The nómina is cancelled and the other two are Vigente without a cancellation date, which
        // gives the reports something to include or leave out.
        await scope.ServiceProvider.GetRequiredService<ICfdiRepository>().UpdateEstadoSatAsync(Nomina, "Cancelado", new DateTime(2026, 2, 1));
        foreach (var uuid in new[] { Ingreso, Pago })
            await scope.ServiceProvider.GetRequiredService<ICfdiRepository>().UpdateEstadoSatAsync(uuid, "Vigente", null);
        var reportes = scope.ServiceProvider.GetRequiredService<IReporteService>();

        var monthly = await reportes.GetTotalesMensualesAsync(2026);
        Assert.Equal(12, monthly.Periodos.Count);
        // January without cancelled CFDIs holds only the ingreso.
        Assert.Equal((1, 8580.00m), (monthly.Periodos[0].Cantidad, monthly.Periodos[0].Total)); // nómina cancelled
        var withCancelled = await reportes.GetTotalesMensualesAsync(2026, incluirCancelados: true);
        // Including the cancelled nómina adds one CFDI and 18530.00 − 8580.00 = 9950.00 to
        // January.
        Assert.Equal((2, 18530.00m), (withCancelled.Periodos[0].Cantidad, withCancelled.Periodos[0].Total));

        var quarterly = await reportes.GetTotalesTrimestralesAsync(2026, incluirCancelados: true);
        // Each quarter is keyed by its last month.
        Assert.Equal([3, 6, 9, 12], quarterly.Periodos.Select(p => p.Mes));
        // The pago also falls in the first quarter, so the quarter counts all three.
        Assert.Equal(3, quarterly.Periodos[0].Cantidad);

        var yearly = await reportes.GetTotalesAnualesAsync(new DateTime(2025, 6, 1), new DateTime(2026, 12, 31));
        // 2025 is listed with zero CFDIs, and 2026 counts two because cancelled ones are left out
        // by default.
        Assert.Equal([(2025, 0), (2026, 2)], yearly.Periodos.Select(p => (p.Anio, p.Cantidad)));

        var (emitidos, recibidos) = await reportes.GetTotalesDualesAsync(2026, incluirCancelados: true);
        // The dual report splits the year's CFDIs into those the company issued and those it
        // received, each with its own periods.
        Assert.Equal(12000.00m, emitidos.Periodos.Sum(p => p.Subtotal));
        Assert.Equal(2, recibidos.Periodos.Sum(p => p.Cantidad));
    }

    [Fact]
    public async Task LibroIva_ForAMonth_WithIngresoEgresoAndEncryptedPago_ThenExcel()
    {
        using var host = await TestHost.CreateSqliteAsync();
        await host.AddCompanyAsync();
        // Source folder for three February CFDIs derived from the ingreso sample plus an unchanged
        // copy of the pago.
        var source = Directory.CreateTempSubdirectory("satdm-libro-").FullName;
        var ingreso = await File.ReadAllTextAsync(TestHost.DataPath("Cfdi", "ingreso.xml"));
        // February: an ingreso issued by the company (PUE) and a credit note it received.
        await File.WriteAllTextAsync(Path.Combine(source, "emitido.xml"), ingreso
            .Replace("0001-4A5B", "0011-4A5B").Replace("2026-01-15", "2026-02-05").Replace("\"PPD\"", "\"PUE\"")
            .Replace("GOMJ750315AB2", "XXXX").Replace("Rfc=\"EPR800101AB1\"", "Rfc=\"GOMJ750315AB2\"").Replace("XXXX", "EPR800101AB1"));
        // The RFCs are left as in the sample, and only the UUID, date, payment method and type (E)
        // change.
        await File.WriteAllTextAsync(Path.Combine(source, "egreso.xml"), ingreso
            .Replace("0001-4A5B", "0012-4A5B").Replace("2026-01-15", "2026-02-06").Replace("\"PPD\"", "\"PUE\"")
            .Replace("TipoDeComprobante=\"I\"", "TipoDeComprobante=\"E\""));
        File.Copy(TestHost.DataPath("Cfdi", "pago.xml"), Path.Combine(source, "pago.xml"));
        Assert.Equal(3, await host.ImportXmlsAsync(source));

        // The pago's XML as the bulk download stores it: encrypted.
        using var scope = host.Services.CreateScope();
        var pago = (await scope.ServiceProvider.GetRequiredService<ICfdiRepository>().GetByUuidAsync(Pago, host.Get<WPF.Services.IRfcSessionService>().ContribuyenteId!.Value))!;
        // The stored pago file is overwritten with its encrypted form, so the IVA book must
        // decrypt it to read the payment complement.
        host.Get<IXmlFileStore>().SaveEncrypted(pago.RutaXml!, await File.ReadAllTextAsync(TestHost.DataPath("Cfdi", "pago.xml")));

        var report = await scope.ServiceProvider.GetRequiredService<ILibroIvaService>().GenerarAsync(2026, 2, "Todos", pago.ContribuyenteId);
        // Only the issued ingreso's 1440.00 IVA counts as transferred.
        Assert.Equal(1440.00m, report.Resumen.TotalTrasladado);
        Assert.Equal(0m, report.Resumen.TotalAcreditable); // the credit note (-1440) and the pago (+1440)
        Assert.Equal(3, report.Resumen.TotalCfdIs);
        var complemento = Assert.Single(report.ComplementosPago);
        // The complement still refers to the original January ingreso by its UUID, not to the
        // derived February copies.
        Assert.Equal((Ingreso, 8580.00m, 1440.00m), (complemento.IdDocumento, complemento.ImportePagado, complemento.IvaTrasladado));

        // The title passed to the export must appear in some used cell of the workbook.
        var bytes = host.Get<IExcelExportService>().ExportarLibroIva(report, "Libro IVA febrero 2026");
        using var workbook = new XLWorkbook(new MemoryStream(bytes));
        Assert.Contains(workbook.Worksheets.SelectMany(w => w.CellsUsed()), c => c.GetString().Contains("Libro IVA febrero 2026"));
    }

    [Fact]
    public async Task VisorXml_ShowsTheSelectedRowsXml_OrItsError()
    {
        using var host = await CompanyWithSamplesAsync();
        var id = host.Get<WPF.Services.IRfcSessionService>().ContribuyenteId;
        var row = (await SearchAsync(host, new CfdiSearchFilter { ContribuyenteId = id, Uuid = Nomina })).Items.Single();
        var store = host.Get<IXmlFileStore>();
        // The view model is built over the same store the host uses, so it reads whatever the test
        // has just written.
        var visor = new WPF.ViewModels.VisorXmlViewModel(store);

        // The helper also checks that an error and loaded content never occur together, then
        // returns whichever one is present.
        string Cargar(string ruta)
        {
            visor.SetRutaXml(ruta, row.Uuid);
            visor.CargarCommand.Execute(null);
            Assert.Equal(visor.HasError, visor.ContenidoXml.Length == 0);
            return visor.HasError ? visor.MensajeError : visor.ContenidoXml;
        }

        var xml = await File.ReadAllTextAsync(TestHost.DataPath("Cfdi", "nomina.xml"));
        // The imported copy is plain text, and loading it drops the source's leading byte order
        // mark.
        Assert.Equal(xml.TrimStart('\uFEFF'), store.LoadDecrypted(row.RutaXml!));
        Assert.Contains(Nomina, Cargar(row.RutaXml!)); // imported: plain, as DescargarFaltantes writes too
        store.SaveEncrypted(row.RutaXml!, xml);
        Assert.DoesNotContain("Comprobante", await File.ReadAllTextAsync(row.RutaXml!)); // stored as a download stores it
        // After encryption, decrypting returns the string exactly as it was saved.
        Assert.Equal(xml, store.LoadDecrypted(row.RutaXml!));
        Assert.Contains(Nomina, Cargar(row.RutaXml!));
        // An empty path and a missing file each produce their own message.
        Assert.StartsWith("No hay un CFDI seleccionado", Cargar(string.Empty));
        Assert.StartsWith("XML file not found", Cargar(Path.Combine(host.Folder, "no-existe.xml")));

        // Same header, another key's ciphertext: the view model's CryptographicException message.
        var bytes = await File.ReadAllBytesAsync(row.RutaXml!);
        // Flipping every bit of the last byte keeps the header, so the file still looks encrypted
        // but can no longer be decrypted.
        bytes[^1] ^= 0xFF;
        var foreign = Path.Combine(host.Folder, "ajeno.xml");
        await File.WriteAllBytesAsync(foreign, bytes);
        Assert.Contains("no se puede descifrar", Cargar(foreign));
        // The Try form reports the failure through its out error instead of throwing.
        Assert.False(store.TryLoadDecrypted(foreign, out _, out var error)); // Ver XML and Recalcular's path
        Assert.Contains("descifrar", error);
    }
}
