using System;
using System.IO;
using System.Threading.Tasks;
using Alnolix.Common.Authorization.AuthLib;
using Alnolix.Common.Authorization.AuthLib.Authentication;
using Alnolix.Common.Authorization.AuthLib.Data;
using Alnolix.Common.Authorization.AuthLib.Utils;
using Servers;
using SignIn;
using VelreTro.Tests.Authorization;

namespace VelreTro.Tests.Common
{
    /// <summary>
    /// Initialises the Common library once per test run in a data folder of its own, with the
    /// staging services pointed at the loopback stub servers, as VelreTro started with
    /// --UseStagingServices --StagingApiAddress does.
    /// </summary>
    public static class CommonSetup
    {
        public static readonly string DataDir = Directory.CreateTempSubdirectory("common-authlib-").FullName;
        public static readonly string DebugSettingsFile = Path.Combine(DataDir, "debug-settings.json");
        public static readonly StubServers Servers = StubServers.Start();

        /// <summary>
        /// As VelreTro's LauncherAuthLibOptions fills them (its members are those of
        /// CommandLineOptions, which is why the tests use that class).
        /// </summary>
        public static readonly CommandLineOptions Options = new()
        {
            DataDir = DataDir,
            DebugSettingsFile = DebugSettingsFile,
            UseStagingServices = true,
            StagingApiAddress = Servers.ApiAddress.ToString(),
        };

        public static void EnsureInitialized() => AuthLibInitializer.Initialize(Options).GetAwaiter().GetResult();

        /// <summary>
        /// Puts a signed-in user into the library's MSAL token cache (the sign-in stand-in) for the
        /// staging B2C client, then lets the library read its sign-in status.
        /// </summary>
        public static async Task SignIn(string email = "user@example.com")
        {
            EnsureInitialized();
            CachedSignIn.Put(bytes => new LocalFileStorage(new Guid(AuthLibSetup.MsalCacheId)).SaveBytes(bytes),
                typeof(UserAuthentication).Assembly, email, "Test User");
            await UserAuthentication.UpdateSignInStatus();
        }

        /// <summary>UserAuthentication.SignOut, waiting as AuthLibSetup.SignedOut does.</summary>
        public static Task SignOut() => AuthLibSetup.SignedOut(typeof(UserAuthentication), () => UserAuthentication.SignOut());
    }
}
