using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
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
    /// the certificate's, as the registered ISatDownloadService reports it to DescargaMasivaService.
    /// </summary>
    [Fact]
    public async Task UnknownToken_UnknownRequest_AndForeignSignature_AreReportedAsTheServiceExpects()
    {
        var (host, company) = await DescargaMasivaTests.StartAsync();
        using var _ = host;
        var token = await host.Get<ISatAuthService>().ObtenerTokenAsync(company);
        using var scope = host.Services.CreateScope();
        var client = scope.ServiceProvider.GetRequiredService<ISatDownloadService>();
        var cer = await File.ReadAllBytesAsync(company.CertificadoPath!);
        client.SetFiel(new FielData(company.Rfc, string.Empty, Convert.ToBase64String(cer),
            await File.ReadAllBytesAsync(company.KeyPath!), company.KeyPasswordEncrypted!));

        // Code 300 is what makes DescargaMasivaService renew the token.
        var sinToken = await client.VerificarSolicitudAsync("desconocido", company.Rfc, string.Empty, Guid.NewGuid().ToString());
        Assert.Equal(("300", true), (sinToken.CodEstatus, sinToken.IsError));
        await Assert.ThrowsAsync<SatDownloadException>(() =>
            client.DescargarPaqueteAsync("desconocido", company.Rfc, string.Empty, "X", "X_01", "CFDI"));

        var desconocida = await client.VerificarSolicitudAsync(token, company.Rfc, string.Empty, Guid.NewGuid().ToString());
        Assert.Equal(("Vencida", "5004", true), (desconocida.EstadoSolicitud, desconocida.CodEstatus, desconocida.IsError));

        // Signed with another key than the certificate it carries: refused, no request id.
        var certificate = new X509CertificateParser().ReadCertificate(cer);
        using var rsa = RSA.Create(2048);
        ((SatSoapClient)client).SetFiel(company.Rfc, string.Empty, Convert.ToBase64String(cer),
            DotNetUtilities.GetRsaKeyPair(rsa).Private, certificate.IssuerDN.ToString(), certificate.SerialNumber.ToString());
        var firmaAjena = await client.SolicitarDescargaAsync(token, company.Rfc, string.Empty,
            "2026-01-06T00:00:00", "2026-01-31T00:00:00", "Recibidas", "CFDI");
        Assert.Equal(("302", false), (firmaAjena.CodEstatus, firmaAjena.IsSuccess));
    }
}
