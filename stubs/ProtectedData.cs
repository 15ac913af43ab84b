/*
 * Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws
 * PlatformNotSupportedException off Windows. FlickClient.Core compiles this file in its place on
 * other systems. Data is encrypted with AES-GCM under a random 32-byte key kept in a file that only
 * the current user can read, under the user's local application data folder, so data protected
 * under another key fails to decrypt with CryptographicException, as it does under DPAPI. The
 * optional entropy is bound as associated data; both scopes use the user's key.
 */
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    private static string KeyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Flick", "protected-data.key");

    /// <summary>Returns nonce, tag and ciphertext, in that order.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[userData.Length];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
        return [.. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        // A wrong key or altered data throws AuthenticationTagMismatchException, a CryptographicException.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    /// <summary>Created on first use with mode 0600; a key another process created first wins.</summary>
    private static byte[] Key()
    {
        var path = KeyPath;
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            using var file = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
#pragma warning disable CA1416 // this file is compiled only off Windows
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
#pragma warning restore CA1416
            });
            file.Write(key);
            return key;
        }
        catch (IOException) when (File.Exists(path)) { return File.ReadAllBytes(path); }
    }
}
