/*
 * Signs and verifies ISignable objects with RSA, SHA-256 and PKCS#1 v1.5 padding over their UTF-8
 * JSON, and stores the signature as Base64. Both paths build their bytes through Serialize. A
 * property change after signing, or different serializer settings on the other side, therefore
 * fails verification.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Alnolix.Authorization.UserApplicationsApiModel
{
    public static class ISignableExtensions
    {
        public static void Sign(this ISignable signable, RSA rsa)
        {
            var bytes = Serialize(signable);
            var signature = rsa.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            signable.Signature = EncodeSignature(signature);
        }

        public static bool HasValidSignature(this ISignable signable, RSA rsa, out string status)
        {
            // A null, empty or whitespace-only signature fails before any RSA work.
            if (string.IsNullOrWhiteSpace(signable.Signature))
            {
                status = "not signed";
                return false;
            }

            var bytes = Serialize(signable);
            // Malformed Base64 makes this throw FormatException instead of returning false.
            var signature = DecodeSignature(signable.Signature);

            var valid = rsa.VerifyData(bytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            status = valid ? "ok" : "invalid signature";

            return valid;
        }

        private static byte[] Serialize(ISignable signable)
        {
            var sig = signable.Signature;
            try
            {
                // Blanked so the signature never covers itself; default options still write it
                // into the JSON as null.
                signable.Signature = null;

                // Serializes by runtime type, so all public properties of the concrete class are
                // signed, not just the interface's Signature.
                var s = JsonSerializer.Serialize(signable, signable.GetType());
                return Encoding.UTF8.GetBytes(s);
            }
            finally
            {
                // Restored even when serialization throws; meanwhile, other threads reading the
                // object may briefly see null.
                signable.Signature = sig;
            }
        }

        private static string EncodeSignature(byte[] bytes)
        {
            return Convert.ToBase64String(bytes);
        }

        private static byte[] DecodeSignature(string s)
        {
            return Convert.FromBase64String(s);
        }
    }
}
