/*
 * Drives AuthApiClient against the server that AuthLibSetup starts for the whole run. The first
 * test signs in from a cached token and checks that each API method sends its route, bearer token,
 * hardware id and parameters, with the server's refusal surfacing as FailedApiCallException. The
 * second test signs out and checks three ways a call fails: before sending, with a 401, and with
 * nothing listening. Both tests depend on the library's process-wide state being set up by
 * AuthLibSetup.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Alnolix.Authorization.AuthLib;
using Alnolix.Authorization.AuthLib.Authentication;
using Alnolix.Authorization.AuthLib.Exceptions;
using Alnolix.Authorization.AuthLib.Utils;
using Alnolix.Authorization.UserApplicationsApiModel;
using Servers;
using Xunit;

namespace VelreTro.Tests.Authorization
{
    public class ApiClientTests
    {
        /// <summary>
        /// Every client here points at the one run-wide server; the optional HttpClient lets a test
        /// add its own default headers.
        /// </summary>
        private static AuthApiClient NewClient(HttpClient http = null) =>
            new AuthApiClient("1.0", true, AuthLibSetup.Servers.ApiAddress.ToString(), http);

        [Fact]
        public async Task EachCall_ReachesTheServerWithItsHeaders_AndTheRefusalSurfaces()
        {
            // PutCachedSignIn signs out first, then writes an MSAL cache whose silent sign-in
            // yields this access token, which every call must send as its bearer token.
            var (_, token) = await AuthLibSetup.PutCachedSignIn();
            var http = new HttpClient();
            // This header goes with every request, and the test expects it back as a user message,
            // so each of the eight calls should raise OnUserMessageReceived once.
            http.DefaultRequestHeaders.Add("StubUserMessage", "maintenance tonight");
            using var client = NewClient(http);
            var userMessages = new List<string>();
            client.OnUserMessageReceived += (s, m) => userMessages.Add(m);
            var changed = new List<string>();
            client.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            Guid app = Guid.NewGuid(), addon = Guid.NewGuid(), session = Guid.NewGuid(), bucket = Guid.NewGuid();

            // In each expected Request, the method and path come first, then the values the call
            // must carry, separated by "; ".
            const string api = "/UserApplications/";
            // "*" stands for the bearer token and hardwareId headers every call carries.
            var calls = new (Func<Task> Call, string Request)[]
            {
                (() => client.GetUserApplications(new() { [app] = new() { Version = "1.2.3" }, [addon] = new() { Channel = AppChannels.Beta } }),
                    $"GET {api}; *; versions={app},1.2.3;{addon},Beta"),
                (() => client.GetFileBuckets(new() { [bucket] = new Version(2, 1) }), $"GET {api}files; *; buckets={bucket},2.1"),
                (() => client.GetBucketVersions(bucket), $"GET {api}versions; *; bucketId={bucket}"),
                (() => client.UpdateHardwareId(app), $"POST {api}updateHardwareId; *; applicationId={app}"),
                (() => client.CanUseApplication(app, new[] { addon }, session),
                    $"GET {api}canUse; *; applicationId={app}; addonIds={addon}; sessionId={session}"),
                (() => client.UpdateSession(app, session), $"POST {api}session; *; applicationId={app}; sessionId={session}"),
                (() => client.CloseSession(app, session), $"POST {api}closeSession; *; applicationId={app}; sessionId={session}"),
                (() => client.SignGoogleRequest("https://maps.example/x"), $"POST {api}signGoogleRequest; *; body={{\"url\":\"https://maps.example/x\""),
            };
            // Every call must fail, and its message must start with the request as the server saw
            // it, with "*" expanded. For example, the UpdateHardwareId entry becomes "refused:
            // POST /UserApplications/updateHardwareId; token=<token>;
            // hardwareId=<HardwareId.Current>; applicationId=<app>".
            foreach (var (call, request) in calls)
            {
                var ex = await Assert.ThrowsAsync<FailedApiCallException>(call);
                Assert.StartsWith("refused: " + request.Replace("*", $"token={token}; hardwareId={HardwareId.Current}"), ex.ErrorMessage);
            }

            // Eight failures in a row move LastCallFailed from false to true only once, so
            // PropertyChanged must have fired exactly one time; a repeated notification for an
            // unchanged value would fail here.
            Assert.True(client.LastCallFailed);
            Assert.Equal(new[] { nameof(AuthApiClient.LastCallFailed) }, changed);
            Assert.Equal(calls.Length, userMessages.Count);
            Assert.All(userMessages, m => Assert.Equal("maintenance tonight", m));
        }

        [Fact]
        public async Task SignedOut_CheckedCallsSendNothing_AndOtherFailuresAreWrapped()
        {
            AuthLibSetup.EnsureInitialized();
            // Signing out through AuthLibSetup waits for the file watcher's deletion report, so a
            // late report cannot sign out a later test.
            await AuthLibSetup.SignOut();
            using var client = NewClient();

            // With the default sign-in check, the client throws before sending anything, and
            // LastCallFailed stays false; a refused check is not counted as a failed call.
            await Assert.ThrowsAsync<NotSignedInException>(() => client.CanUseApplication(Guid.NewGuid()));
            Assert.False(client.LastCallFailed);

            // Unchecked, the call goes out with no bearer token and the server answers 401.
            var unauthorized = await Assert.ThrowsAsync<FailedApiCallException>(() => client.CanUseApplication(Guid.NewGuid(), checkSignInStatus: false));
            Assert.Equal(HttpStatusCode.Unauthorized, unauthorized.HttpStatusCode);
            Assert.True(client.LastCallFailed);

            Uri closed;
            // Starting a server and disposing it at once leaves an address with nothing listening.
            // The next call then fails in transport, and the test expects that failure to come
            // wrapped with its HttpException and to set LastCallFailed.
            using (var stopped = StubServers.Start())
                closed = stopped.ApiAddress;
            using var unreachable = new AuthApiClient("1.0", true, closed.ToString());
            var transport = await Assert.ThrowsAsync<FailedApiCallException>(() => unreachable.GetBucketVersions(Guid.NewGuid(), false));
            Assert.NotNull(transport.HttpException);
            Assert.True(unreachable.LastCallFailed);
        }
    }
}
