/*
 * Generates a PDF from the sample CFDI 4.0 XML through the service taken from a SQLite test host,
 * then reopens the bytes with PdfPig and checks that the page text carries the UUID passed in,
 * both RFCs, the formatted total and values read from the XML.
 */
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Tests.TestSupport;
using UglyToad.PdfPig;

namespace SatDescargaMasiva.Tests.Pdf;

public class PdfRepresentacionServiceTests
{
    [Fact]
    public async Task GenerarPdf_WritesAPdfHoldingTheInvoiceData()
    {
        using var host = await TestHost.CreateSqliteAsync();
        var xml = await File.ReadAllTextAsync(TestHost.DataPath("Pdf", "cfdi40.xml"));

        var pdf = host.Get<IPdfRepresentacionService>().GenerarPdf(xml, "6F1C2A3B-4D5E-4F60-8A9B-0C1D2E3F4A5B");

        // A wrong header fails here, before PdfPig tries to parse the bytes.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        using var document = PdfDocument.Open(pdf);
        // The text of every page is joined, so each assertion holds whichever page the value lands
        // on.
        var text = string.Join("\n", document.GetPages().Select(p => p.Text));
        Assert.Contains("6F1C2A3B-4D5E-4F60-8A9B-0C1D2E3F4A5B", text);
        Assert.Contains("EPR800101AB1", text);
        Assert.Contains("CACX7605101P8", text);
        Assert.Contains("$ 580.00", text);
        // The concept's customs document and property account, and the TFD's original chain built from its attributes.
        Assert.Contains("5001234", text);
        Assert.Contains("9876543210", text);
        Assert.Contains("||1.1|6F1C2A3B-4D5E-4F60-8A9B-0C1D2E3F4A5B|2025-03-14T10:21:00|SPR190613I52|U2VsbG9EZVBydWViYQ==|30001000000500003456||", text);
    }
}
