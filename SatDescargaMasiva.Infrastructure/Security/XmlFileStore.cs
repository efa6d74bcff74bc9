using System.Security.Cryptography;
using System.Text;
using SatDescargaMasiva.Domain.Interfaces;

namespace SatDescargaMasiva.Infrastructure.Security;

/// <summary>
/// Keeps CFDI XML files encrypted with the user's local key (same means as FielStore). Files that
/// the program writes as plain XML are read back as they are; a file that carries the encrypted
/// header but can't be decrypted gives a CryptographicException.
/// </summary>
public class XmlFileStore : IXmlFileStore
{
    private static readonly byte[] Header = "SDMXML1\n"u8.ToArray();

    public void SaveEncrypted(string filePath, string xmlContent)
    {
        var key = LocalKeyProtector.LoadOrCreateKey(LocalKeyProtector.UserKeyPath);
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        File.WriteAllBytes(filePath, [.. Header, .. LocalKeyProtector.Protect(Encoding.UTF8.GetBytes(xmlContent), key)]);
    }

    public string LoadDecrypted(string filePath)
    {
        var data = File.ReadAllBytes(filePath);
        if (!data.AsSpan().StartsWith(Header))
            return Encoding.UTF8.GetString(data).TrimStart('\uFEFF');

        var key = LocalKeyProtector.LoadOrCreateKey(LocalKeyProtector.UserKeyPath);
        return Encoding.UTF8.GetString(LocalKeyProtector.Unprotect(data.AsSpan(Header.Length), key));
    }

    public bool TryLoadDecrypted(string filePath, out string xmlContent, out string errorMessage)
    {
        xmlContent = string.Empty;
        errorMessage = string.Empty;
        try
        {
            xmlContent = LoadDecrypted(filePath);
            return true;
        }
        catch (CryptographicException)
        {
            errorMessage = "No se pudo descifrar el archivo XML (fue cifrado con otra llave o está dañado).";
        }
        catch (IOException ex)
        {
            errorMessage = $"No se pudo leer el archivo XML: {ex.Message}";
        }
        catch (UnauthorizedAccessException ex)
        {
            errorMessage = $"No se pudo leer el archivo XML: {ex.Message}";
        }
        return false;
    }

    public bool FileExists(string filePath) => File.Exists(filePath);
}
