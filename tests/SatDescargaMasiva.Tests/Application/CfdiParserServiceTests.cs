/*
 * Tests CfdiParserService against sample XML files from the test data folder. Parsear turns one
 * CFDI into an entity with its tax rows. ParsearMetadata returns a fuller view with concepts,
 * payment and payroll complements. ParsearMultiples parses a batch and keeps the items that
 * succeed. Several tests load a sample into an XDocument, remove or rename nodes, and serialize it
 * again to reach cases the files don't hold. Failures are expected as CfdiParseException, carrying
 * either an inner exception or the name of the missing field.
 */
using System.Xml.Linq;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Exceptions;
using SatDescargaMasiva.Tests.TestSupport;

namespace SatDescargaMasiva.Tests.Application;

public class CfdiParserServiceTests
{
    /// <summary>
    /// XNamespace plus a local name builds the qualified names that later tests use to find and
    /// remove the root's direct children.
    /// </summary>
    private static readonly XNamespace Cfdi = "http://www.sat.gob.mx/cfd/4";
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own parser.
    /// </summary>
    private readonly CfdiParserService _parser = new();

    /// <summary>
    /// Internal and static so other test classes can read the same samples; it returns the raw text
    /// so a test can pass it unchanged or edit it first.
    /// </summary>
    internal static string Sample(string name) =>
        File.ReadAllText(TestHost.DataPath("Cfdi", name));

    [Fact]
    public async Task Parsear_ingreso_maps_fields_and_comprobante_level_taxes()
    {
        // Resolving the parser through the host's container checks the registered
        // ICfdiParserService rather than only the concrete class; the host is disposed when the
        // method ends.
        using var host = await TestHost.CreateSqliteAsync();

        var cfdi = host.Get<ICfdiParserService>().Parsear(Sample("ingreso.xml"));

        Assert.Equal("A1B2C3D4-0001-4A5B-8C9D-0E1F2A3B4C5D", cfdi.Uuid);
        Assert.Equal(("GOMJ750315AB2", "EPR800101AB1"), (cfdi.RfcEmisor, cfdi.RfcReceptor));
        Assert.Equal("EMPRESA DE PRUEBA SA DE CV", cfdi.NombreReceptor);
        Assert.Equal(("I", "Ingreso", "4.0"), (cfdi.TipoCfdi, cfdi.EfectoComprobante, cfdi.VersionCfdi));
        Assert.Equal(("PPD", "99", "G03", "MXN"), (cfdi.MetodoPago, cfdi.FormaPago, cfdi.UsoCFDI, cfdi.Moneda));
        Assert.Equal(("612", "601"), (cfdi.RegimenFiscalEmisor, cfdi.RegimenFiscalReceptor));
        Assert.Equal(new DateTime(2026, 1, 15, 10, 30, 0), cfdi.Fecha);
        // Total 8580 = subtotal 9000 + IVA 1440 − ISR retained 900 − IVA retained 960.
        Assert.Equal((9000m, 8580m, 1440m), (cfdi.Subtotal, cfdi.Total, cfdi.Iva));
        Assert.Equal((900m, 960m), (cfdi.IsrRetenido, cfdi.IvaRetenido));

        // Only the comprobante-level block is mapped, not the concept lines it summarizes.
        Assert.Equal(3, cfdi.Impuestos.Count);
        // Single with a predicate fails unless exactly one transfer exists, so the three rows are
        // one transfer plus two retentions.
        var iva = Assert.Single(cfdi.Impuestos, i => i.Tipo == "Traslado");
        // Importe 1440 is the rate 0.16 applied to the base 9000.
        Assert.Equal(("002", "Tasa", 0.16m, 9000m, 1440m), (iva.Impuesto, iva.TipoFactor, iva.TasaOCuota, iva.Base, iva.Importe));
        // Sequence equality compares items by position, so the ISR retention (900) must come
        // before the IVA retention (960).
        Assert.Equal([900m, 960m], cfdi.Impuestos.Where(i => i.Tipo == "Retencion").Select(i => i.Importe));
        // Every tax row must already carry its parent's Id before anything is saved.
        Assert.All(cfdi.Impuestos, i => Assert.Equal(cfdi.Id, i.CfdiDescargadoId));
    }

