/*
 * Covers how the e.firma is stored and loaded. A certificate and key are saved centrally, with the
 * key and password encrypted by FielEncryptionService. IFielLoader loads them back into a
 * Contribuyente, and ISatAuthService then uses them to get a token from the local SAT server.
 * Smaller tests check that FielStore output from one instance opens in another, that
 * FielEncryptionService decrypts only with the master key in its own folder, and that
 * FielValidator opens the key file only with its password.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.Infrastructure.Security;
using SatDescargaMasiva.Tests.TestSupport;

namespace SatDescargaMasiva.Tests.Services;

public class FielJobTests
{
    [Fact]
    public async Task CentralFiel_SavedAsConfiguracionDoes_LoadsBackThroughFielLoader()
    {
        using var host = await TestHost.CreateSqliteAsync();
        var company = await host.AddCompanyAsync();
        var encryption = host.Get<FielEncryptionService>();
        var cer = await File.ReadAllBytesAsync(TestHost.DataPath("Fiel", "test.cer"));
        var key = await File.ReadAllBytesAsync(TestHost.DataPath("Fiel", "test.key"));

        // As ConfiguracionViewModel stores it centrally.
        encryption.EnsureMasterKey();
        using (var scope = host.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IFielRepository>().SaveAsync(new FielCentral
            {
                ContribuyenteId = company.Id,
                CertificadoData = cer,
                KeyEncrypted = encryption.Encrypt(key),
                PasswordEncrypted = encryption.Encrypt(System.Text.Encoding.UTF8.GetBytes(TestHost.FielPassword))
            });

        using var loadScope = host.Services.CreateScope();
        var loader = loadScope.ServiceProvider.GetRequiredService<IFielLoader>();
        var loaded = new Contribuyente { Id = company.Id, Rfc = company.Rfc };
        // The loader fills the passed Contribuyente with the certificate bytes and the decrypted
        // key bytes. It also stores the password protected again with FielStore rather than as
        // plain text.
        Assert.True(await loader.PrepararFielCentralAsync(loaded));
        Assert.Equal(cer, loaded.CertificadoData);
        Assert.Equal(key, loaded.KeyRawBytes);
        Assert.Equal(TestHost.FielPassword, Plain(host.Get<FielStore>().Unprotect(loaded.KeyPasswordEncrypted)));

        // An id with no central record makes the loader return false instead of throwing.
        Assert.False(await loader.PrepararFielCentralAsync(new Contribuyente { Id = company.Id + 1 }));

        // SatAuthClient.CargarFiel's path: a company whose FIEL lives only centrally signs in.
        await SatServerFixture.EnsureStartedAsync();
        // The FIEL_CENTRAL:{id} paths direct the sign-in to the central record instead of files on
        // disk.
        var central = new Contribuyente
        {
            Id = company.Id, Rfc = company.Rfc, MetodoAutenticacion = Domain.Models.MetodoAutenticacion.Fiel,
            CertificadoPath = $"FIEL_CENTRAL:{company.Id}", KeyPath = $"FIEL_CENTRAL:{company.Id}"
        };
        // A non-blank token means the centrally stored key and password worked against the SAT
        // server started above.
        Assert.False(string.IsNullOrWhiteSpace(await host.Get<ISatAuthService>().ObtenerTokenAsync(central)));
    }

    [Fact]
    public void FielStore_WhatOneInstanceProtects_AnotherUnprotects()
    {
        var protectedBytes = new FielStore().Protect("clave secreta");
        // The protected bytes must differ from the plain UTF-8 bytes of the text.
        Assert.NotEqual("clave secreta"u8.ToArray(), protectedBytes);
        Assert.Equal("clave secreta", Plain(new FielStore().Unprotect(protectedBytes)));
    }

    [Fact]
    public void FielEncryptionService_RoundTrip_AndOtherMasterKeyFails()
    {
        var folder = Directory.CreateTempSubdirectory("satdm-key-").FullName;
        var service = new FielEncryptionService(folder);
        service.EnsureMasterKey();
        var encrypted = service.Encrypt([1, 2, 3]);
        // A second instance on the same folder uses the same master key, so it decrypts. An
        // instance on a new, empty folder throws CryptographicException.
        Assert.Equal(new byte[] { 1, 2, 3 }, new FielEncryptionService(folder).Decrypt(encrypted));
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(
            () => new FielEncryptionService(Directory.CreateTempSubdirectory("satdm-key-").FullName).Decrypt(encrypted));
    }

    [Fact]
    public void FielValidator_OpensTheKeyOnlyWithItsPassword()
    {
        var keyPath = TestHost.DataPath("Fiel", "test.key");
        Assert.Equal((true, string.Empty), FielValidator.ValidateKeyPassword(keyPath, TestHost.FielPassword));
        var (isValid, error) = FielValidator.ValidateKeyPassword(keyPath, "otra");
        Assert.False(isValid);
        // On a wrong password, the error message mentions the password (contraseña).
        Assert.Contains("contraseña", error);
    }

    /// <summary>
    /// Copies a SecureString into a managed string through a BSTR. The unmanaged copy is zeroed and
    /// freed even if the conversion throws.
    /// </summary>
    private static string Plain(System.Security.SecureString secure)
    {
        var ptr = Marshal.SecureStringToBSTR(secure);
        try { return Marshal.PtrToStringBSTR(ptr); }
        finally { Marshal.ZeroFreeBSTR(ptr); }
    }
}
