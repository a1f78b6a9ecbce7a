// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into the auth
// libraries only when the build is not on Windows; Windows builds use the real package.
// Like DPAPI it really encrypts: the key comes from the current user's own master key (a random
// file in the user's local application data, made on first use) and the caller's entropy, so
// other entropy or another user cannot read the bytes.
using System.IO;

namespace System.Security.Cryptography
{
    internal enum DataProtectionScope
    {
        CurrentUser
    }

    internal static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var result = new byte[NonceSize + TagSize + userData.Length];
            using (var aes = new AesGcm(GetKey(optionalEntropy), TagSize))
                aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));
            nonce.CopyTo(result, 0);
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < NonceSize + TagSize)
                throw new CryptographicException("The data is not protected data.");
            var result = new byte[encryptedData.Length - NonceSize - TagSize];
            using (var aes = new AesGcm(GetKey(optionalEntropy), TagSize))
                aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                    encryptedData.AsSpan(NonceSize, TagSize), result);
            return result;
        }

        private static byte[] GetKey(byte[] entropy)
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            var keyFile = Path.Combine(folder, "dpapi-standin", "master.key");
            if (!File.Exists(keyFile))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(keyFile));
                try
                {
                    // readable by this user alone, as DPAPI's master keys are (this file is built only off Windows)
#pragma warning disable CA1416
                    using var stream = new FileStream(keyFile, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite });
#pragma warning restore CA1416
                    stream.Write(RandomNumberGenerator.GetBytes(32));
                }
                catch (IOException) when (File.Exists(keyFile))
                {
                    // another process made it first
                }
            }
            var master = File.ReadAllBytes(keyFile);
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, master, 32, entropy ?? Array.Empty<byte>());
        }
    }
}
