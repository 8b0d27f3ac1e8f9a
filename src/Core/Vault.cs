using System.IO;
using System.Security.Cryptography;

namespace Stash.Core;

/// <summary>The one key that locks the history: the database's and every stored picture's.
/// Made once, kept beside the data sealed for this Windows user (DPAPI).</summary>
public static class Vault
{
    /// <summary>
    /// Loaded once, on first use. If loading throws, Lazy keeps the exception, and every later use
    /// of Key throws it again.
    /// </summary>
    private static readonly Lazy<byte[]> Made = new(LoadKey);

    public static byte[] Key => Made.Value;

    private static string KeyFile => Path.Combine(Paths.BaseDir, "key.bin");

    private static byte[] LoadKey()
    {
        Paths.EnsureDataDir();
        // An existing key file is never replaced. A key that fails to unseal throws rather than a
        // new key being made, which would leave the stored data unreadable.
        if (File.Exists(KeyFile))
        {
            var kept = File.ReadAllBytes(KeyFile);
            return OperatingSystem.IsWindows() ? Unseal(kept) : kept;
        }

        // 32 bytes is an AES-256 key.
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(KeyFile, OperatingSystem.IsWindows() ? Seal(key) : key);
        return key;
    }

    // DPAPI in methods of their own: where it does not exist, nothing that reaches them is compiled.
    private static byte[] Seal(byte[] key) => ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser);
    private static byte[] Unseal(byte[] kept) => ProtectedData.Unprotect(kept, null, DataProtectionScope.CurrentUser);

    /// <summary>Nonce, tag, then the sealed bytes.</summary>
    public static void WriteFile(string path, byte[] data)
    {
        // A fresh random nonce for every write, since GCM must not use one nonce twice with the
        // same key. The 12-byte nonce and 16-byte tag make a 100-byte picture a 128-byte file.
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        var sealedData = new byte[data.Length];
        using (var aes = new AesGcm(Key, tag.Length)) aes.Encrypt(nonce, data, sealedData, tag);
        File.WriteAllBytes(path, [.. nonce, .. tag, .. sealedData]);
    }

    /// <returns>The plain bytes, or null when the file is missing or does not open with this key.</returns>
    public static byte[]? ReadFile(string path)
    {
        try
        {
            var all = File.ReadAllBytes(path);
            int n = AesGcm.NonceByteSizes.MaxSize, t = AesGcm.TagByteSizes.MaxSize;
            // Too short to have come from WriteFile.
            if (all.Length < n + t) return null;
            var data = new byte[all.Length - n - t];
            using var aes = new AesGcm(Key, t);
            // A wrong key or an altered file fails the tag check, throws CryptographicException,
            // and gives null below. A missing file throws an IOException.
            aes.Decrypt(all.AsSpan(0, n), all.AsSpan(n + t), all.AsSpan(n, t), data);
            return data;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }
}
