/*
 * Signs and verifies response objects with RSA over their own JSON form. Sign and
 * HasValidSignature both call Serialize, which blanks Signature, serializes the object's runtime
 * type to UTF-8 JSON and then puts the old value back, so the signature never covers itself. The
 * signature is RSA SHA-256 with PKCS#1 v1.5 padding, stored as Base64; verification passes only if
 * the verifier's serialization yields the same bytes as the signer's.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Alnolix.Common.Authorization.UserApplicationsApiModel
{
    public static class ISignableExtensions
    {
        public static void Sign(this ISignable signable, RSA rsa)
        {
            var serialized = Serialize(signable);
            var bytes = rsa.SignData(serialized, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            signable.Signature = EncodeSignature(bytes);
        }

        public static bool HasValidSignature(this ISignable signable, RSA rsa, out string status)
        {
            // A null, empty or whitespace signature returns false with status "not signed" before
            // any RSA work.
            if (string.IsNullOrWhiteSpace(signable.Signature))
            {
                status = "not signed";
                return false;
            }

            var serialized = Serialize(signable);
            var bytes = DecodeSignature(signable.Signature);

            if (rsa.VerifyData(serialized, bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                status = "ok";
                return true;
            }
            else
            {
                status = "invalid signature";
                return false;
            }
        }

        private static byte[] Serialize(ISignable signable)
        {
            // We will remove the signature resetting it to null while serializing.

            var signature = signable.Signature;

            try
            {
                signable.Signature = null;

                // Serializing by the runtime type rather than ISignable includes every derived
                // property, such as Applications or Buckets.
                var serialized = JsonSerializer.Serialize(signable, signable.GetType());
                var bytes = Encoding.UTF8.GetBytes(serialized);

                return bytes;
            }
            finally
            {
                signable.Signature = signature;
            }
        }

        private static string EncodeSignature(byte[] bytes)
        {
            return System.Convert.ToBase64String(bytes);
        }

        private static byte[] DecodeSignature(string s)
        {
            return System.Convert.FromBase64String(s);
        }
    }
}
