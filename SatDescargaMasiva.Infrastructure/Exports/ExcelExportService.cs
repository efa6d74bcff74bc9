/*
 * Builds .xlsx workbooks with ClosedXML and returns their bytes. Two methods put a list of
 * downloaded CFDI records on one sheet each. Each sheet has a bold header row from a static title
 * array and one row per record, or an italic placeholder merged across the header width when the
 * list is empty. The third method lays out a precomputed IVA ledger report on four sheets: a
 * summary, a combined CFDI detail, payment complements with SUM totals, and a per-rate breakdown.
 * Each method creates and disposes its own workbook and memory stream, after copying the saved
 * bytes out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Infrastructure.Exports;

public class ExcelExportService : IExcelExportService, IExportService
{
    /// <summary>
    /// Eleven titles, in the order Exportar fills columns 1 to 11; its placeholder merge also takes
    /// its width from this length.
    /// </summary>
    private static readonly string[] ColumnHeaders = new[] { "UUID", "RFC Emisor", "Nombre Emisor", "RFC Receptor", "Nombre Receptor", "Fecha", "Total", "Subtotal", "IVA", "Moneda", "FormaPago" };
    /// <summary>
    /// Nine titles, matching the columns 1 to 9 that ExportarReporte fills.
    /// </summary>
    private static readonly string[] ReportColumnHeaders = new[] { "UUID", "RFC Emisor", "RFC Receptor", "Fecha", "Total", "Subtotal", "IVA Retenido", "IEPS", "ISR Retenido" };

    /// <summary>
    /// ClosedXML cells are 1-based and row 1 holds the headers, so the record at index i lands on
    /// row i + 2.
    /// </summary>
    public byte[] Exportar(IReadOnlyList<CfdiDescargado> cfdIs)
    {
        using var workbook = new ClosedXML.Excel.XLWorkbook();
        var worksheet = workbook.Worksheets.Add("CFDIs");

        // Headers
        for (int i = 0; i < ColumnHeaders.Length; i++)
        {
            worksheet.Cell(1, i + 1).Value = ColumnHeaders[i];
            worksheet.Cell(1, i + 1).Style.Font.Bold = true;
        }

        // Data rows
        if (cfdIs.Count == 0)
        {
            // With no records, row 2 holds italic text merged across all eleven header columns
            // instead of data.
            worksheet.Cell(2, 1).Value = "No records found";
            worksheet.Cell(2, 1).Style.Font.Italic = true;
            worksheet.Range(2, 1, 2, ColumnHeaders.Length).Merge();
        }
        else
        {
            for (int i = 0; i < cfdIs.Count; i++)
            {
                var cfdi = cfdIs[i];
                worksheet.Cell(i + 2, 1).Value = cfdi.Uuid;
                worksheet.Cell(i + 2, 2).Value = cfdi.RfcEmisor ?? string.Empty;
                worksheet.Cell(i + 2, 3).Value = cfdi.NombreEmisor ?? string.Empty;
                worksheet.Cell(i + 2, 4).Value = cfdi.RfcReceptor ?? string.Empty;
                worksheet.Cell(i + 2, 5).Value = cfdi.NombreReceptor ?? string.Empty;
                worksheet.Cell(i + 2, 6).Value = cfdi.Fecha?.ToString("yyyy-MM-dd HH:mm") ?? string.Empty;
                // Amounts are cast to double so Excel stores numbers rather than text, and a null
                // amount becomes 0; the date column stays a formatted string.
                worksheet.Cell(i + 2, 7).Value = (double)(cfdi.Total ?? 0);
                worksheet.Cell(i + 2, 8).Value = (double)(cfdi.Subtotal ?? 0);
                worksheet.Cell(i + 2, 9).Value = (double)(cfdi.Iva ?? 0);
                worksheet.Cell(i + 2, 10).Value = cfdi.Moneda;
                worksheet.Cell(i + 2, 11).Value = cfdi.FormaPago ?? string.Empty;
            }
        }

        // Column widths are fitted only after every cell, including a merged placeholder, has been
        // filled.
        worksheet.Columns().AdjustToContents();

        using var ms = new MemoryStream();
        // SaveAs writes the whole workbook package into the stream, which ToArray then copies out
        // before both are disposed.
        workbook.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Same layout as Exportar, but narrower: names, Moneda and FormaPago are left out, and IVA
    /// Retenido, IEPS and ISR Retenido follow Subtotal, with nulls again written as 0.
    /// </summary>
    public byte[] ExportarReporte(IReadOnlyList<SatDescargaMasiva.Domain.Entities.CfdiDescargado> items)
    {
        using var workbook = new ClosedXML.Excel.XLWorkbook();
        var worksheet = workbook.Worksheets.Add("Reporte");

        for (int i = 0; i < ReportColumnHeaders.Length; i++)
        {
            worksheet.Cell(1, i + 1).Value = ReportColumnHeaders[i];
            worksheet.Cell(1, i + 1).Style.Font.Bold = true;
        }

        if (items.Count == 0)
        {
            worksheet.Cell(2, 1).Value = "No records found";
            worksheet.Cell(2, 1).Style.Font.Italic = true;
            worksheet.Range(2, 1, 2, ReportColumnHeaders.Length).Merge();
        }
        else
        {
            for (int i = 0; i < items.Count; i++)
            {
                var cfdi = items[i];
                worksheet.Cell(i + 2, 1).Value = cfdi.Uuid;
                worksheet.Cell(i + 2, 2).Value = cfdi.RfcEmisor ?? string.Empty;
                worksheet.Cell(i + 2, 3).Value = cfdi.RfcReceptor ?? string.Empty;
                worksheet.Cell(i + 2, 4).Value = cfdi.Fecha?.ToString("yyyy-MM-dd HH:mm") ?? string.Empty;
                worksheet.Cell(i + 2, 5).Value = (double)(cfdi.Total ?? 0);
                worksheet.Cell(i + 2, 6).Value = (double)(cfdi.Subtotal ?? 0);
                worksheet.Cell(i + 2, 7).Value = (double)(cfdi.IvaRetenido ?? 0);
                worksheet.Cell(i + 2, 8).Value = (double)(cfdi.Ieps ?? 0);
                worksheet.Cell(i + 2, 9).Value = (double)(cfdi.IsrRetenido ?? 0);
            }
        }

        worksheet.Columns().AdjustToContents();

        using var ms = new MemoryStream();
        workbook.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Excel del Libro IVA: hojas de determinación, detalle de CFDI,
    /// complementos de pago y desglose por tasa.
    /// </summary>
    public byte[] ExportarLibroIva(SatDescargaMasiva.Domain.Models.LibroIvaReport report, string titulo)
    {
        // Sheets are added in the order Determinación, Detalle, Pagos, Impuestos por tasa. All
        // figures arrive precomputed in report and are only laid out here.
        using var workbook = new ClosedXML.Excel.XLWorkbook();

        // --- Hoja 1: Determinación ---
        var det = workbook.Worksheets.Add("Determinación");
        det.Cell(1, 1).Value = $"Libro de IVA — {titulo}";
        det.Cell(1, 1).Style.Font.Bold = true;
        det.Cell(1, 1).Style.Font.FontSize = 14;
        det.Cell(3, 1).Value = "Concepto"; det.Cell(3, 2).Value = "Importe";
        det.Range(3, 1, 3, 2).Style.Font.Bold = true;
        // The three amounts are copied from report.Resumen; the difference in row 7 is not
        // recomputed from rows 4 and 5, so the sheet shows whatever the report holds.
        det.Cell(4, 1).Value = "IVA Trasladado"; det.Cell(4, 2).Value = (double)report.Resumen.TotalTrasladado;
        det.Cell(4, 2).Style.NumberFormat.Format = "#,##0.00";
        det.Cell(5, 1).Value = "IVA Acreditable"; det.Cell(5, 2).Value = (double)report.Resumen.TotalAcreditable;
        det.Cell(5, 2).Style.NumberFormat.Format = "#,##0.00";
        det.Cell(6, 1).Value = "";
        det.Cell(7, 1).Value = "Diferencia (a Pagar / Saldo a Favor)";
        det.Cell(7, 1).Style.Font.Bold = true;
        det.Cell(7, 2).Value = (double)report.Resumen.Diferencia;
        det.Cell(7, 2).Style.Font.Bold = true;
        det.Cell(7, 2).Style.NumberFormat.Format = "#,##0.00";
        det.Cell(9, 1).Value = report.Notas;
        det.Cell(9, 1).Style.Font.Italic = true;
        det.Cell(11, 1).Value = "⚠️ Esta información es meramente ilustrativa y no constituye una asesoría fiscal ni una declaración oficial. Valide siempre sus cifras directamente en el portal del SAT antes de realizar cualquier movimiento.";
        det.Cell(11, 1).Style.Font.Italic = true;
        det.Cell(11, 1).Style.Font.FontColor = ClosedXML.Excel.XLColor.Gray;
        det.Columns().AdjustToContents();

        // --- Hoja 2: Detalle de CFDIs ---
        var detalle = workbook.Worksheets.Add("Detalle");
        var headerD = new[] { "RFC", "UUID", "Subtotal", "IVA 16%", "IVA Retenido", "Método Pago", "Tipo CFDI", "Fecha", "Bandeja" };
        for (int i = 0; i < headerD.Length; i++) { detalle.Cell(1, i + 1).Value = headerD[i]; detalle.Cell(1, i + 1).Style.Font.Bold = true; }
        int rowD = 2;
        // Transferred rows come first, then creditable ones, continuing the same row counter, so
        // both groups share one table.
        foreach (var r in report.DetalleTrasladado.Concat(report.DetalleAcreditable))
        {
            detalle.Cell(rowD, 1).Value = r.Rfc;
            detalle.Cell(rowD, 2).Value = r.Uuid;
            detalle.Cell(rowD, 3).Value = (double)r.Subtotal; detalle.Cell(rowD, 3).Style.NumberFormat.Format = "#,##0.00";
            detalle.Cell(rowD, 4).Value = (double)r.Iva; detalle.Cell(rowD, 4).Style.NumberFormat.Format = "#,##0.00";
            detalle.Cell(rowD, 5).Value = (double)r.IvaRetenido; detalle.Cell(rowD, 5).Style.NumberFormat.Format = "#,##0.00";
            detalle.Cell(rowD, 6).Value = r.MetodoPago;
            detalle.Cell(rowD, 7).Value = r.TipoCfdi == "I" ? "Ingreso" : r.TipoCfdi == "E" ? "Egreso" : r.TipoCfdi;
            detalle.Cell(rowD, 8).Value = r.Fecha.ToString("yyyy-MM-dd");
            detalle.Cell(rowD, 9).Value = r.Bandeja == "E" ? "Emitido" : r.Bandeja == "R" ? "Recibido" : r.Bandeja;
            rowD++;
        }
        // rowD still being 2 means neither detail list produced a row.
        if (rowD == 2) { detalle.Cell(2, 1).Value = "No records found"; detalle.Cell(2, 1).Style.Font.Italic = true; detalle.Range(2, 1, 2, headerD.Length).Merge(); }
        detalle.Columns().AdjustToContents();

        // --- Hoja 3: Complementos de pago ---
        var comp = workbook.Worksheets.Add("Pagos");
        var headerC = new[] { "RFC", "UUID", "Documento relacionado", "Fecha pago", "Subtotal", "IVA trasladado", "IVA retenido", "ISR retenido", "Importe pagado", "Monto pago" };
        for (int i = 0; i < headerC.Length; i++) { comp.Cell(1, i + 1).Value = headerC[i]; comp.Cell(1, i + 1).Style.Font.Bold = true; }
        int rowC = 2;
        foreach (var r in report.ComplementosPago)
        {
            comp.Cell(rowC, 1).Value = r.Rfc;
            comp.Cell(rowC, 2).Value = r.Uuid;
            comp.Cell(rowC, 3).Value = r.IdDocumento;
            comp.Cell(rowC, 4).Value = r.FechaPago?.ToString("yyyy-MM-dd") ?? string.Empty;
            comp.Cell(rowC, 5).Value = (double)r.Subtotal; comp.Cell(rowC, 5).Style.NumberFormat.Format = "#,##0.00";
            comp.Cell(rowC, 6).Value = (double)r.IvaTrasladado; comp.Cell(rowC, 6).Style.NumberFormat.Format = "#,##0.00";
            comp.Cell(rowC, 7).Value = (double)r.IvaRetenido; comp.Cell(rowC, 7).Style.NumberFormat.Format = "#,##0.00";
            comp.Cell(rowC, 8).Value = (double)r.IsrRetenido; comp.Cell(rowC, 8).Style.NumberFormat.Format = "#,##0.00";
            comp.Cell(rowC, 9).Value = (double)r.ImportePagado; comp.Cell(rowC, 9).Style.NumberFormat.Format = "#,##0.00";
            comp.Cell(rowC, 10).Value = (double)r.MontoPago; comp.Cell(rowC, 10).Style.NumberFormat.Format = "#,##0.00";
            rowC++;
        }
        if (rowC == 2) { comp.Cell(2, 1).Value = "No records found"; comp.Range(2, 1, 2, headerC.Length).Merge(); }
        else
        {
            // The totals row sits directly under the last payment. With three payments on rows 2
            // to 4, row 5 gets Totales in column D and formulas from SUM(E2:E4) through SUM(J2:J4)
            // in columns E to J.
            comp.Cell(rowC, 4).Value = "Totales";
            for (int col = 5; col <= 10; col++)
                comp.Cell(rowC, col).FormulaA1 = $"SUM({comp.Cell(2, col).Address}:{comp.Cell(rowC - 1, col).Address})";
            comp.Range(rowC, 4, rowC, 10).Style.Font.Bold = true;
            comp.Range(rowC, 5, rowC, 10).Style.NumberFormat.Format = "#,##0.00";
        }
        comp.Columns().AdjustToContents();

        // --- Hoja 4: Desglose por tasa ---
        var tasas = workbook.Worksheets.Add("Impuestos por tasa");
        var headerT = new[] { "Bandeja", "Impuesto", "Tipo", "Tipo factor", "Tasa / Cuota", "Base acumulada", "Importe acumulado", "CFDIs" };
        for (int i = 0; i < headerT.Length; i++) { tasas.Cell(1, i + 1).Value = headerT[i]; tasas.Cell(1, i + 1).Style.Font.Bold = true; }
        int rowT = 2;
        foreach (var r in report.DesglosePorTasa)
        {
            tasas.Cell(rowT, 1).Value = r.BandejaDisplay;
            tasas.Cell(rowT, 2).Value = r.Impuesto;
            tasas.Cell(rowT, 3).Value = r.Tipo;
            tasas.Cell(rowT, 4).Value = r.TipoFactor;
            tasas.Cell(rowT, 5).Value = r.TasaDisplay;
            tasas.Cell(rowT, 6).Value = (double)r.BaseAcumulada; tasas.Cell(rowT, 6).Style.NumberFormat.Format = "#,##0.00";
            tasas.Cell(rowT, 7).Value = (double)r.ImporteAcumulado; tasas.Cell(rowT, 7).Style.NumberFormat.Format = "#,##0.00";
            tasas.Cell(rowT, 8).Value = r.CantidadCfdis;
            rowT++;
        }
        if (rowT == 2) { tasas.Cell(2, 1).Value = "No records found"; tasas.Cell(2, 1).Style.Font.Italic = true; tasas.Range(2, 1, 2, headerT.Length).Merge(); }
        else if (!string.IsNullOrWhiteSpace(report.DesgloseNota))
        {
            tasas.Cell(rowT + 1, 1).Value = report.DesgloseNota;
            tasas.Cell(rowT + 1, 1).Style.Font.Italic = true;
            tasas.Cell(rowT + 1, 1).Style.Font.FontColor = ClosedXML.Excel.XLColor.Orange;
            tasas.Range(rowT + 1, 1, rowT + 1, headerT.Length).Merge();
        }
        tasas.Columns().AdjustToContents();

        using var ms = new MemoryStream();
        // The four sheets are saved together into one package, in the order they were added.
        workbook.SaveAs(ms);
        return ms.ToArray();
    }
}
