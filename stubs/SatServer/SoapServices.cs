// Stand-in for the SAT servers: the bulk-download SOAP services (Autenticacion, SolicitaDescarga
// emitidos/recibidos, VerificaSolicitudDescarga, Descargar) at the paths of the SAT addresses.
// Authentication checks the WS-Security signature against the certificate it carries and issues a
// token; every other call needs that token and a valid enveloped signature. Requests, tokens and
// packages live in memory; packages are built from the CFDI files in SatServerState.
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace SatServer;

public static partial class SoapServices
{
    private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
    private const string DesNs = "http://DescargaMasivaTerceros.sat.gob.mx";
    private const string AuthNs = "http://DescargaMasivaTerceros.gob.mx";
    private const string DsNs = "http://www.w3.org/2000/09/xmldsig#";
    private const string WsuNs = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    private const string WsseNs = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    private const string ExcC14n = "http://www.w3.org/2001/10/xml-exc-c14n#";

    /// <summary>The SAT refuses the same request (RFC, period, kind) after this many.</summary>
    private const int MaxSolicitudesIguales = 2;
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromMinutes(5);

    private sealed record Token(string Rfc, DateTime Expira);
    private sealed record Solicitud(string Id, string Rfc, bool Metadata, List<CfdiFile> Cfdis);

    /// <summary>A refusal: the SAT status code and its message.</summary>
    private sealed class Rechazo(string codigo, string mensaje) : Exception(mensaje)
    {
        public string Codigo { get; } = codigo;
    }

