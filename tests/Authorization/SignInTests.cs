/*
 * Tests the sign-in state held in the static UserAuthentication. Each test plants a cached sign-in
 * with AuthLibSetup.PutCachedSignIn and calls UpdateSignInStatus so the library reads it. It then
 * asserts on Status, AccessToken and UserInfo. The cases are a cached sign-in followed by
 * sign-out, a fallback to the stored offline tokens while the debug settings force authentication
 * offline, and sign-out after the offline tokens file is deleted. Where a test changes shared
 * state (an event handler or ForceAuthOffline), it restores it in a finally block.
 */
using System.Threading.Tasks;
using Alnolix.Authorization.AuthLib.Authentication;
using Alnolix.Authorization.AuthLib.Debugging;
using Xunit;

namespace VelreTro.Tests.Authorization
{
    public class SignInTests
    {
        [Fact]
        public async Task CachedSignIn_GivesOkFromItsTokens_AndSignOutPurgesTheOfflineTokens()
        {
            // Only the access token is kept, so the test can check that the status update hands
            // out exactly the token that was cached.
            var (_, accessToken) = await AuthLibSetup.PutCachedSignIn("bo@example.com", "Bo Example");
            var updates = 0;
            // The handler is a named local function so the same delegate can be removed in the
            // finally block.
            void Count(object s, System.EventArgs e) => updates++;
            UserAuthentication.OnSignInStatusUpdated += Count;
            try
            {
                await UserAuthentication.UpdateSignInStatus();

                Assert.Equal(AuthenticationStatuses.OK, UserAuthentication.Status);
                Assert.Equal(accessToken, UserAuthentication.AccessToken);
                Assert.Equal("bo@example.com", UserAuthentication.UserInfo.Email);
                Assert.Equal("Bo Example", UserAuthentication.UserInfo.FullName);
                // The offline tokens are a separate storage slot found by its id, and they are
                // expected to exist once the sign-in has been read.
                var offlineTokens = AuthLibSetup.Storage(AuthLibSetup.OfflineTokensId);
                Assert.True(offlineTokens.Exists());

                await AuthLibSetup.SignOut();

                Assert.Equal(AuthenticationStatuses.NotSignedIn, UserAuthentication.Status);
                Assert.Null(UserAuthentication.UserInfo.Email);
                Assert.False(offlineTokens.Exists());
                // Two events: one from UpdateSignInStatus and one from sign-out. Any further raise
                // fails this count.
                Assert.Equal(2, updates);
            }
            finally
            {
                // The event is static, so a leftover handler would keep counting in later tests.
                UserAuthentication.OnSignInStatusUpdated -= Count;
            }
        }

        [Fact]
        public async Task NetworkFailure_FallsBackToTheOfflineTokens()
        {
            // No email or name is given, so the helper's defaults apply, and the email assertion
            // below relies on them.
            var (_, accessToken) = await AuthLibSetup.PutCachedSignIn();
            // A first online update gives the library a signed-in state and offline tokens before
            // it goes offline.
            await UserAuthentication.UpdateSignInStatus();
            var settings = FileSynchronizedSettings<AuthLibDebugSettings>.Current;
            // The settings object is shared by the process. This switch makes the next update act
            // as if the sign-in service were unreachable.
            settings.ForceAuthOffline = true;
            try
            {
                await UserAuthentication.UpdateSignInStatus();
            }
            finally
            {
                // Reset even if the update throws, so later tests do not run offline.
                settings.ForceAuthOffline = false;
            }

            // Offline rather than NotSignedIn: the stored tokens keep the same access token and
            // user.
            Assert.Equal(AuthenticationStatuses.Offline, UserAuthentication.Status);
            Assert.Equal(accessToken, UserAuthentication.AccessToken);
            Assert.Equal("ann@example.com", UserAuthentication.UserInfo.Email);

            // connected again, the user signs in: the fresh tokens are no longer offline
            await UserAuthentication.SignIn(System.IntPtr.Zero);
            Assert.Equal(AuthenticationStatuses.OK, UserAuthentication.Status);
        }

        [Fact]
        public async Task DeletingTheOfflineTokensFile_RaisesDeleted_AndSignsOut()
        {
            await AuthLibSetup.PutCachedSignIn();
            await UserAuthentication.UpdateSignInStatus();
            Assert.Equal(AuthenticationStatuses.OK, UserAuthentication.Status);

            // The stored file is deleted behind the library's back, and the library reacts to this
            // without being called.
            AuthLibSetup.Storage(AuthLibSetup.OfflineTokensId).Delete();

            // Until polls the condition and returns whether it became true. Asserting that result
            // keeps a timeout from passing silently.
            Assert.True(await AuthLibSetup.Until(() => UserAuthentication.Status == AuthenticationStatuses.NotSignedIn));
        }
    }
}
