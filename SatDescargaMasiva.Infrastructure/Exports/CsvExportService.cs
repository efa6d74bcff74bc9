/*
 * Serializes downloaded CFDI records into an in-memory CSV and returns its bytes: a hand-written
 * header row, then one row per record, or a single placeholder row when the list is empty. The
 * CsvWriter wraps a StreamWriter over a MemoryStream, and both are disposed before the bytes are
 * read, so everything written has been flushed by then.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Infrastructure.Exports;

public class CsvExportService : ICsvExportService, IExportService
{
    public byte[] Exportar(IReadOnlyList<CfdiDescargado> cfdIs)
    {
        using var ms = new MemoryStream();
        // Encoding.UTF8 makes the writer emit a byte order mark at the start of the output.
        using (var writer = new StreamWriter(ms, Encoding.UTF8))
        {
            // Every field is quoted, headers included, so values containing commas or quotes
            // cannot shift columns.
            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Delimiter = ",",
                HasHeaderRecord = true,
                ShouldQuote = _ => true
            };

            using var csv = new CsvWriter(writer, config);

            // Headers
            csv.WriteField("UUID");
            csv.WriteField("RFC Emisor");
            csv.WriteField("Nombre Emisor");
            csv.WriteField("RFC Receptor");
            csv.WriteField("Nombre Receptor");
            csv.WriteField("Fecha");
            csv.WriteField("Total");
            csv.WriteField("Subtotal");
            csv.WriteField("IVA");
            csv.WriteField("Moneda");
            csv.WriteField("FormaPago");
            csv.NextRecord();

            // Data rows
            if (cfdIs.Count == 0)
            {
                // The placeholder row still has eleven fields, so it lines up with the eleven
                // header columns.
                csv.WriteField("No records found");
                csv.WriteField(string.Empty);
                csv.WriteField(string.Empty);
                csv.WriteField(string.Empty);
                csv.WriteField(string.Empty);
                csv.WriteField(string.Empty);
                csv.WriteField(string.Empty);
                csv.WriteField(string.Empty);
                csv.WriteField(string.Empty);
                csv.WriteField(string.Empty);
                csv.WriteField(string.Empty);
                csv.NextRecord();
            }
            else
            {
                foreach (var cfdi in cfdIs)
                {
                    csv.WriteField(cfdi.Uuid);
                    csv.WriteField(cfdi.RfcEmisor ?? string.Empty);
                    csv.WriteField(cfdi.NombreEmisor ?? string.Empty);
                    csv.WriteField(cfdi.RfcReceptor ?? string.Empty);
                    csv.WriteField(cfdi.NombreReceptor ?? string.Empty);
                    csv.WriteField(cfdi.Fecha?.ToString("yyyy-MM-dd HH:mm") ?? string.Empty);
                    // Amounts use F2 with the current culture, not the config's invariant one, so
                    // 1234.5 gives 1234.50; a null amount is written as plain 0.
                    csv.WriteField(cfdi.Total?.ToString("F2") ?? "0");
                    csv.WriteField(cfdi.Subtotal?.ToString("F2") ?? "0");
                    csv.WriteField(cfdi.Iva?.ToString("F2") ?? "0");
                    csv.WriteField(cfdi.Moneda);
                    csv.WriteField(cfdi.FormaPago ?? string.Empty);
                    csv.NextRecord();
                }
            }
        }

        // Leaving the using block disposed the CsvWriter and StreamWriter, which flushed them into
        // the stream; ToArray still works on the closed MemoryStream.
        return ms.ToArray();
    }
}
