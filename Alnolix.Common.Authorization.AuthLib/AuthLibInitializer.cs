/*
 * Runs the library's one-time startup inside a logged block. It copies option values into static
 * settings and starts file sync of debug settings when a file is given. Then it initializes
 * hardware id, user authentication, the offline cache, the time checker and the key helper in that
 * order, and marks the library initialized.
 */
using Alnolix.Common.Authorization.AuthLib.Authentication;
using Alnolix.Common.Authorization.AuthLib.Debugging;
using Alnolix.Common.Authorization.AuthLib.Utils;
using Alnolix.Common.Logger;
using System.Threading.Tasks;

namespace Alnolix.Common.Authorization.AuthLib
{
	public static class AuthLibInitializer
	{
		public static bool IsInitialized = false;

		public static async Task Initialize(IAlnolixAuthOptions options)
		{
			await Log.Instance.RunAsyncBlockWithLogging("auth lib init", async log =>
			{
				// A repeat call only logs and returns. IsInitialized is set only after every step
				// finishes, so if a step throws, a later call runs all steps again.
				if (IsInitialized)
				{
					log("already initialized");
					return;
				}

				EnvironmentUtils.UseLowercaseUsername = options.UseLowercaseProfileName;
				log($"lowercase profile: {options.UseLowercaseProfileName}");

				LocalFileStorage.DataDir = options.DataDir;
				log("data dir: " + options.DataDir);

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
		/// Only the time checker is released; IsInitialized stays true, so a later Initialize
		/// returns early.
		/// </summary>
		public static void Dispose()
		{
			TimeChecker.Instance.Dispose();
		}
	}
}
