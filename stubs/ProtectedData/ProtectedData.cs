// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into the web
// app off Windows only (see LabPortal.Web.csproj); on Windows the real package is used. It holds
// just what SecretProtect calls. A blob is AES-GCM encrypted and authenticated with a random
// machine key, created once in CommonApplicationData/LabPortal/dpapi.key (LABPORTAL_DPAPI_KEY
// names another file); the entropy is the associated data, so other entropy fails to unprotect.
// Both scopes use the machine key. Blob: nonce (12) | tag (16) | cipher text.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

internal static class ProtectedData
{
    private static readonly Lazy<byte[]> Key = new(LoadKey);

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var blob = new byte[28 + userData.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, 12));
        using var aes = new AesGcm(Key.Value, 16);
        aes.Encrypt(blob.AsSpan(0, 12), userData, blob.AsSpan(28), blob.AsSpan(12, 16), optionalEntropy);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("The data is not a protected blob.");
        var plain = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Key.Value, 16);
        // A changed blob, another machine's key or other entropy fails the tag check here.
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain, optionalEntropy);
        return plain;
    }

    private static byte[] LoadKey()
    {
        var path = Environment.GetEnvironmentVariable("LABPORTAL_DPAPI_KEY") is { Length: > 0 } p ? p
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LabPortal", "dpapi.key");
        if (!File.Exists(path))
        {
            // Written aside and moved in, so a second process never reads half a key.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var temp = path + "." + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(temp, RandomNumberGenerator.GetBytes(32));
            try { File.Move(temp, path); }
            catch (IOException) { File.Delete(temp); } // another process made it first
        }
        var key = File.ReadAllBytes(path);
        if (key.Length != 32) throw new CryptographicException($"The key file {path} is not a 32-byte key.");
        return key;
    }
}