    [Fact]
    public void ParsearMetadata_ingreso_keeps_conceptos_with_their_taxes()
    {
        var meta = _parser.ParsearMetadata(Sample("ingreso.xml"));

        Assert.Equal(2, meta.Conceptos.Count);
        var c = meta.Conceptos[1];
        // Importe 3000 = Cantidad 2 × ValorUnitario 1500; index 1 assumes the concepts keep their
        // document order.
        Assert.Equal(("84111500", 2m, 1500m, 3000m, "02"), (c.ClaveProdServ, c.Cantidad, c.ValorUnitario, c.Importe, c.ObjetoImp));
        // 480 is 16% of the concept's 3000.
        Assert.Equal(480m, Assert.Single(c.Traslados).Importe);
        Assert.Equal([300m, 320m], c.Retenciones.Select(r => r.Importe));
        // Complements are listed by local element name, and the stamp is the only complement here.
        Assert.Equal(["TimbreFiscalDigital"], meta.Complementos);
    }

    [Fact]
    public void Without_comprobante_Impuestos_the_concept_taxes_are_summed_and_mapped()
    {
        var doc = XDocument.Parse(Sample("ingreso.xml"));
        // Removing the root-level Impuestos forces the parser to fall back on the per-concept
        // taxes; the null-forgiving operator assumes the sample has that block.
        doc.Root!.Element(Cfdi + "Impuestos")!.Remove();

        var cfdi = _parser.Parsear(doc.ToString());

        // The totals match the summary-block case because the concept taxes add up to the same
        // amounts.
        Assert.Equal((1440m, 900m, 960m), (cfdi.Iva, cfdi.IsrRetenido, cfdi.IvaRetenido));
        // Concept taxes stay as separate rows instead of being merged by type, so there are six
        // rows where the summary block gave three.
        Assert.Equal(6, cfdi.Impuestos.Count);
        // The second concept's 480 means the first concept's transfers must add up to 960.
        Assert.Equal(1440m, cfdi.Impuestos.Where(i => i.Tipo == "Traslado").Sum(i => i.Importe));
    }

    [Fact]
    public void Pago_reads_payment_and_related_document_with_its_taxes()
    {
        var meta = _parser.ParsearMetadata(Sample("pago.xml"));

        // A payment CFDI has Total 0 and currency XXX; its amounts live in the payment complement.
        Assert.Equal(("P", "Pago", "XXX", 0m), (meta.Tipo, meta.EfectoComprobante, meta.Moneda, meta.Total));
        // A payment's IVA is the sum of its TrasladoDR IVA.
        Assert.Equal(1440m, meta.Iva);
        // The payment total equals the ingreso sample's total, so it settles that invoice in one
        // payment.
        Assert.Equal(8580m, meta.PagoInfo!.MontoTotalPagos);
        var pago = Assert.Single(meta.PagoInfo.Pagos);
        Assert.Equal((new DateTime(2026, 2, 10, 12, 0, 0), "03", 8580m, "SPEI0210"),
            (pago.FechaPago, pago.FormaDePagoP, pago.Monto, pago.NumOperacion));
        var dr = Assert.Single(pago.DoctosRelacionados);
        // IdDocumento is the ingreso sample's UUID, and NumParcialidad is parsed as an int.
        Assert.Equal(("A1B2C3D4-0001-4A5B-8C9D-0E1F2A3B4C5D", "H", "101", 1), (dr.IdDocumento, dr.Serie, dr.Folio, dr.NumParcialidad));
        // ImpSaldoInsoluto 0 = ImpSaldoAnt 8580 − ImpPagado 8580.
        Assert.Equal((8580m, 8580m, 0m), (dr.ImpSaldoAnt, dr.ImpPagado, dr.ImpSaldoInsoluto));
        Assert.Equal((9000m, 1440m, 960m, 900m), (dr.Subtotal, dr.IvaTrasladado, dr.IvaRetenido, dr.IsrRetenido));
    }

