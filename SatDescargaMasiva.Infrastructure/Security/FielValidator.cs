/*
 * Opens a FIEL private key file with a password and reports, as a flag and a Spanish message,
 * whether it yields a private key. PEM text goes through PemReader with a password callback, and
 * anything else is treated as encrypted PKCS#8 DER. Any exception while reading or decrypting is
 * reported as a wrong password.
 */
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace SatDescargaMasiva.Infrastructure.Security;

/// <summary>
/// Checks that a FIEL .key (encrypted PKCS#8 DER, or PEM) opens with the given password.
/// </summary>
public static class FielValidator
{
    public static (bool isValid, string errorMessage) ValidateKeyPassword(string keyPath, string password)
    {
        // A blank path or a missing file returns before any read is tried.
        if (string.IsNullOrWhiteSpace(keyPath) || !File.Exists(keyPath))
            return (false, "No se encontró el archivo de llave .key.");

        try
        {
            var keyBytes = File.ReadAllBytes(keyPath);
            object? key;
            // A file starting with five dashes, as every PEM block header does, is read as text. A
            // shorter or binary file goes to the DER branch.
            if (keyBytes.Length >= 5 && Encoding.ASCII.GetString(keyBytes, 0, 5) == "-----")
            {
                using var reader = new StringReader(Encoding.UTF8.GetString(keyBytes));
                key = new PemReader(reader, new PasswordFinder(password)).ReadObject();
            }
            else
            {
                key = PrivateKeyFactory.DecryptKey(password.ToCharArray(), keyBytes);
            }

            // PEM may yield a key pair and DER a private key parameter. A public key, another
            // object or a null result gives the invalid-key message instead.
            return key is AsymmetricCipherKeyPair or AsymmetricKeyParameter { IsPrivate: true }
                ? (true, string.Empty)
                : (false, "El archivo .key no contiene una llave privada válida.");
        }
        catch (Exception)
        {
            // BouncyCastle reports a wrong password as a cipher, padding or ASN.1 error.
            return (false, "La contraseña de la llave privada no es válida.");
        }
    }

    /// <summary>
    /// PemReader asks for the password only when the PEM block is encrypted.
    /// </summary>
    private sealed class PasswordFinder(string password) : IPasswordFinder
    {
        public char[] GetPassword() => password.ToCharArray();
    }
}
