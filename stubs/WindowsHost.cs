// Stand-in for the Windows host of ChestCounter.Agent, compiled in only off Windows: the Windows check and DPAPI (ProtectedData)
// for the current user, as AES-GCM under a random key kept in a file that only the user can read.
static class OperatingSystem
{
    /// <summary>
    /// Always true in this stub, unlike .NET, which reports the real platform.
    /// </summary>
    public static bool IsWindows() => true;
}

namespace System.Security.Cryptography
{
    public enum DataProtectionScope { CurrentUser, LocalMachine }

    public static class ProtectedData
    {
        static byte[] Key()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WindowsHost", "dpapi.key");
            if (File.Exists(path)) return File.ReadAllBytes(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var key = RandomNumberGenerator.GetBytes(32);
            using (var file = new FileStream(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite })) file.Write(key);
            return key;
        }

        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            var blob = new byte[28 + userData.Length];
            RandomNumberGenerator.Fill(blob.AsSpan(0, 12));
            using var aes = new AesGcm(Key(), 16);
            aes.Encrypt(blob.AsSpan(0, 12), userData, blob.AsSpan(28), blob.AsSpan(12, 16), optionalEntropy);
            return blob;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < 28) throw new CryptographicException("Invalid protected data.");
            var plain = new byte[encryptedData.Length - 28];
            using var aes = new AesGcm(Key(), 16);
            aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain, optionalEntropy);
            return plain;
        }
    }
}