    [Fact]
    public void Nomina_reads_employee_and_detail_lines()
    {
        var meta = _parser.ParsearMetadata(Sample("nomina.xml"));

        // Total 9950 = subtotal 12000 − total deductions 2050.
        Assert.Equal(("N", "Nómina", 12000m, 9950m), (meta.Tipo, meta.EfectoComprobante, meta.Subtotal, meta.Total));
        var n = meta.NominaInfo!;
        Assert.Equal(("O", 15m, 12000m, 2050m), (n.TipoNomina, n.NumDiasPagados, n.TotalPercepciones, n.TotalDeducciones));
        Assert.Equal(("Y5412345106", "0042", "PERJ850612HDFRMN09", "P308W"), (n.RegistroPatronal, n.NumEmpleado, n.CurpReceptor, n.Antiguedad));
        Assert.Equal((840m, "04", "CMX"), (n.SalarioDiarioIntegrado, n.PeriodicidadPago, n.ClaveEntFed));
        var p = Assert.Single(n.Percepciones);
        Assert.Equal(("001", 12000m, 0m), (p.Tipo, p.ImporteGravado, p.ImporteExento));
        // The deductions 1750 + 300 add up to TotalDeducciones 2050 and are expected in document
        // order.
        Assert.Equal([("002", 1750m), ("001", 300m)], n.Deducciones.Select(d => (d.Tipo, d.ImporteGravado)));
    }

    [Fact]
    public void Complement_namespace_is_found_on_the_root_in_lowercase_or_on_the_node()
    {
        // Editing the namespace string changes the root's payroll declaration, and the complement
        // must still be found.
        var nomina = _parser.ParsearMetadata(Sample("nomina.xml").Replace("mx/nomina12\"", "mx/nomina\""));
        Assert.Single(nomina.NominaInfo!.Percepciones);

        // Pagos 1.0 declared on the complement node rather than the root.
        XNamespace pagos10 = "http://www.sat.gob.mx/Pagos";
        var doc = XDocument.Parse(Sample("pago.xml"));
        // Moves every element in the Pagos20 namespace into the Pagos 1.0 namespace while keeping
        // its local name.
        foreach (var e in doc.Descendants().Where(e => e.Name.NamespaceName.EndsWith("Pagos20")))
            e.Name = pagos10 + e.Name.LocalName;
        // Single requires exactly one renamed Pagos node; the first namespace declaration on it is
        // removed before the document is serialized.
        doc.Descendants(pagos10 + "Pagos").Single().Attributes().First(a => a.IsNamespaceDeclaration).Remove();
        var pago = Assert.Single(_parser.ParsearMetadata(doc.ToString()).PagoInfo!.Pagos);
        Assert.Single(pago.DoctosRelacionados);
    }

    [Fact]
    public void Malformed_or_unstamped_xml_throws_CfdiParseException()
    {
        // The inner exception carries the underlying XML error.
        var ex = Assert.Throws<CfdiParseException>(() => _parser.Parsear(Sample("malformado.xml")));
        Assert.NotNull(ex.InnerException);
        // Whitespace-only input is also rejected.
        Assert.Throws<CfdiParseException>(() => _parser.Parsear("  "));

        var doc = XDocument.Parse(Sample("ingreso.xml"));
        // Without Complemento there is no stamp to read the UUID from, and MissingField names the
        // missing field.
        doc.Root!.Element(Cfdi + "Complemento")!.Remove();
        Assert.Equal("UUID", Assert.Throws<CfdiParseException>(() => _parser.Parsear(doc.ToString())).MissingField);
    }

    [Fact]
    public void ParsearMultiples_skips_bad_items_and_fails_only_when_none_parse()
    {
        var bad = Sample("malformado.xml");

        // The malformed item is skipped, and the single result is the payroll sample, whose UUID
        // is asserted.
        var ok = _parser.ParsearMultiples([bad, Sample("nomina.xml")]);
        Assert.Equal("A1B2C3D4-0003-4A5B-8C9D-0E1F2A3B4C5D", Assert.Single(ok).Uuid);

        // When no item parses, one exception is thrown, and its message labels failed items by
        // position, as the "#1:" check shows.
        var ex = Assert.Throws<CfdiParseException>(() => _parser.ParsearMultiples([bad, bad]));
        Assert.Contains("#1:", ex.Message);
    }
}
