// Stand-in for the SAT servers: the CFDI status query service (ConsultaCFDIService.svc, SOAP
// operation Consulta with the printed expression "?re=..&rr=..&tt=..&id=.."). It answers from the
// CFDI folder and the cancelled list in SatServerState: "Vigente", "Cancelado", or "No Encontrado"
// when the UUID is unknown or the RFCs or the total do not match that CFDI.
using System.Globalization;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace SatServer;

public static class StatusService
{
    private const string DataContractNs = "http://schemas.datacontract.org/2004/07/Sat.Cfdi.Negocio.ConsultaCfdi.Servicio";

    public static void Map(WebApplication app, SatServerState state)
    {
        app.MapPost("/ConsultaCFDIService.svc", async (HttpContext ctx) =>
        {
            using var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8);
            var expresion = XDocument.Parse(await reader.ReadToEndAsync()).Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "expresionImpresa")?.Value ?? string.Empty;
            var campos = expresion.TrimStart('?').Split('&')
                .Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
                .GroupBy(p => p[0].Trim().ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First()[1].Trim());

            var cfdi = state.Cfdis.FirstOrDefault(c =>
                string.Equals(c.Uuid, campos.GetValueOrDefault("id"), StringComparison.OrdinalIgnoreCase) &&
                string.Equals(c.RfcEmisor, campos.GetValueOrDefault("re"), StringComparison.OrdinalIgnoreCase) &&
                string.Equals(c.RfcReceptor, campos.GetValueOrDefault("rr"), StringComparison.OrdinalIgnoreCase) &&
                decimal.TryParse(campos.GetValueOrDefault("tt"), NumberStyles.Number, CultureInfo.InvariantCulture, out var total) &&
                total == c.Total);

            var (codigo, estado) = cfdi == null
                ? ("N - 602: Comprobante no encontrado.", "No Encontrado")
                : ("S - Comprobante obtenido satisfactoriamente.", cfdi.FechaCancelacion == null ? "Vigente" : "Cancelado");
            return Results.Content(
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><ConsultaResponse xmlns=\"http://tempuri.org/\">" +
                $"<ConsultaResult xmlns:a=\"{DataContractNs}\" xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\">" +
                $"<a:CodigoEstatus>{SecurityElement.Escape(codigo)}</a:CodigoEstatus><a:Estado>{estado}</a:Estado>" +
                "</ConsultaResult></ConsultaResponse></s:Body></s:Envelope>",
                "text/xml; charset=utf-8", Encoding.UTF8);
        });
    }
}
