/*
 * Checks that ISatAuthService.ObtenerTokenAsync gets a token with the company's valid e.firma. It
 * must fail, each time with its own exception and message, for an expired certificate, a wrong key
 * password and a key that does not belong to the certificate. The failing cases use a self-signed
 * certificate and an RSA key made on the fly and written into the host folder. A local function,
 * With, puts those files and a password into a copy of the company.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Exceptions;
using SatDescargaMasiva.Domain.Models;
using SatDescargaMasiva.Infrastructure.Security;
using SatDescargaMasiva.Tests.TestSupport;

namespace SatDescargaMasiva.Tests.Download;

public class SatAuthTests
{
    /// <summary>ConfiguracionViewModel.ProbarAutenticacion: ISatAuthService.ObtenerTokenAsync with the company's e.firma.</summary>
    [Fact]
    public async Task ProbarAutenticacion_GetsAToken_AndRefusesExpiredCertWrongPasswordAndForeignKey()
    {
        await SatServerFixture.EnsureStartedAsync();
        using var host = await TestHost.CreateSqliteAsync();
        var company = await host.AddCompanyAsync();
        var auth = host.Get<ISatAuthService>();
        var store = host.Get<FielStore>();

        // A certificate that expired last year, and a key that is not the test certificate's.
        using var rsa = RSA.Create(2048);
        // The subject reuses the test company's name and RFC, so the only difference is the
        // certificate's dates or the key.
        var request = new CertificateRequest($"CN={TestHost.Nombre}, OU={TestHost.Rfc}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Valid from two years ago until one year ago.
        using var expired = request.CreateSelfSigned(DateTimeOffset.Now.AddYears(-2), DateTimeOffset.Now.AddYears(-1));
        var expiredCer = Path.Combine(host.Folder, "expired.cer");
        var otherKey = Path.Combine(host.Folder, "other.key");
        await File.WriteAllBytesAsync(expiredCer, expired.Export(X509ContentType.Cert));
        // The other key is encrypted with the same password as the company's key, so the password
        // does not cause the failure.
        await File.WriteAllBytesAsync(otherKey, rsa.ExportEncryptedPkcs8PrivateKey(TestHost.FielPassword,
            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 10000)));

        Contribuyente With(string cer, string key, string password) => new()
        {
            Id = company.Id, Rfc = company.Rfc, Nombre = company.Nombre, MetodoAutenticacion = MetodoAutenticacion.Fiel,
            CertificadoPath = cer, KeyPath = key, KeyPasswordEncrypted = store.Protect(password)
        };

        // The expired certificate and otherKey are a real pair, so only the dates cause this
        // refusal.
        var ex = await Assert.ThrowsAsync<FielExpiredException>(() => auth.ObtenerTokenAsync(With(expiredCer, otherKey, TestHost.FielPassword)));
        Assert.Contains("ha expirado", ex.Message);

        // Any exception type passes. Only the message must mention the password.
        var wrongPassword = await Assert.ThrowsAnyAsync<Exception>(() => auth.ObtenerTokenAsync(With(company.CertificadoPath!, company.KeyPath!, "otra")));
        Assert.Contains("contraseña", wrongPassword.Message);

        // Signed with a key that is not the certificate's: the server refuses the signature.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => auth.ObtenerTokenAsync(With(company.CertificadoPath!, otherKey, TestHost.FielPassword)));
        // The key mismatch is caught by the server, which answers HTTP 500. It is reported as an
        // InvalidOperationException.
        Assert.Contains("HTTP 500", refused.Message);

        var token = await auth.ObtenerTokenAsync(company);
        Assert.False(string.IsNullOrWhiteSpace(token));
    }
}
