/*
 * Tests the Common authorization library as CommonSetup configures it. It covers one-time
 * initialization, a sign-in status that follows the token cache and falls back to the offline
 * tokens, and AuthApiClient calls against the loopback stub servers. The client tests expect the
 * stub API to refuse each call with "refused: " plus what it received. That lets each assertion
 * check the method, path, access token, hardware id and parameters that were sent. Sign-in state
 * and debug settings are static, so each test signs in or out first instead of relying on test
 * order.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Alnolix.Common.Authorization.AuthLib;
using Alnolix.Common.Authorization.AuthLib.Authentication;
using Alnolix.Common.Authorization.AuthLib.Data;
using Alnolix.Common.Authorization.AuthLib.Debugging;
using Alnolix.Common.Authorization.AuthLib.Exceptions;
using Alnolix.Common.Authorization.AuthLib.Utils;
using Alnolix.Common.Authorization.UserApplicationsApiModel;
using Alnolix.Common.Logger;
using Servers;
using Xunit;

namespace VelreTro.Tests.Common
{
    public class CommonInitializationTests
    {
        [Fact]
        public async Task Initialize_WithLauncherOptions_RunsOnce()
        {
            CommonSetup.EnsureInitialized();
            // These checks show that the first initialization used CommonSetup.Options: its data
            // folder took effect and the lowercase username option stayed off.
            Assert.True(AuthLibInitializer.IsInitialized);
            Assert.Equal(CommonSetup.DataDir, LocalFileStorage.DataDir);
            Assert.NotNull(AlnolixAuthKeyHelper.RSA);
            Assert.False(EnvironmentUtils.UseLowercaseUsername);

            // Marks the log length so only the text written by the second Initialize is searched.
            var logged = Log.Instance.GetAllText().Length;
            // A second call with other options changes nothing: its DataDir and lowercase flag are
            // ignored, and it only logs that it is already initialized.
            await AuthLibInitializer.Initialize(new CommandLineOptions { DataDir = "elsewhere", UseLowercaseProfileName = true });
            Assert.Contains("auth lib init: already initialized", Log.Instance.GetAllText().Substring(logged));
            Assert.Equal(CommonSetup.DataDir, LocalFileStorage.DataDir);
            Assert.False(EnvironmentUtils.UseLowercaseUsername);
        }
    }

    public class CommonSignInTests
    {
        [Fact]
        public async Task SignInStatus_FollowsTheTokenCache_AndFallsBackToTheOfflineTokens()
        {
            CommonSetup.EnsureInitialized();
            // Signed out first, since another test may have left a user in the shared cache.
            await CommonSetup.SignOut();
            await UserAuthentication.UpdateSignInStatus();
            Assert.Equal(AuthenticationStatuses.NotSignedIn, UserAuthentication.Status);
            Assert.Null(UserAuthentication.UserInfo.Email);

            // Puts the user into the token cache and updates the status.
            await CommonSetup.SignIn("someone@example.com");
            Assert.Equal(AuthenticationStatuses.OK, UserAuthentication.Status);
            Assert.Equal("someone@example.com", UserAuthentication.UserInfo.Email);

            // no connection to the sign-in service: the tokens saved at the last sign-in serve
            var settings = FileSynchronizedSettings<AuthLibDebugSettings>.Current;
            settings.ForceAuthOffline = true;
            try
            {
                await UserAuthentication.UpdateSignInStatus();
                // The offline status still gives the email from the saved tokens.
                Assert.Equal(AuthenticationStatuses.Offline, UserAuthentication.Status);
                Assert.Equal("someone@example.com", UserAuthentication.UserInfo.Email);
            }
            finally
            {
                // Restored even on failure so other tests are not left offline.
                settings.ForceAuthOffline = false;
            }

            // connected again, the user signs in: the fresh tokens are no longer offline
            await UserAuthentication.SignIn(IntPtr.Zero);
            Assert.Equal(AuthenticationStatuses.OK, UserAuthentication.Status);
        }
    }

    public class CommonApiClientTests
    {
        [Fact]
        public async Task VelreTrosCalls_ReachTheServerWithTheirHeaders_AndTheRefusalIsAConnectionException()
        {
            await CommonSetup.SignIn();
            var http = new HttpClient();
            // The shared HttpClient sends this header with every request, and the final assert
            // expects its text back once per call through OnUserMessageReceived.
            http.DefaultRequestHeaders.Add("StubUserMessage", "maintenance tonight");
            using var client = new AuthApiClient("VelreTro 1.0.0", true, CommonSetup.Options.StagingApiAddress, http);
            var messages = new List<string>();
            client.OnUserMessageReceived += (s, m) => messages.Add(m);

            Guid appId = Guid.NewGuid(), pinnedId = Guid.NewGuid();
            // One app asks for a channel and the other for a pinned version. The expected query
            // joins id,value pairs with ';', as in {appId},Beta;{pinnedId},1.2.3.
            var versions = new Dictionary<Guid, RequestedAppVersion>
            {
                [appId] = new() { Channel = AppChannels.Beta },
                [pinnedId] = new() { Version = "1.2.3" },
            };
            // Each call is paired with what the stub should report receiving. The expected strings
            // read the access token and hardware id here, after sign-in, so they match what the
            // client sends.
            var calls = new (Func<Task>, string)[]
            {
                (() => client.GetUserApplications(versions, true), $"GET /UserApplications/; token={UserAuthentication.AccessToken}; hardwareId={HardwareId.Current}; versions={appId},Beta;{pinnedId},1.2.3"),
                (() => client.UpdateHardwareId(appId, true), $"POST /UserApplications/updateHardwareId; token={UserAuthentication.AccessToken}; hardwareId={HardwareId.Current}; applicationId={appId}"),
                (() => client.GetBucketVersions(appId, true), $"GET /UserApplications/versions; token={UserAuthentication.AccessToken}; hardwareId={HardwareId.Current}; bucketId={appId}"),
            };
            foreach (var (call, received) in calls)
            {
                // The refusal surfaces as some ConnectionException; the next line narrows it to
                // FailedApiCallException to read its message.
                var ex = await Assert.ThrowsAnyAsync<ConnectionException>(call);
                Assert.Equal("refused: " + received, Assert.IsType<FailedApiCallException>(ex).ErrorMessage);
                // Set after every failed call, not just the first.
                Assert.True(client.LastCallFailed);
            }
            // One message per call, in call order.
            Assert.Equal(new[] { "maintenance tonight", "maintenance tonight", "maintenance tonight" }, messages);
        }

        [Fact]
        public async Task NoServer_IsAConnectionException_AndSignedOut_ThrowsBeforeAnyCall()
        {
            await CommonSetup.SignIn();
            Uri closed;
            // Starting and disposing a stub server gives an address where nothing listens any
            // more.
            using (var stopped = StubServers.Start())
                closed = stopped.ApiAddress;
            using var offline = new AuthApiClient("VelreTro 1.0.0", true, closed.ToString());
            // A connection failure keeps the underlying HTTP exception.
            var ex = await Assert.ThrowsAsync<FailedApiCallException>(() => offline.GetUserApplications());
            Assert.NotNull(ex.HttpException);
            Assert.True(offline.LastCallFailed);

            await CommonSetup.SignOut();
            using var client = new AuthApiClient("VelreTro 1.0.0", true, CommonSetup.Options.StagingApiAddress);
            // Signed out, the client throws NotSignedInException before any request, so
            // LastCallFailed stays false.
            await Assert.ThrowsAsync<NotSignedInException>(() => client.GetUserApplications());
            Assert.False(client.LastCallFailed);
        }
    }
}
