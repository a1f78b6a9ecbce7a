/*
 * Loads the RSA public key used to verify signed replies, choosing the staging or production key
 * embedded in the assembly, and exposes it through the static RSA property.
 */
using System.IO;
using System.Security.Cryptography;
using Alnolix.Authorization.Logger;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Alnolix.Authorization.AuthLib.Utils
{
    public static class AlnolixAuthKeyHelper
    {
        /// <summary>
        /// Null until Initialize runs; OfflineApplicationsCache reads it when verifying stored
        /// signatures.
        /// </summary>
        public static RSA? RSA { get; private set; }

        public static void Initialize(bool useStagingServices = false)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resource = "Alnolix.Authorization.AuthLib.Keys.AlnolixAuth-production-key-public.pem";

            if (useStagingServices)
            {
                Log.Instance.Write("auth keys init: staging");
                resource = "Alnolix.Authorization.AuthLib.Keys.AlnolixAuth-staging-key-public.pem";
            }

            // A missing resource gives a null stream, which makes the StreamReader constructor
            // throw.
            using var stream = assembly.GetManifestResourceStream(resource);
            using var reader = new StreamReader(stream!);

            var cerBytes = new PemReader(reader).ReadObject() as RsaKeyParameters;
            var rsaParams = DotNetUtilities.ToRSAParameters(cerBytes);

            RSA = new RSACryptoServiceProvider();
            RSA.ImportParameters(rsaParams);
        }
    }
}
