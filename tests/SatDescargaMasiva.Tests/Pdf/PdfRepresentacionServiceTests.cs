/*
 * Generates the PDF for a sample CFDI 4.0 and checks it in two ways: its first four bytes are the
 * %PDF header, and PdfPig's text holds the UUID passed in, both RFCs and the total written as
 * currency.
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

        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        using var document = PdfDocument.Open(pdf);
        // The pages are joined with newlines so that each assertion searches the whole document.
        var text = string.Join("\n", document.GetPages().Select(p => p.Text));
        Assert.Contains("6F1C2A3B-4D5E-4F60-8A9B-0C1D2E3F4A5B", text);
        Assert.Contains("EPR800101AB1", text);
        Assert.Contains("CACX7605101P8", text);
        Assert.Contains("$ 580.00", text);
    }
}
