// Stand-in for Windows' data protection (DPAPI: System.Security.Cryptography.ProtectedData) that Guest3 keeps the remembered
// login with, compiled only off Windows: the data is sealed with AES-GCM under a key of the current user's, made once at random;
// the sealed data is nonce (12) | tag (16) | ciphertext.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser }

public static class ProtectedData
{
    private static byte[] UserKey()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalmeTro");
        var path = Path.Combine(folder, "protection.key");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(folder);
            using var file = new FileStream(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite });
            file.Write(RandomNumberGenerator.GetBytes(32));
        }
        return File.ReadAllBytes(path);
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var sealedData = new byte[28 + userData.Length];
        RandomNumberGenerator.Fill(sealedData.AsSpan(0, 12));
        using var aes = new AesGcm(UserKey(), 16);
        aes.Encrypt(sealedData.AsSpan(0, 12), userData, sealedData.AsSpan(28), sealedData.AsSpan(12, 16), optionalEntropy);
        return sealedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var userData = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(UserKey(), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), userData, optionalEntropy);
        return userData;
    }
}
