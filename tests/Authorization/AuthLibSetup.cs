using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Alnolix.Authorization.AuthLib;
using Alnolix.Authorization.AuthLib.Authentication;
using Alnolix.Authorization.AuthLib.Utils;
using Alnolix.Authorization.Logger;
using Servers;
using SignIn;

namespace VelreTro.Tests.Authorization
{
    /// <summary>Options as a host application hands them to the library.</summary>
    public class TestAuthOptions : AlnolixAuthOptions
    {
        public Guid AppId { get; set; } = Guid.NewGuid();
        public string CountryCode { get; set; }
        public string DataDir { get; set; }
        public string AddonsDir { get; set; }
        public bool NoSession { get; set; }
        public string DebugSettingsFile { get; set; }
        public string LogFile { get; set; }
        public bool ExtendConnectionTimeouts { get; set; }
        public bool UseStagingServices { get; set; } = true;
        public string StagingApiAddress { get; set; }
        public bool UseCustomProxy { get; set; }
        public bool UseLowercaseProfileName { get; set; }
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public bool ProxyUseDefaultCredentials { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }
    }

    /// <summary>Initialises the library once per test run, in a data folder of its own.</summary>
    public static class AuthLibSetup
    {
        public static readonly string DataDir = Directory.CreateTempSubdirectory("authlib-").FullName;

        public static void EnsureInitialized()
        {
            AuthLibInitializer.Initialize(new TestAuthOptions { DataDir = DataDir }).GetAwaiter().GetResult();
        }

        /// <summary>stubs/Servers on a free loopback port, for the whole run.</summary>
        public static readonly StubServers Servers = StubServers.Start();

        // Storage ids the library uses (staging where it differs), so a test can look at its files.
        public const string MsalCacheId = "6605C8DC-5253-4015-9449-A242C716D6F4";
        public const string OfflineTokensId = "0BDEDED4-05A7-43EC-A125-303457CA3C8A";
        public const string OfflineCacheId = "C2A7628E-E6A1-4887-9C02-B43B1C54E87E";
        public const string StoredTimeId = "1DDB3B1A-44B7-4510-863E-BB1C7F0603DA";
        public const string FixedHardwareIdId = "66BBE9FA-0F90-4E8B-A6B9-A59AE4564A68";

        public static LocalFileStorage Storage(string id) => new LocalFileStorage(new Guid(id));

        /// <summary>
        /// Signs out, then leaves a cached sign-in (stubs/SignIn) where the library's staging B2C
        /// client reads its token cache; the next silent sign-in answers from it.
        /// </summary>
        public static async Task<(string IdToken, string AccessToken)> PutCachedSignIn(string email = "ann@example.com", string name = "Ann Example")
        {
            EnsureInitialized();
            await SignOut();
            var cache = Storage(MsalCacheId);
            return CachedSignIn.Put(bytes => cache.SaveBytes(bytes), typeof(UserAuthentication).Assembly, email, name);
        }

        /// <summary>UserAuthentication.SignOut, waiting as <see cref="SignedOut"/> does.</summary>
        public static Task SignOut() => SignedOut(typeof(UserAuthentication), () => UserAuthentication.SignOut());

        /// <summary>
        /// Signs out, then waits until the watcher of the offline tokens file (userAuthentication's
        /// storage) has reported their deletion: a late report would sign out the next sign-in. The
        /// library's handler was added first, so it has run when this one has.
        /// </summary>
        public static async Task SignedOut(Type userAuthentication, Func<Task> signOut)
        {
            var tokens = userAuthentication.GetField("_localStorage", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var deleted = tokens.GetType().GetEvent("Deleted");
            var seen = !(bool)tokens.GetType().GetMethod("Exists").Invoke(tokens, null);
            FileSystemEventHandler onDeleted = (s, e) => seen = true;
            deleted.AddEventHandler(tokens, onDeleted);
            try
            {
                await signOut();
                await Until(() => seen);
            }
            finally
            {
                deleted.RemoveEventHandler(tokens, onDeleted);
            }
        }

        /// <summary>Waits up to 10 s for something a file watcher does.</summary>
        public static async Task<bool> Until(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(10))
                await Task.Delay(50);
            return condition();
        }
    }

    /// <summary>Collects what the library logs while it lives.</summary>
    public sealed class LogCapture : IDisposable
    {
        private readonly List<string> _lines = new();
        public LogCapture() => Log.Instance.MessageAdded += Add;
        private void Add(object sender, LogMessage m) { lock (_lines) _lines.Add(m.Text); }
        public string Text { get { lock (_lines) return string.Join("\n", _lines); } }
        public void Dispose() => Log.Instance.MessageAdded -= Add;
    }
}
