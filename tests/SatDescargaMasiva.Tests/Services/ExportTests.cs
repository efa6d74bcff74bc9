/*
 * Checks the Excel and CSV exporters on one sample CFDI. The Excel bytes are reopened with
 * ClosedXML to read the list sheet's header, values and date text, the withholding columns of the
 * report sheet, and the placeholder row of an empty export. The CSV bytes are decoded and split to
 * check that every field is quoted.
 */
using System.Text;
using ClosedXML.Excel;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Infrastructure.Exports;

namespace SatDescargaMasiva.Tests.Services;

public class ExportTests
{
    /// <summary>
    /// One record whose amounts all differ, so each asserted column can only match its own field,
    /// and whose emisor name contains a comma for the CSV test.
    /// </summary>
    private static readonly CfdiDescargado[] Cfdis =
    [
        new() { Uuid = "A1B2C3D4-0001-4A5B-8C9D-0E1F2A3B4C5D", RfcEmisor = "GOMJ750315AB2", NombreEmisor = "GOMEZ, JAVIER",
                RfcReceptor = "EPR800101AB1", Fecha = new DateTime(2026, 1, 15, 10, 30, 0), Total = 8580m, Subtotal = 9000m,
                Iva = 1440m, IvaRetenido = 960m, IsrRetenido = 900m, Moneda = "MXN" }
    ];

    [Fact]
    public void Excel_ListAndReport_ReadBackWithClosedXml()
    {
        IExcelExportService excel = new ExcelExportService();
        using (var list = new XLWorkbook(new MemoryStream(excel.Exportar(Cfdis))))
        {
            var sheet = list.Worksheet("CFDIs");
            Assert.Equal("UUID", sheet.Cell(1, 1).GetString());
            Assert.Equal(Cfdis[0].Uuid, sheet.Cell(2, 1).GetString());
            // Column 6 reads back as the date written yyyy-MM-dd HH:mm, without seconds.
            Assert.Equal("2026-01-15 10:30", sheet.Cell(2, 6).GetString());
            Assert.Equal(8580d, sheet.Cell(2, 7).GetDouble());
        }
        using (var report = new XLWorkbook(new MemoryStream(excel.ExportarReporte(Cfdis))))
        {
            var sheet = report.Worksheet("Reporte");
            // In the report sheet, column 7 holds IvaRetenido (960) and column 9 holds IsrRetenido
            // (900).
            Assert.Equal((960d, 900d), (sheet.Cell(2, 7).GetDouble(), sheet.Cell(2, 9).GetDouble()));
        }
        using var empty = new XLWorkbook(new MemoryStream(excel.Exportar([])));
        // An empty list still yields the sheet, with a message in the first data row instead of no
        // rows.
        Assert.Equal("No records found", empty.Worksheet("CFDIs").Cell(2, 1).GetString());
    }

    [Fact]
    public void Csv_QuotesEveryField_KeepingCommasInOneColumn()
    {
        // The UTF-8 byte order mark is trimmed, if present, so the header check starts at the
        // first quote.
        var text = Encoding.UTF8.GetString(new CsvExportService().Exportar(Cfdis)).TrimStart('\uFEFF');
        var lines = text.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith("\"UUID\",\"RFC Emisor\"", lines[0]);
        Assert.Contains("\"GOMEZ, JAVIER\"", lines[1]);
        // Splitting on the quote-comma-quote separator gives 11 fields, because the comma inside
        // the quoted name is not a separator.
        Assert.Equal(11, lines[1].Split("\",\"").Length);
    }
}
