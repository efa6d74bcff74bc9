// Stand-in for the SAT servers: the CFDI XML files it serves, read from the folder it is given,
// and the cancelled UUIDs with their dates.
using System.Globalization;
using System.Xml.Linq;

namespace SatServer;

/// <summary>
/// Loads every *.xml file under CfdiFolder, recursively, that reads as a stamped CFDI into Cfdis,
/// and skips a file that fails to read. A CFDI whose UUID is a key in CanceladosFile gets that date
/// as FechaCancelacion, and a malformed date there throws. Find filters the list by issuer or
/// receiver RFC and an inclusive Fecha range.
/// </summary>
public sealed class CfdiFile
{
    public required string Path { get; init; }
    public required string Uuid { get; init; }
    public required string RfcEmisor { get; init; }
    public required string NombreEmisor { get; init; }
    public required string RfcReceptor { get; init; }
    public required string NombreReceptor { get; init; }
    public required DateTime Fecha { get; init; }
    public required DateTime FechaTimbrado { get; init; }
    public required decimal Total { get; init; }
    public required string TipoDeComprobante { get; init; }
    public string? RfcPac { get; init; }
    public DateTime? FechaCancelacion { get; set; }

    public byte[] ReadBytes() => File.ReadAllBytes(Path);
}

public sealed class SatServerState
{
    public SatServerOptions Options { get; }
    public List<CfdiFile> Cfdis { get; } = [];

    public SatServerState(SatServerOptions options)
    {
        Options = options;
        var cancelados = ReadPairs(options.CanceladosFile);
        foreach (var path in Directory.EnumerateFiles(options.CfdiFolder, "*.xml", SearchOption.AllDirectories))
        {
            var cfdi = TryRead(path);
            if (cfdi == null) continue;
            if (cancelados.TryGetValue(cfdi.Uuid, out var fecha))
                cfdi.FechaCancelacion = DateTime.Parse(fecha, CultureInfo.InvariantCulture);
            Cfdis.Add(cfdi);
        }
    }

    /// <summary>
    /// Reads "KEY|VALUE" lines; keys are compared without case.
    /// </summary>
    public static Dictionary<string, string> ReadPairs(string? file)
    {
        var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (file == null || !File.Exists(file)) return pairs;
        foreach (var line in File.ReadAllLines(file))
        {
            var parts = line.Split('|', 2);
            if (parts.Length == 2) pairs[parts[0].Trim()] = parts[1].Trim();
        }
        return pairs;
    }

    /// <summary>
    /// CFDIs issued or received by the RFC with Fecha in [desde, hasta].
    /// </summary>
    public IEnumerable<CfdiFile> Find(string rfc, bool emitidos, DateTime desde, DateTime hasta) =>
        Cfdis.Where(c => string.Equals(emitidos ? c.RfcEmisor : c.RfcReceptor, rfc, StringComparison.OrdinalIgnoreCase)
                         && c.Fecha >= desde && c.Fecha <= hasta);

    private static CfdiFile? TryRead(string path)
    {
        try
        {
            var root = XDocument.Load(path).Root!;
            var emisor = root.Elements().First(e => e.Name.LocalName == "Emisor");
            var receptor = root.Elements().First(e => e.Name.LocalName == "Receptor");
            var timbre = root.Descendants().First(e => e.Name.LocalName == "TimbreFiscalDigital");
            return new CfdiFile
            {
                Path = path,
                Uuid = timbre.Attribute("UUID")!.Value.ToUpperInvariant(),
                RfcEmisor = emisor.Attribute("Rfc")!.Value,
                NombreEmisor = emisor.Attribute("Nombre")?.Value ?? string.Empty,
                RfcReceptor = receptor.Attribute("Rfc")!.Value,
                NombreReceptor = receptor.Attribute("Nombre")?.Value ?? string.Empty,
                Fecha = DateTime.Parse(root.Attribute("Fecha")!.Value, CultureInfo.InvariantCulture),
                FechaTimbrado = DateTime.Parse(timbre.Attribute("FechaTimbrado")!.Value, CultureInfo.InvariantCulture),
                Total = decimal.Parse(root.Attribute("Total")!.Value, CultureInfo.InvariantCulture),
                TipoDeComprobante = root.Attribute("TipoDeComprobante")!.Value,
                RfcPac = timbre.Attribute("RfcProvCertif")?.Value
            };
        }
        catch (Exception)
        {
            return null; // not a stamped CFDI: ignored
        }
    }
}
