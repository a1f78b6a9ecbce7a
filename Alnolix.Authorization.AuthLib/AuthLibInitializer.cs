/*
 * Runs the library's one-time startup inside one logged block. It copies options into static
 * settings and optionally starts syncing debug settings from a file. It then initializes the
 * hardware ID, user authentication, offline cache, time checker and key helper, in that order.
 */
using System;
using System.Threading.Tasks;
using Alnolix.Authorization.AuthLib.Authentication;
using Alnolix.Authorization.AuthLib.Debugging;
using Alnolix.Authorization.AuthLib.Utils;
using Alnolix.Authorization.Logger;

namespace Alnolix.Authorization.AuthLib
{
    public static class AuthLibInitializer
    {
        /// <summary>
        /// Set only after every step succeeds, so if a step throws, the next Initialize call starts
        /// again from the beginning.
        /// </summary>
        public static bool IsInitialized = false;
        public static async Task Initialize(AlnolixAuthOptions options)
        {
            await Log.Instance.RunAsyncBlockWithLogging("auth lib init", async log =>
            {
                if (IsInitialized)
                {
                    log("already initialized");
                    return;
                }

                // Set before any hardware ID is computed, because the default ID includes the user
                // name formatted by this flag.
                EnvironmentUtils.UseLowercaseUsername = options.UseLowercaseProfileName;
                log($"lowercase profile: {options.UseLowercaseProfileName}");

                LocalFileStorage.DataDir = options.DataDir;
                log($"data dir: {options.DataDir}");

                if (options.DebugSettingsFile != null)
                {
                    log("debug settings sync");
                    await FileSynchronizedSettings<AuthLibDebugSettings>.StartFileSync(options.DebugSettingsFile);
                }

                log("hardware id");
                HardwareId.Initialize();

                log("user auth");
                UserAuthentication.Initialize(options.UseStagingServices);

                log("offline cache");
                OfflineApplicationsCache.Initialize();

                log("time");
                TimeChecker.Instance.Initialize();

                log("keys");
                AlnolixAuthKeyHelper.Initialize(options.UseStagingServices);

                IsInitialized = true;
            });
        }

        /// <summary>
        /// Releases only the time checker; the other initialized parts are left as they are.
        /// </summary>
        public static void Dispose()
        {
            TimeChecker.Instance.Dispose();
        }
    }
}
