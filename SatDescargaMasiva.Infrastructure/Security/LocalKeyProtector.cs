using System.Security.Cryptography;

namespace SatDescargaMasiva.Infrastructure.Security;

/// <summary>
/// AES-GCM protection with a random 256-bit key kept in a file, shared by FielStore, DbConfigStore,
/// XmlFileStore (the current user's key) and FielEncryptionService (the machine-wide master key).
/// Output layout: 12-byte nonce, 16-byte tag, ciphertext.
/// </summary>
internal static class LocalKeyProtector
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static string UserKeyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SatDescargaMasiva", "user.key");

    public static byte[] LoadOrCreateKey(string keyPath)
    {
        if (File.Exists(keyPath))
            return File.ReadAllBytes(keyPath);

        Directory.CreateDirectory(Path.GetDirectoryName(keyPath)!);
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(keyPath, key);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(keyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return key;
    }

    public static byte[] Protect(byte[] plain, byte[] key)
    {
        var result = new byte[NonceSize + TagSize + plain.Length];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plain, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));
        return result;
    }

    /// <summary>
    /// Throws CryptographicException when the data was protected with another key or altered.
    /// </summary>
    public static byte[] Unprotect(ReadOnlySpan<byte> data, byte[] key)
    {
        if (data.Length < NonceSize + TagSize)
            throw new CryptographicException("Los datos cifrados están incompletos.");

        var plain = new byte[data.Length - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(data[..NonceSize], data[(NonceSize + TagSize)..], data.Slice(NonceSize, TagSize), plain);
        return plain;
    }
}
