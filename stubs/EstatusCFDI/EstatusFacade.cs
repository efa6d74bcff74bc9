// Stand-in for the EstatusCFDI library (not served here): sends the CFDI status query to the SAT
// status service (ConsultaCFDIService.svc, SOAP operation Consulta) and returns the state it
// answers. The service is at SATDM_SAT_URL's base when that is set, else at the SAT address.
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace EstatusCFDI.Sat;

public static class EstatusFacade
{
    private const string DefaultEndpoint = "https://consultaqr.facturaelectronica.sat.gob.mx/ConsultaCFDIService.svc";
    private const string SoapAction = "http://tempuri.org/IConsultaCFDIService/Consulta";
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Tempuri = "http://tempuri.org/";
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Queries the state of one CFDI; Estado is "Vigente", "Cancelado" or "No Encontrado".
    /// </summary>
    public static async Task<Acuse> ConsultarEstatusAsync(string rfcEmisor, string rfcReceptor, decimal total, string uuid)
    {
        var baseUrl = Environment.GetEnvironmentVariable("SATDM_SAT_URL");
        var endpoint = string.IsNullOrWhiteSpace(baseUrl) ? DefaultEndpoint : baseUrl.TrimEnd('/') + "/ConsultaCFDIService.svc";

        var expresion = $"?re={rfcEmisor}&rr={rfcReceptor}&tt={total.ToString("0000000000.000000", CultureInfo.InvariantCulture)}&id={uuid}";
        var envelope = new XElement(Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", Soap),
            new XElement(Soap + "Body",
                new XElement(Tempuri + "Consulta", new XElement(Tempuri + "expresionImpresa", expresion))));

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml")
        };
        request.Headers.Add("SOAPAction", SoapAction);
        using var response = await Http.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var doc = XDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        var estado = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Estado")?.Value
            ?? throw new InvalidOperationException("La respuesta del servicio de estado del SAT no contiene el estado del CFDI.");
        return new Acuse { Estado = estado };
    }
}

/// <summary>
/// The service's answer, with the member the program reads.
/// </summary>
public sealed class Acuse
{
    public string Estado { get; init; } = string.Empty;
}
