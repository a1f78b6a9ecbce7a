/*
 * Wraps one lazily built MSAL public client that signs users in against an Azure B2C tenant and
 * returns ID and access tokens. Initialize must run first: it may switch the tenant, client ID and
 * sign-in policy to staging values, and it creates the file storage that the token cache callbacks
 * read and write. Authenticate first tries a silent token request for the first cached account. It
 * opens an interactive browser sign-in only when the caller allows it, and retries under the
 * reset-password policy when the service reports a forgot-password error. SignOut removes every
 * cached account under the sign-in policy.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Alnolix.Authorization.AuthLib.Debugging;
using Alnolix.Authorization.AuthLib.Utils;
using Alnolix.Authorization.Logger;
using Microsoft.Identity.Client;

namespace Alnolix.Authorization.AuthLib.Authentication
{
    internal static class AzureB2C
    {
        // Azure B2C tenant name
        private static string TenantName = "exampletenant";

        /// <summary>
        /// Derived on each read, so a tenant name changed by Initialize reaches every host and
        /// authority built from it.
        /// </summary>
        private static string Tenant => $@"{TenantName}.onmicrosoft.com";
        private static string AzureAdB2CHostname => $"{TenantName}.b2clogin.com";

        // Application (client) ID
        private static string ClientId = "YOUR_CLIENT_ID";

        private static string RedirectUri => "http://localhost"; // Required to allow the sign in popup to come back to the application. https://github.com/AzureAD/microsoft-identity-web/wiki/Known-issues-and-fixes#89-unable-to-retrieve-tokens-on-a-signin-pop-up-callback

        /// <summary>
        /// Common prefix of both authorities; appending a policy name gives the full authority,
        /// e.g. AuthorityBase + PolicySignIn.
        /// </summary>
        private static string AuthorityBase => $"https://{AzureAdB2CHostname}/tfp/{Tenant}/";

        // Policy names
        private static string PolicySignIn = "B2C_1_JustSignInV2";

        private static string PolicyResetPassword = "B2C_1_ResetPassword";

        /// <summary>
        /// Recomputed on each read, so the staging policy set by Initialize is used only if the
        /// client is built afterwards.
        /// </summary>
        private static string AuthoritySignIn => AuthorityBase + PolicySignIn;
        private static string AuthorityResetPassword => AuthorityBase + PolicyResetPassword;

        /// <summary>
        /// The one scope requested by every silent and interactive token call.
        /// </summary>
        private static string[] ApiScopes => new[] { $"https://{TenantName}.onmicrosoft.com/backend/user.access" };

        /// <summary>
        /// URL of the page for successfull Azure B2C authentication
        /// </summary>
        private static string SuccessPageUrl = "https://www.company.example/authentication";

        /// <summary>
        /// Must be called before Client is first used, because the client is built once and keeps
        /// the tenant, client ID and authority it saw then, and its cache callbacks need
        /// _localStorage.
        /// </summary>
        internal static void Initialize(bool useStagingServices = false)
        {
            if (useStagingServices)
            {
                Log.Instance.Write("azureb2c init: staging");

                TenantName = "ExampleTenantStaging";

                ClientId = "YOUR_STAGING_CLIENT_ID";

                PolicySignIn = "B2C_1_JustSignIn";
            }

            // Holds the serialized MSAL token cache, read before and written after each cache
            // access.
            _localStorage = new LocalFileStorage(new Guid("6605C8DC-5253-4015-9449-A242C716D6F4"), false, false);
        }

        private static IPublicClientApplication _client;
        /// <summary>
        /// Built on first access and then reused for the life of the process.
        /// </summary>
        private static IPublicClientApplication Client => _client ?? (_client = CreateClient());
        private static LocalFileStorage _localStorage;

        #region Sign in/out

        public static async Task SignOut(CancellationToken cancelToken = default(CancellationToken))
        {
            // Cancellation is checked before each removal, so a cancelled sign-out can leave the
            // later accounts in the cache.
            foreach (var account in (await Client.GetAccountsAsync(PolicySignIn)).ToArray())
            {
                cancelToken.ThrowIfCancellationRequested();
                await Client.RemoveAsync(account);
            }
        }

        public static async Task<JwtSecurityToken> GetIdToken(CancellationToken cancelToken = default(CancellationToken))
        {
            // Silent only: when no usable cached token exists this throws MsalUiRequiredException
            // instead of showing a prompt.
            var authResult = await Authenticate(false, IntPtr.Zero, cancelToken);
            return new JwtSecurityToken(authResult.IdToken);
        }

        public static async Task<string> GetAccessToken(CancellationToken cancelToken = default(CancellationToken))
        {
            var authResult = await Authenticate(false, IntPtr.Zero, cancelToken);
            return authResult.AccessToken;
        }

        /// <summary>
        /// Silent authenticate
        /// </summary>
        public static async Task<AuthenticationResult> Authenticate(bool allowInteractive = false,
            IntPtr parentWindowHandle = default(IntPtr),
            CancellationToken cancelToken = default(CancellationToken))
        {
            try
            {
                var accounts = await Client.GetAccountsAsync(PolicySignIn);

                // Checks the ForceAuthOffline debug key after the account lookup and before the
                // token request is sent.
                FileSynchronizedSettings<AuthLibDebugSettings>.Current.ThrowIfForceOffline(nameof(AuthLibDebugSettings.ForceAuthOffline));

                // FirstOrDefault gives null when no account is cached; MSAL then cannot answer
                // silently and raises MsalUiRequiredException, which the catch below handles.
                var silentRequest = Client.AcquireTokenSilent(ApiScopes, accounts.FirstOrDefault());
                return await silentRequest.ExecuteAsync(cancelToken);
            }
            catch (MsalUiRequiredException)
            {
                // Without permission to prompt, the exception is rethrown so callers such as
                // UpdateSignInStatus can treat the user as signed out.
                if (allowInteractive)
                {
                    Log.Instance.Write("interactive sign in required");

                    return await AuthenticateInteractive(parentWindowHandle, cancelToken);
                }

                throw;
            }
        }

        /// <summary>
        /// Interactive authentication
        /// </summary>
        private static async Task<AuthenticationResult> AuthenticateInteractive(IntPtr parentWindowHandle,
            CancellationToken cancelToken = default(CancellationToken))
        {
            try
            {
                // The parent handle ties the prompt to the calling window, and
                // BrowserRedirectSuccess sets the page the system browser shows after a successful
                // sign-in.
                return await Client.AcquireTokenInteractive(ApiScopes)
                    .WithParentActivityOrWindow(parentWindowHandle)
                    .WithSystemWebViewOptions(new SystemWebViewOptions() { BrowserRedirectSuccess = new Uri(SuccessPageUrl) })
                    .ExecuteAsync(cancelToken);
            }
            catch (MsalException ex)
            {
                // The error code is matched in the message text; this case is logged as a
                // forgot-password request and answered with a new prompt under the reset-password
                // policy.
                if (ex.Message.Contains("AADB2C90118"))
                {
                    Log.Instance.WriteAction("forgot password");

                    // The reset flow's result is returned as the sign-in result; SelectAccount
                    // lets the user choose which account to reset.
                    return await Client
                        .AcquireTokenInteractive(ApiScopes)
                        .WithParentActivityOrWindow(parentWindowHandle)
                        .WithPrompt(Prompt.SelectAccount)
                        .WithB2CAuthority(AuthorityResetPassword)
                        .WithSystemWebViewOptions(new SystemWebViewOptions(){ BrowserRedirectSuccess = new Uri(SuccessPageUrl) })
                        .ExecuteAsync(cancelToken);
                }

                // Other MSAL errors propagate unchanged, and an error thrown by the reset-password
                // call is not caught here either.
                throw;
            }
        }

        #endregion

        #region MSAL creation

        private static IPublicClientApplication CreateClient()
        {
            try
            {
                // Logging is requested at verbose level with personal data excluded;
                // LogClientMessage decides whether anything is written.
                var clientBuilder = PublicClientApplicationBuilder.Create(ClientId)
                    .WithB2CAuthority(AuthoritySignIn)
                    .WithRedirectUri(RedirectUri)
                    .WithLogging(LogClientMessage, LogLevel.Verbose, false);

                var client = clientBuilder.Build();

                // The cache is reloaded from the file before every access and saved after it, so
                // each access starts from what was last stored.
                client.UserTokenCache.SetBeforeAccess(args =>
                {
                    args.TokenCache.DeserializeMsalV3(RestoreMsalV3TokenCache());
                });

                client.UserTokenCache.SetAfterAccess(args =>
                {
                    SaveMsalV3TokenCache(args.TokenCache.SerializeMsalV3());
                });

                return client;
            }
            catch (Exception ex)
            {
                // Any builder failure is wrapped in one exception with the cause kept as the inner
                // exception.
                throw new Exception("Error while creating auth client", ex);
            }
        }

        private static void LogClientMessage(LogLevel level, string message, bool containsPersonalInfo)
        {
            // The debug setting is read for each message, so tracing follows its current value
            // without rebuilding the client.
            if (FileSynchronizedSettings<AuthLibDebugSettings>.Current.LogB2CTraces)
            {
                Log.Instance.Write("AzureB2C: " + message, LogLevels.Trace);
            }
        }

        #endregion

        #region Token cache implementation

        /// <summary>
        /// Reads the serialized MSAL v3 cache from the file storage created in Initialize.
        /// </summary>
        private static byte[] RestoreMsalV3TokenCache()
        {
            return _localStorage.LoadBytes(true, false);
        }

        private static void SaveMsalV3TokenCache(byte[] tokenCache)
        {
            _localStorage.SaveBytes(tokenCache, false);
        }

        #endregion
    }
}
