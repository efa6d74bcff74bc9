/*
 * Turns tilde-separated metadata text into CfdiDescargado records. The first line is a header that
 * maps each column name to its position, and every later line becomes one record whose fields are
 * looked up by name through Get. Blank lines, lines with fewer than 12 fields and lines without a
 * UUID are dropped, so the result can be shorter than the input or empty.
 */
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;
using System.Globalization;
using System.IO.Compression;

namespace SatDescargaMasiva.Application.Services;

/// <summary>
/// Parsea el contenido de texto de la metadata: cada línea se convierte en un CfdiDescargado.
/// </summary>
public class MetadataParserService : IMetadataParserService
{
    /// <summary>
    /// The header and the data rows are split on the same single '~', so header positions line up
    /// with the data columns.
    /// </summary>
    private static readonly char[] Separators = ['~'];

    public List<CfdiDescargado> ParsearMetadata(string textContent, int contribuyenteId, Guid solicitudId)
    {
        var result = new List<CfdiDescargado>();

        using var reader = new StringReader(textContent);
        var headerLine = reader.ReadLine();
        // Without a header no column map can be built, so empty or whitespace-only input yields an
        // empty list.
        if (string.IsNullOrWhiteSpace(headerLine)) return result;

        var headers = headerLine.Split(Separators);
        // Column names match case-insensitively; if a header name repeats, the last position wins.
        var colIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < headers.Length; i++)
            colIndex[headers[i].Trim()] = i;

        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var cols = line.Split(Separators);
            // Rows with fewer than 12 fields are skipped, whatever the header contains.
            if (cols.Length < 12) continue;

            // Sin UUID no hay CFDI — saltar
            var uuid = Get(cols, colIndex, "Uuid")?.Trim().ToUpperInvariant();
            // The UUID is trimmed and upper-cased, so " abc-1 " is stored as "ABC-1".
            if (string.IsNullOrEmpty(uuid)) continue;

            // Mapear estatus SAT a texto legible
            var estatusRaw        = Get(cols, colIndex, "Estatus");
            // "1" becomes Vigente and "0" becomes Cancelado; any other value, including null,
            // passes through unchanged.
            var estadoSat         = estatusRaw switch
            {
                "1" => "Vigente",
                "0" => "Cancelado",
                _   => estatusRaw
            };

            DateTime? fechaCancelacion = null;
            var fechaCanRaw = Get(cols, colIndex, "FechaCancelacion");
            // A value of "0", a blank value or an unparsable value leaves the cancellation date
            // null.
            if (!string.IsNullOrWhiteSpace(fechaCanRaw) && fechaCanRaw != "0" &&
                DateTime.TryParse(fechaCanRaw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fCan))
                fechaCancelacion = fCan;

            var montoRaw          = Get(cols, colIndex, "Monto");
            var fechaEmisionRaw   = Get(cols, colIndex, "FechaEmision");
            // If parsing fails, monto stays 0. NumberStyles.Any with the invariant culture accepts
            // thousands separators, so "1,234.50" becomes 1234.50.
            decimal.TryParse(montoRaw, NumberStyles.Any, CultureInfo.InvariantCulture, out var monto);

            var cfdi = new CfdiDescargado
            {
                Uuid             = uuid,
                RfcEmisor        = Get(cols, colIndex, "RfcEmisor")        ?? "",
                NombreEmisor     = Get(cols, colIndex, "NombreEmisor")     ?? "",
                RfcReceptor      = Get(cols, colIndex, "RfcReceptor")      ?? "",
                NombreReceptor   = Get(cols, colIndex, "NombreReceptor")   ?? "",
                Total            = monto,
                Subtotal         = monto,
                Fecha            = DateTime.TryParse(fechaEmisionRaw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fd) ? fd : null,
                RutaXml          = null,
                FechaDescarga    = DateTime.Now,
                EstadoSat        = estadoSat,
                FechaCancelacion = fechaCancelacion,
                SolicitudId      = solicitudId,
                ContribuyenteId  = contribuyenteId,
            };

            result.Add(cfdi);
        }

        return result;
    }

    private static string? Get(string[] cols, Dictionary<string, int> colIndex, string key)
        => colIndex.TryGetValue(key, out var idx) && idx < cols.Length ? cols[idx].Trim() : null;
}
