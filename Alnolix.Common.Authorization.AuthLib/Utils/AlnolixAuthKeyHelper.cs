/*
 * Loads the public RSA key embedded in this assembly as a PEM resource into a process-wide RSA
 * object. The staging resource is used when the flag is set and the production one otherwise. RSA
 * stays null until Initialize runs, and each call replaces it.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Alnolix.Common.Logger;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Alnolix.Common.Authorization.AuthLib.Utils
{
    public static class AlnolixAuthKeyHelper
    {
        public static RSA RSA { get; private set; }

        public static void Initialize(bool useStagingServices = false)
        {
            var assembly = Assembly.GetExecutingAssembly();

            var rsAsStream = "Alnolix.Common.Authorization.AuthLib.Keys.AlnolixAuth-production-key-public.pem";

            if (useStagingServices)
            {
                Log.Instance.Write("auth keys init: staging", LogLevels.Error);

                rsAsStream = "Alnolix.Common.Authorization.AuthLib.Keys.AlnolixAuth-staging-key-public.pem";
            }

            using (Stream stream = assembly.GetManifestResourceStream(rsAsStream))
            using (StreamReader streamReader = new StreamReader(stream))
            {
                var pemReader = new PemReader(streamReader);
                // A public-key PEM yields RsaKeyParameters, whose modulus and exponent
                // DotNetUtilities turns into the RSAParameters that ImportParameters accepts.
                var param = pemReader.ReadObject() as RsaKeyParameters;
                var key = DotNetUtilities.ToRSAParameters(param);

                RSA = new RSACryptoServiceProvider();
                RSA.ImportParameters(key);
            }
        }
    }
}
