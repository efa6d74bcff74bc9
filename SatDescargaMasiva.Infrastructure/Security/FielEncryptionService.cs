namespace SatDescargaMasiva.Infrastructure.Security;

/// <summary>
/// Encrypts the central FIEL (key and password) with a machine-wide master key kept outside any
/// user's profile, since the central FIEL is shared by every client of the taxpayer.
/// </summary>
public class FielEncryptionService
{
    private readonly string _masterKeyPath;

    public FielEncryptionService(string? keyFolder = null)
    {
        keyFolder ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SatDescargaMasiva");
        _masterKeyPath = Path.Combine(keyFolder, "fiel-master.key");
    }

    public void EnsureMasterKey() => LocalKeyProtector.LoadOrCreateKey(_masterKeyPath);

    public byte[] Encrypt(byte[] data) =>
        LocalKeyProtector.Protect(data, LocalKeyProtector.LoadOrCreateKey(_masterKeyPath));

    public byte[] Decrypt(byte[] data) =>
        LocalKeyProtector.Unprotect(data, LocalKeyProtector.LoadOrCreateKey(_masterKeyPath));
}