    public static void Map(WebApplication app, SatServerState state)
    {
        var tokens = new ConcurrentDictionary<string, Token>();
        var solicitudes = new ConcurrentDictionary<string, Solicitud>(StringComparer.OrdinalIgnoreCase);
        var repeticiones = new ConcurrentDictionary<string, int>();
        var porPaquete = Math.Max(1, state.Options.CfdisPorPaquete);

        app.MapPost("/Autenticacion/Autenticacion.svc", async (HttpContext ctx) =>
        {
            try
            {
                var doc = await ReadXmlAsync(ctx.Request);
                var security = First(doc.DocumentElement!, "Security", WsseNs);
                var signature = First(security, "Signature", DsNs);
                var timestamp = ElementWithId(security, Reference(signature, "URI").TrimStart('#'));
                var binaryToken = ElementWithId(security, First(signature, "Reference", WsseNs).GetAttribute("URI").TrimStart('#'));
                using var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(binaryToken.InnerText));

                var expires = DateTime.Parse(First(timestamp, "Expires", WsuNs).InnerText, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal);
                var rfc = RfcOf(cert);
                if (!SignatureValid(signature, timestamp, cert) || expires < DateTime.UtcNow || !CertValid(cert) || rfc == null)
                    return AuthFault();

                var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48));
                tokens[token] = new Token(rfc, DateTime.UtcNow + TokenLifetime);
                var created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                var until = (DateTime.UtcNow + TokenLifetime).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                return Xml(
                    $"<s:Envelope xmlns:s=\"{SoapNs}\" xmlns:u=\"{WsuNs}\"><s:Header><o:Security s:mustUnderstand=\"1\" xmlns:o=\"{WsseNs}\">" +
                    $"<u:Timestamp u:Id=\"_0\"><u:Created>{created}</u:Created><u:Expires>{until}</u:Expires></u:Timestamp></o:Security></s:Header>" +
                    $"<s:Body><AutenticaResponse xmlns=\"{AuthNs}\"><AutenticaResult>{token}</AutenticaResult></AutenticaResponse></s:Body></s:Envelope>");
            }
            catch (Exception ex) when (ex is XmlException or FormatException or CryptographicException or InvalidOperationException)
            {
                return AuthFault();
            }
        });

        app.MapPost("/SolicitaDescargaService.svc", async (HttpContext ctx) =>
        {
            var doc = await ReadXmlAsync(ctx.Request);
            var wrapper = BodyElement(doc);
            var emitidos = wrapper.LocalName == "SolicitaDescargaEmitidos";
            var resultName = wrapper.LocalName + "Result";
            try
            {
                var (rfc, solicitud) = CheckSigned(ctx, doc, tokens);
                var tipo = solicitud.GetAttribute("TipoSolicitud");
                var fechaInicial = solicitud.GetAttribute("FechaInicial");
                var fechaFinal = solicitud.GetAttribute("FechaFinal");
                if (!DateTime.TryParse(fechaInicial, CultureInfo.InvariantCulture, out var desde) ||
                    !DateTime.TryParse(fechaFinal, CultureInfo.InvariantCulture, out var hasta) ||
                    (tipo != "CFDI" && tipo != "Metadata"))
                    throw new Rechazo("301", "XML Mal Formado");

                var clave = $"{rfc}|{emitidos}|{tipo}|{fechaInicial}|{fechaFinal}";
                if (repeticiones.AddOrUpdate(clave, 1, (_, n) => n + 1) > MaxSolicitudesIguales)
                    throw new Rechazo("5002", "Se han agotado las solicitudes de por vida");

                var tipoComprobante = solicitud.GetAttribute("TipoComprobante");
                var estado = solicitud.GetAttribute("EstadoComprobante");
                var cfdis = state.Find(rfc, emitidos, desde, hasta)
                    .Where(c => tipoComprobante.Length == 0 || c.TipoDeComprobante == tipoComprobante)
                    .Where(c => estado is "" or "Todos" || (estado == "Cancelado") == (c.FechaCancelacion != null))
                    .ToList();

                var id = Guid.NewGuid().ToString().ToUpperInvariant();
                solicitudes[id] = new Solicitud(id, rfc, tipo == "Metadata", cfdis);
                return Xml(Response(wrapper.LocalName,
                    $"<{resultName} IdSolicitud=\"{id}\" RfcSolicitante=\"{Escape(rfc)}\" CodEstatus=\"5000\" Mensaje=\"Solicitud Aceptada\"/>"));
            }
            catch (Rechazo r)
            {
                return Xml(Response(wrapper.LocalName, $"<{resultName} CodEstatus=\"{r.Codigo}\" Mensaje=\"{Escape(r.Message)}\"/>"));
            }
        });

        app.MapPost("/VerificaSolicitudDescargaService.svc", async (HttpContext ctx) =>
        {
            var doc = await ReadXmlAsync(ctx.Request);
            const string operation = "VerificaSolicitudDescarga";
            try
            {
                var (rfc, solicitud) = CheckSigned(ctx, doc, tokens);
                if (!solicitudes.TryGetValue(solicitud.GetAttribute("IdSolicitud"), out var found) || found.Rfc != rfc)
                    return Xml(Response(operation, $"<{operation}Result CodEstatus=\"5004\" EstadoSolicitud=\"0\" " +
                        "CodigoEstadoSolicitud=\"5004\" NumeroCFDIs=\"0\" Mensaje=\"No se encontró la solicitud\"/>"));

                // Finished at once (3) with its packages, each in its own IdsPaquetes element, or
                // refused (5) when nothing matched.
                var paquetes = string.Concat(Enumerable.Range(1, (found.Cfdis.Count + porPaquete - 1) / porPaquete)
                    .Select(n => $"<IdsPaquetes>{found.Id}_{n:00}</IdsPaquetes>"));
                return Xml(Response(operation, found.Cfdis.Count > 0
                    ? $"<{operation}Result CodEstatus=\"5000\" EstadoSolicitud=\"3\" CodigoEstadoSolicitud=\"5000\" " +
                      $"NumeroCFDIs=\"{found.Cfdis.Count}\" Mensaje=\"Solicitud Aceptada\">{paquetes}</{operation}Result>"
                    : $"<{operation}Result CodEstatus=\"5000\" EstadoSolicitud=\"5\" CodigoEstadoSolicitud=\"5004\" " +
                      "NumeroCFDIs=\"0\" Mensaje=\"No se encontró la información\"/>"));
            }
            catch (Rechazo r)
            {
                return Xml(Response(operation, $"<{operation}Result CodEstatus=\"{r.Codigo}\" Mensaje=\"{Escape(r.Message)}\"/>"));
            }
        });

        app.MapPost("/DescargaMasivaService.svc", async (HttpContext ctx) =>
        {
            var doc = await ReadXmlAsync(ctx.Request);
            string codigo = "5000", mensaje = "Solicitud Aceptada", paquete = string.Empty;
            try
            {
                var (rfc, peticion) = CheckSigned(ctx, doc, tokens);
                var idPaquete = peticion.GetAttribute("IdPaquete");
                var idSolicitud = idPaquete.Length > 3 && idPaquete[^3] == '_' ? idPaquete[..^3] : string.Empty;
                var cfdis = solicitudes.TryGetValue(idSolicitud, out var found) && int.TryParse(idPaquete[^2..], out var n) && n > 0
                    ? found.Cfdis.Skip((n - 1) * porPaquete).Take(porPaquete).ToList() : [];
                if (found == null || found.Rfc != rfc || cfdis.Count == 0)
                    throw new Rechazo("5004", "No se encontró la información");
                paquete = Convert.ToBase64String(Zip(found with { Cfdis = cfdis }, idPaquete));
            }
            catch (Rechazo r)
            {
                (codigo, mensaje) = (r.Codigo, r.Message);
            }
            return Xml(
                $"<s:Envelope xmlns:s=\"{SoapNs}\"><s:Header><h:respuesta CodEstatus=\"{codigo}\" Mensaje=\"{Escape(mensaje)}\" " +
                $"xmlns:h=\"{DesNs}\" xmlns=\"{DesNs}\"/></s:Header><s:Body><RespuestaDescargaMasivaTercerosSalida xmlns=\"{DesNs}\">" +
                $"<Paquete>{paquete}</Paquete></RespuestaDescargaMasivaTercerosSalida></s:Body></s:Envelope>");
        });
    }

    /// <summary>
    /// Checks the WRAP token, the enveloped signature of the body's request element and that the
    /// signing certificate is valid and belongs to RfcSolicitante and to the token's RFC.
    /// Returns the RFC and the signed request element.
    /// </summary>
    private static (string Rfc, XmlElement Request) CheckSigned(HttpContext ctx, XmlDocument doc,
        ConcurrentDictionary<string, Token> tokens)
    {
        var match = TokenRegex().Match(ctx.Request.Headers.Authorization.ToString());
        if (!match.Success || !tokens.TryGetValue(match.Groups[1].Value, out var token) || token.Expira < DateTime.UtcNow)
            throw new Rechazo("300", "Usuario No Válido");

        var wrapper = BodyElement(doc);
        var request = wrapper.ChildNodes.OfType<XmlElement>().FirstOrDefault() ?? throw new Rechazo("301", "XML Mal Formado");
        var signature = request.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "Signature" && e.NamespaceURI == DsNs)
            ?? throw new Rechazo("302", "Sello Mal Formado");
        X509Certificate2 cert;
        try
        {
            cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(First(signature, "X509Certificate", DsNs).InnerText));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or InvalidOperationException)
        {
            throw new Rechazo("305", "Certificado Inválido");
        }
        using (cert)
        {
            bool valid;
            try { valid = SignatureValid(signature, wrapper, cert); }
            catch (Exception ex) when (ex is FormatException or CryptographicException or InvalidOperationException) { valid = false; }
            if (!valid)
                throw new Rechazo("302", "Sello Mal Formado");
            if (!CertValid(cert))
                throw new Rechazo("304", "Certificado Revocado o Caduco");
            var rfc = request.GetAttribute("RfcSolicitante");
            if (!string.Equals(RfcOf(cert), rfc, StringComparison.OrdinalIgnoreCase) || !string.Equals(token.Rfc, rfc, StringComparison.OrdinalIgnoreCase))
                throw new Rechazo("303", "Sello No Corresponde con RfcSolicitante");
            return (token.Rfc, request);
        }
    }

    /// <summary>
    /// XML-DSig check with SHA-1 digests and RSA-SHA1: the referenced element (any Signature inside
    /// it removed, as the enveloped-signature transform does) must match DigestValue, and the
    /// certificate's key must verify SignatureValue over the canonical SignedInfo.
    /// </summary>
    private static bool SignatureValid(XmlElement signature, XmlElement referenced, X509Certificate2 cert)
    {
        var signedInfo = First(signature, "SignedInfo", DsNs);
        var exclusive = First(signedInfo, "Transforms", DsNs).ChildNodes.OfType<XmlElement>()
            .Any(t => t.GetAttribute("Algorithm") == ExcC14n);
        var digest = Convert.FromBase64String(First(signedInfo, "DigestValue", DsNs).InnerText);
        if (!SHA1.HashData(Canonical(referenced, exclusive)).AsSpan().SequenceEqual(digest))
            return false;

        var signedInfoExclusive = First(signedInfo, "CanonicalizationMethod", DsNs).GetAttribute("Algorithm") == ExcC14n;
        using var rsa = cert.GetRSAPublicKey();
        return rsa != null && rsa.VerifyData(Canonical(signedInfo, signedInfoExclusive),
            Convert.FromBase64String(First(signature, "SignatureValue", DsNs).InnerText),
            HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
    }

    private static byte[] Canonical(XmlElement element, bool exclusive)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(element.OuterXml);
        foreach (var inner in doc.DocumentElement!.GetElementsByTagName("Signature", DsNs).OfType<XmlElement>().ToList())
            inner.ParentNode!.RemoveChild(inner);
        Transform transform = exclusive ? new XmlDsigExcC14NTransform() : new XmlDsigC14NTransform();
        transform.LoadInput(doc);
        using var output = (Stream)transform.GetOutput(typeof(Stream));
        using var buffer = new MemoryStream();
        output.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Only the validity dates, compared in local time, are checked. This stub makes no revocation
    /// check, so a revoked certificate within its dates passes here, whereas the SAT refuses
    /// revoked e.firma certificates.
    /// </summary>
    private static bool CertValid(X509Certificate2 cert) =>
        DateTime.Now >= cert.NotBefore && DateTime.Now <= cert.NotAfter;

    /// <summary>
    /// The RFC of an e.firma certificate: x500UniqueIdentifier holds "RFC / CURP".
    /// </summary>
    private static string? RfcOf(X509Certificate2 cert) =>
        cert.SubjectName.EnumerateRelativeDistinguishedNames()
            .Where(rdn => rdn.GetSingleElementType().Value == "2.5.4.45")
            .Select(rdn => rdn.GetSingleElementValue()?.Split('/')[0].Trim())
            .FirstOrDefault(v => !string.IsNullOrEmpty(v));

    /// <summary>
    /// The package: a zip of the CFDI files, or for Metadata a zip holding the '~'-separated text
    /// (header line, then one line per CFDI; Estatus 1 vigente, 0 cancelado).
    /// </summary>
    private static byte[] Zip(Solicitud solicitud, string idPaquete)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            if (solicitud.Metadata)
            {
                var text = new StringBuilder("Uuid~RfcEmisor~NombreEmisor~RfcReceptor~NombreReceptor~RfcPac~FechaEmision~" +
                    "FechaCertificacionSat~Monto~EfectoComprobante~Estatus~FechaCancelacion\r\n");
                foreach (var c in solicitud.Cfdis)
                    text.Append(string.Join('~', c.Uuid, c.RfcEmisor, c.NombreEmisor, c.RfcReceptor, c.NombreReceptor, c.RfcPac,
                        Fecha(c.Fecha), Fecha(c.FechaTimbrado), c.Total.ToString(CultureInfo.InvariantCulture), c.TipoDeComprobante,
                        c.FechaCancelacion == null ? "1" : "0", c.FechaCancelacion is { } f ? Fecha(f) : string.Empty)).Append("\r\n");
                using var writer = new StreamWriter(zip.CreateEntry($"{idPaquete}.txt").Open(), new UTF8Encoding(false));
                writer.Write(text);
            }
            else
            {
                foreach (var c in solicitud.Cfdis)
                {
                    using var entry = zip.CreateEntry($"{c.Uuid}.xml").Open();
                    entry.Write(c.ReadBytes());
                }
            }
        }
        return buffer.ToArray();
    }

    private static string Fecha(DateTime fecha) => fecha.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    private static async Task<XmlDocument> ReadXmlAsync(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body, Encoding.UTF8);
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(await reader.ReadToEndAsync());
        return doc;
    }

    private static XmlElement BodyElement(XmlDocument doc) =>
        First(doc.DocumentElement!, "Body", SoapNs).ChildNodes.OfType<XmlElement>().First();

    private static XmlElement First(XmlElement parent, string localName, string ns) =>
        parent.GetElementsByTagName(localName, ns).OfType<XmlElement>().FirstOrDefault()
        ?? throw new InvalidOperationException($"Falta el elemento {localName}.");

    private static XmlElement ElementWithId(XmlElement parent, string id) =>
        parent.GetElementsByTagName("*").OfType<XmlElement>().FirstOrDefault(e => e.GetAttribute("Id", WsuNs) == id)
        ?? throw new InvalidOperationException($"Falta el elemento {id}.");

    private static string Reference(XmlElement signature, string attribute) =>
        First(signature, "Reference", DsNs).GetAttribute(attribute);

    private static string Response(string operation, string result) =>
        $"<s:Envelope xmlns:s=\"{SoapNs}\"><s:Body xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
        $"xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><{operation}Response xmlns=\"{DesNs}\">{result}</{operation}Response></s:Body></s:Envelope>";

    private static IResult AuthFault() => Results.Content(
        $"<s:Envelope xmlns:s=\"{SoapNs}\"><s:Body><s:Fault><faultcode xmlns:a=\"{WsseNs}\">a:InvalidSecurity</faultcode>" +
        "<faultstring xml:lang=\"en-US\">An error occurred when verifying security for the message.</faultstring></s:Fault></s:Body></s:Envelope>",
        "text/xml; charset=utf-8", Encoding.UTF8, StatusCodes.Status500InternalServerError);

    private static IResult Xml(string xml) => Results.Content(xml, "text/xml; charset=utf-8", Encoding.UTF8);

    private static string Escape(string text) => SecurityElement.Escape(text) ?? string.Empty;

    [GeneratedRegex("access_token=\"([^\"]*)\"")]
    private static partial Regex TokenRegex();
}
