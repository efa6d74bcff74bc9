using System.Security;
using System.Text;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;

namespace SatDescargaMasiva.Infrastructure.Security;

/// <summary>
/// Protects the FIEL key password with the current user's local key, so any instance on the same
/// machine and user can unprotect it.
/// </summary>
public class FielStore
{
    public byte[] Protect(string plainText)
    {
        var key = LocalKeyProtector.LoadOrCreateKey(LocalKeyProtector.UserKeyPath);
        return LocalKeyProtector.Protect(Encoding.UTF8.GetBytes(plainText ?? string.Empty), key);
    }

    public SecureString Unprotect(byte[]? protectedData)
    {
        var secure = new SecureString();
        if (protectedData is { Length: > 0 })
        {
            var key = LocalKeyProtector.LoadOrCreateKey(LocalKeyProtector.UserKeyPath);
            foreach (var c in Encoding.UTF8.GetString(LocalKeyProtector.Unprotect(protectedData, key)))
                secure.AppendChar(c);
        }
        secure.MakeReadOnly();
        return secure;
    }

    /// <summary>
    /// Loads the taxpayer's central FIEL into memory: certificate and key bytes, and the key
    /// password protected in this store's format. Returns false when the taxpayer has none.
    /// </summary>
    public async Task<bool> PrepararFielCentralAsync(
        int contribuyenteId,
        Contribuyente contribuyente,
        IFielRepository fielRepository,
        FielEncryptionService fielEncryptionService)
    {
        var fiel = await fielRepository.GetByContribuyenteIdAsync(contribuyenteId).ConfigureAwait(false);
        if (fiel == null || fiel.CertificadoData.Length == 0 || fiel.KeyEncrypted.Length == 0)
            return false;

        var password = fiel.PasswordEncrypted.Length > 0
            ? Encoding.UTF8.GetString(fielEncryptionService.Decrypt(fiel.PasswordEncrypted))
            : string.Empty;

        contribuyente.CertificadoData = fiel.CertificadoData;
        contribuyente.KeyRawBytes = fielEncryptionService.Decrypt(fiel.KeyEncrypted);
        contribuyente.KeyPasswordEncrypted = Protect(password);
        return true;
    }
}
