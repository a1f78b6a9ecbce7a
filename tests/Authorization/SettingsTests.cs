/*
 * Checks two parts of configuration handling. WebProxyHelper builds a WebProxy from host options
 * and logs a credentials line. Debug settings are synchronised from a JSON file and checked by
 * ThrowIfForceOffline. The file sync test changes the shared Current settings, so it deletes its
 * file at the end to reset them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Alnolix.Authorization.AuthLib;
using Alnolix.Authorization.AuthLib.Debugging;
using Alnolix.Authorization.Logger.Exceptions;
using Xunit;

namespace VelreTro.Tests.Authorization
{
    public class WebProxyTests
    {
        [Fact]
        public void CustomWebProxy_TakesDefaultGivenOrNoCredentials_AndNeverLogsThePassword()
        {
            var logged = new List<string>();
            // Every case uses the same host and port, so only the credential options differ; the
            // log callback gathers every message for the final checks.
            WebProxy Proxy(TestAuthOptions o)
            {
                o.ProxyHost = "http://proxy.example";
                o.ProxyPort = 3128;
                return WebProxyHelper.GetCustomWebProxy(o, (text, level) => logged.Add(text));
            }

            // With ProxyUseDefaultCredentials set, a given user name still leaves
            // UseDefaultCredentials true, and the log says "default".
            Assert.True(Proxy(new TestAuthOptions { ProxyUseDefaultCredentials = true, ProxyUsername = "ann" }).UseDefaultCredentials);

            var credential = Assert.IsType<NetworkCredential>(Proxy(new TestAuthOptions { ProxyUsername = "ann", ProxyPassword = "pw" }).Credentials);
            Assert.Equal(("ann", "pw"), (credential.UserName, credential.Password));

            var none = Proxy(new TestAuthOptions());
            Assert.Null(none.Credentials);
            Assert.False(none.UseDefaultCredentials);
            Assert.Equal(new Uri("http://proxy.example:3128/"), none.Address);
            Assert.True(none.BypassProxyOnLocal);

            // The three credentials lines come in call order; the password appears only as "***"
            // and in no message at all.
            Assert.Equal(new[] { "proxy credentials: default", "proxy credentials: ann / ***", "proxy credentials: none" },
                logged.Where(l => l.StartsWith("proxy credentials")));
            Assert.DoesNotContain(logged, l => l.Contains("pw"));
        }
    }

    public class DebugSettingsTests
    {
        [Fact]
        public async Task FileSync_LoadsTheFile_FollowsItsChanges_AndResetsWhenItGoes()
        {
            var file = Path.Combine(Directory.CreateTempSubdirectory("debug-").FullName, "debug.json");
            // Current is read once before the sync starts, so the test expects the sync to update
            // this same object rather than replace it.
            var current = FileSynchronizedSettings<AuthLibDebugSettings>.Current;
            File.WriteAllText(file, "{\"LogB2CTraces\":true}");
            try
            {
                await FileSynchronizedSettings<AuthLibDebugSettings>.StartFileSync(file);
                Assert.True(current.LogB2CTraces);

                File.WriteAllText(file, "{\"LogB2CTraces\":false,\"ForceTimeOffline\":true}");
                // The file watcher applies a change after a delay, so Until polls for up to 10 s.
                Assert.True(await AuthLibSetup.Until(() => current.ForceTimeOffline && !current.LogB2CTraces));
            }
            finally
            {
                File.Delete(file);
            }
            // Deleting the file must reset the settings so that ForceTimeOffline is false again.
            Assert.True(await AuthLibSetup.Until(() => !current.ForceTimeOffline));
        }

        [Fact]
        public void ThrowIfForceOffline_BlocksOnlyItsOwnKey_AndFullOfflineBlocksEvery()
        {
            // With only ForceApiOffline set, asking about ForceAuthOffline passes, while asking
            // about ForceApiOffline throws with that key as the message. Once ForceFullOffline is
            // on, even the unset ForceTimeOffline throws, naming ForceFullOffline.
            var settings = new AuthLibDebugSettings { ForceApiOffline = true };
            settings.ThrowIfForceOffline(nameof(AuthLibDebugSettings.ForceAuthOffline));
            Assert.Equal(nameof(AuthLibDebugSettings.ForceApiOffline),
                Assert.Throws<ForceOfflineException>(() => settings.ThrowIfForceOffline(nameof(AuthLibDebugSettings.ForceApiOffline))).Message);

            settings.ForceFullOffline = true;
            Assert.Equal(nameof(AuthLibDebugSettings.ForceFullOffline),
                Assert.Throws<ForceOfflineException>(() => settings.ThrowIfForceOffline(nameof(AuthLibDebugSettings.ForceTimeOffline))).Message);
        }
    }
}
