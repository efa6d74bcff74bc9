using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SatDescargaMasiva.Infrastructure.Security;

/// <summary>
/// Keeps the licence granted by the licence server in a file under the user's application-data
/// folder, protected with the user's local key so that it cannot be written by hand; a file that
/// cannot be read back counts as no licence.
/// </summary>
public class LicenseStore
{
    private static string LicensePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SatDescargaMasiva", "license.dat");

    public LicenseData? LoadLicense()
    {
        if (!File.Exists(LicensePath)) return null;
        try
        {
            var key = LocalKeyProtector.LoadOrCreateKey(LocalKeyProtector.UserKeyPath);
            return JsonSerializer.Deserialize<LicenseData>(LocalKeyProtector.Unprotect(File.ReadAllBytes(LicensePath), key));
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            return null;
        }
    }

    public void SaveLicense(LicenseData license)
    {
        var key = LocalKeyProtector.LoadOrCreateKey(LocalKeyProtector.UserKeyPath);
        Directory.CreateDirectory(Path.GetDirectoryName(LicensePath)!);
        File.WriteAllBytes(LicensePath, LocalKeyProtector.Protect(JsonSerializer.SerializeToUtf8Bytes(license), key));
    }

    /// <summary>
    /// A stable id of this machine: the first 16 hex digits of the SHA-256 of its name.
    /// </summary>
    public string GetMachineId() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant())))[..16];
}

public class LicenseData
{
    public string? Serial { get; set; }

    /// <summary>
    /// "demo", "single"/"single-user", "multi"/"multi-user" or "expired".
    /// </summary>
    public string? LicenseType { get; set; }

    public DateTime? ActivatedAt { get; set; }
    public DateTime? Expires { get; set; }
}
