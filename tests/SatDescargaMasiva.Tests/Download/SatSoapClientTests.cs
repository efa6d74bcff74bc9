/*
 * Tests SatSoapClient in two ways. One test sends requests to the server started by
 * SatServerFixture, signing them with the company's certificate and key, and checks the status
 * codes for an unknown token, an unknown request id, a mismatched signing key and a mismatched
 * RFC. The other test feeds a fixed SOAP reply through a custom HttpMessageHandler to check how an
 * encoded verification result is parsed. SetFiel is called before requests so the client has
 * signing material, and it is called again between calls to change what gets signed.
 */
using System.Net;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Exceptions;
using SatDescargaMasiva.Infrastructure.Sat;
using SatDescargaMasiva.Tests.TestSupport;

namespace SatDescargaMasiva.Tests.Download;

public class SatSoapClientTests
{
    /// <summary>
    /// What the SAT answers to an unknown token, an unknown request id and a signature that is not
    /// the certificate's (or an RFC that is not), as the registered ISatDownloadService reports it to DescargaMasivaService.
    /// </summary>
    [Fact]
    public async Task UnknownToken_UnknownRequest_AndForeignSignature_AreReportedAsTheServiceExpects()
    {
        var (host, company) = await DescargaMasivaTests.StartAsync();
        using var _ = host;
        // A real token from the auth service is used wherever the test is not checking token
        // rejection.
        var token = await host.Get<ISatAuthService>().ObtenerTokenAsync(company);
        using var scope = host.Services.CreateScope();
        var client = scope.ServiceProvider.GetRequiredService<ISatDownloadService>();
        var cer = await File.ReadAllBytesAsync(company.CertificadoPath!);
        // FielData takes the certificate as base64, plus the raw key bytes and the encrypted key
        // password stored on the company.
        client.SetFiel(new FielData(company.Rfc, string.Empty, Convert.ToBase64String(cer),
            await File.ReadAllBytesAsync(company.KeyPath!), company.KeyPasswordEncrypted!));

        // Code 300 is what makes DescargaMasivaService renew the token.
        var sinToken = await client.VerificarSolicitudAsync("desconocido", company.Rfc, string.Empty, Guid.NewGuid().ToString());
        // Code 300 is also marked as an error.
        Assert.Equal(("300", true), (sinToken.CodEstatus, sinToken.IsError));
        // A download with a bad token throws SatDownloadException instead of returning a status.
        await Assert.ThrowsAsync<SatDownloadException>(() =>
            client.DescargarPaqueteAsync("desconocido", company.Rfc, string.Empty, "X", "X_01", "CFDI"));

        var desconocida = await client.VerificarSolicitudAsync(token, company.Rfc, string.Empty, Guid.NewGuid().ToString());
        // An unknown request id comes back with the Vencida state and code 5004, marked as an
        // error.
        Assert.Equal(("Vencida", "5004", true), (desconocida.EstadoSolicitud, desconocida.CodEstatus, desconocida.IsError));

        // Signed with another key than the certificate it carries: refused, no request id.
        var certificate = new X509CertificateParser().ReadCertificate(cer);
        using var rsa = RSA.Create(2048);
        ((SatSoapClient)client).SetFiel(company.Rfc, string.Empty, Convert.ToBase64String(cer),
            DotNetUtilities.GetRsaKeyPair(rsa).Private, certificate.IssuerDN.ToString(), certificate.SerialNumber.ToString());
        var firmaAjena = await client.SolicitarDescargaAsync(token, company.Rfc, string.Empty,
            "2026-01-06T00:00:00", "2026-01-31T00:00:00", "Recibidas", "CFDI");
        // Code 302 is not a success.
        Assert.Equal(("302", false), (firmaAjena.CodEstatus, firmaAjena.IsSuccess));

        // An RFC holding '&' is sent escaped: the signature holds, and the RFC is refused as not the certificate's.
        client.SetFiel(new FielData("M&M800101AB1", string.Empty, Convert.ToBase64String(cer),
            await File.ReadAllBytesAsync(company.KeyPath!), company.KeyPasswordEncrypted!));
        var conAmpersand = await client.SolicitarDescargaAsync(token, company.Rfc, string.Empty,
            "2026-01-06T00:00:00", "2026-01-31T00:00:00", "Recibidas", "CFDI");
        Assert.Equal("303", conAmpersand.CodEstatus);
    }

    /// <summary>A verification reply in the legacy form: the result's XML encoded inside VerificaResult.</summary>
    [Fact]
    public async Task Verificar_LegacyEncodedReply_IsParsed()
    {
        // HtmlEncode escapes the angle brackets, so the inner XML arrives as text content of
        // VerificaResult.
        var legacy = WebUtility.HtmlEncode("<Verificacion><Estado>Terminado</Estado><Codigo>5000</Codigo>" +
            "<Paquete>ID_01</Paquete><Paquete>ID_02</Paquete></Verificacion>");
        // Respuesta returns the same body for every request, so no network is involved.
        var client = new SatSoapClient(new HttpClient(new Respuesta(
            "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><VerificaSolicitudDescargaResponse " +
            $"xmlns=\"http://DescargaMasivaTerceros.sat.gob.mx\"><VerificaResult>{legacy}</VerificaResult></VerificaSolicitudDescargaResponse></s:Body></s:Envelope>")),
            NullLogger<SatSoapClient>.Instance);
        using var rsa = RSA.Create(2048);
        // SetFiel is still called before verifying; the key, issuer and serial here are
        // placeholders.
        client.SetFiel("EPR800101AB1", string.Empty, string.Empty, DotNetUtilities.GetRsaKeyPair(rsa).Private, "CN=AC", "1");

        var result = await client.VerificarSolicitudAsync("token", "EPR800101AB1", string.Empty, "ID");
        // The parser maps the code 5000 to StatusCode 5 and keeps both package ids in order.
        Assert.Equal((5, "5000", "ID_01;ID_02"), (result.StatusCode, result.Codigo, string.Join(";", result.PaquetesIds)));
    }

    /// <summary>
    /// The primary constructor captures the XML body, and every request gets it back with status
    /// 200 OK.
    /// </summary>
    private sealed class Respuesta(string xml) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(xml) });
    }
}
