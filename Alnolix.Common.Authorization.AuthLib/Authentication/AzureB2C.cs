using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alnolix.Common.Authorization.AuthLib.Debugging;
using Alnolix.Common.Authorization.AuthLib.Utils;
using Alnolix.Common.Logger;
using Microsoft.Identity.Client;

namespace Alnolix.Common.Authorization.AuthLib.Authentication
{
    /// <summary>
    /// Static wrapper around one MSAL public client for the B2C sign-in and password reset flows.
    /// </summary>
    internal static class AzureB2C
    {
        // IP - simple public client application. Wrapper for ConfidentialClientApplicationWrapper on the service host
        private static IPublicClientApplication _client;

        private static LocalFileStorage _localStorage;

        #region B2C Configuration

        // The following strings are needed for each application:

        // Info of "B2C tenant" to use (higher level Active Directory tenant containing all users and application settings):
        private static string TenantName = "rapidplan"; // production tenant ID
        /// <summary>
        /// Authority shape for tenant T and policy P: host T.b2clogin.com, path
        /// /tfp/T.onmicrosoft.com/P.
        /// </summary>
        private static string Tenant => TenantName + ".onmicrosoft.com"; // production tenant domain

        // App info:
        private static string ClientId = "YOUR_CLIENT_ID"; // production application GUID

        // User flow signin info:
        private static string PolicySignIn = "B2C_1_JustSignInV2"; // Name of policy/userflow (configured per application)

        private static string AzureAdB2CHostname => TenantName + ".b2clogin.com";
        private static string AuthorityBase => $"https://{AzureAdB2CHostname}/tfp/{Tenant}/";
        private static string AuthoritySignIn => AuthorityBase + PolicySignIn;

        // Password reset user flow
        private static string PolicyResetPassword = "B2C_1_ResetPassword";
        private static string AuthorityResetPassword => AuthorityBase + PolicyResetPassword;

        // Redirect for local applications (needed but unused for obscure architecture reasons):
        private static string RedirectUri = "http://localhost"; // Needs to be configured per-application, too

        // The response from the browser is loaded into a url of this form in the system web view (in B2C native object dialog)
        private static string SuccessPageUrl = "https://signin.example/authentication";

        // Scopes - API level scopes to be granted to the application for verification on API calls
        private static string[] ApiScopes => new[] {
            $"https://{TenantName}.onmicrosoft.com/backend/user.access",
        };

        #endregion

        /// <summary>
        /// Must run before Client is first read, because the client keeps the tenant and client id
        /// it was built with. Staging swaps tenant, client id and sign-in policy, but the reset
        /// policy stays the same.
        /// </summary>
        internal static void Initialize(bool useStagingServices = false)
        {
            if (useStagingServices)
            {
                Log.Instance.Write($"azureb2c init: staging", LogLevels.Navigation);
                TenantName = "RapidPlanStaging";
                ClientId = "YOUR_STAGING_CLIENT_ID";
                PolicySignIn = "B2C_1_JustSignIn";
            }

            // The token cache file id is fixed, so every run finds the same cache.
            _localStorage = new LocalFileStorage(new Guid("6605C8DC-5253-4015-9449-A242C716D6F4"));
        }

        /// <summary>
        /// Removes only the accounts cached under the sign-in policy. Cancellation is checked
        /// between removals, so some accounts may already be gone when it throws.
        /// </summary>
        public static async Task SignOut(CancellationToken cancelToken = default)
        {
            // Local-only sign out: removes the cached accounts from the token cache.
            var accounts = await Client.GetAccountsAsync(PolicySignIn);
            // Copied first, so removals don't change the sequence being walked.
            foreach (var account in accounts.ToArray())
            {
                cancelToken.ThrowIfCancellationRequested();
                await Client.RemoveAsync(account);
            }
        }

        #region Tokens

        // ID token - used for identification of the user
        public static async Task<JwtSecurityToken> GetIdToken(CancellationToken cancelToken = default)
        {
            var result = await Authenticate(false, default, cancelToken);
            return new JwtSecurityToken(result.IdToken);
        }

        // Access token - used for access token validation on databases, 60 minute default lifespan
        public static async Task<string> GetAccessToken(CancellationToken cancelToken = default)
        {
            var result = await Authenticate(false, default, cancelToken);
            return result.AccessToken;
        }

        #endregion

        #region Authentication

        public static async Task<AuthenticationResult> Authenticate(bool allowInteractive = false,
            IntPtr parentWindowHandle = default, CancellationToken cancelToken = default)
        {
            try
            {
                // 1. SILENT AUTHENTICATION AFTER 1ST SIGN IN - uses refresh token and returns access & ID token

                var accounts = await Client.GetAccountsAsync(PolicySignIn);

                // The debug offline switch is checked after listing accounts but before the silent
                // call. What it throws passes on unless it is a MsalUiRequiredException.
                FileSynchronizedSettings<AuthLibDebugSettings>.Current.ThrowIfForceOffline(
                    nameof(AuthLibDebugSettings.ForceAuthOffline));

                // With no cached account, FirstOrDefault gives null and MSAL throws
                // MsalUiRequiredException. That exception leads to the interactive path when
                // interaction is allowed.
                return await Client.AcquireTokenSilent(ApiScopes, accounts.FirstOrDefault()).ExecuteAsync(cancelToken);
            }
            catch (MsalUiRequiredException)
            {
                if (allowInteractive)
                {
                    Log.Instance.Write($"interactive sign in required", LogLevels.Navigation);
                    return await AuthenticateInteractive(parentWindowHandle, cancelToken);
                }
                else
                {
                    // Callers that don't allow interaction get the exception. UserAuthentication
                    // treats it as signed out.
                    throw;
                }
            }
        }

        // 2. INTERACTIVE AUTHENTICATION FOR 1ST SIGN IN - opens a native object dialog to do login and get tokens

        private static async Task<AuthenticationResult> AuthenticateInteractive(IntPtr parentWindowHandle,
            CancellationToken cancelToken = default)
        {
            try
            {
                return await Client
                    .AcquireTokenInteractive(ApiScopes)
                    .WithParentActivityOrWindow(parentWindowHandle)
                    .WithSystemWebViewOptions(new SystemWebViewOptions
                    {
                        BrowserRedirectSuccess = new Uri(SuccessPageUrl),
                    })
                    .ExecuteAsync(cancelToken);
            }
            catch (MsalException e)
            {
                // The error is found by its code in the message text. The reset flow then runs
                // against its own authority, and its result is returned as the sign-in.
                if (e.Message.Contains("AADB2C90118"))
                {
                    Log.Instance.WriteAction($"forgot password", LogLevels.Navigation);

                    // The user selected "forgotten password" policy
                    return await Client
                        .AcquireTokenInteractive(ApiScopes)
                        .WithParentActivityOrWindow(parentWindowHandle)
                        .WithPrompt(Prompt.SelectAccount)
                        .WithB2CAuthority(AuthorityResetPassword)
                        .WithSystemWebViewOptions(new SystemWebViewOptions
                        {
                            BrowserRedirectSuccess = new Uri(SuccessPageUrl),
                        })
                        .ExecuteAsync(cancelToken);
                }

                // It was another exception (cancellation), so we rethrow it
                throw;
            }
        }

        #endregion

        #region Client

        /// <summary>
        /// Built once on first use and then reused. Later changes to ClientId or TenantName do not
        /// reach it.
        /// </summary>
        private static IPublicClientApplication Client => _client ?? (_client = CreateClient());

        private static IPublicClientApplication CreateClient()
        {
            try
            {
                var client = PublicClientApplicationBuilder
                    .Create(ClientId)
                    .WithB2CAuthority(AuthoritySignIn)
                    .WithRedirectUri(RedirectUri)
                    .WithLogging(LogClientMessage, LogLevel.Verbose, false)
                    .Build();

                // The cache file is read before each MSAL cache access. Passing false merges its
                // entries into the in-memory cache instead of clearing it first.
                client.UserTokenCache.SetBeforeAccess(args =>
                    args.TokenCache.DeserializeMsalV3(RestoreMsalV3TokenCache(), false)
                );

                // Written after every access, reads included, because HasStateChanged is not
                // checked.
                client.UserTokenCache.SetAfterAccess(args =>
                    SaveMsalV3TokenCache(args.TokenCache.SerializeMsalV3())
                );

                return client;
            }
            catch (Exception e)
            {
                throw new Exception("Error while creating auth client", e);
            }
        }

        private static void LogClientMessage(LogLevel level, string message, bool containsPersonalInfo)
        {
            // Verbose traces are requested from MSAL, but they are written only while LogB2CTraces
            // is set. The switch is checked per message, so file edits apply at once.
            if (FileSynchronizedSettings<AuthLibDebugSettings>.Current.LogB2CTraces)
            {
                Log.Instance.Write($"AzureB2C: {message}", LogLevels.Trace);
            }
        }

        private static byte[] RestoreMsalV3TokenCache()
        {
            return _localStorage.LoadBytes(true, false);
        }

        private static void SaveMsalV3TokenCache(byte[] tokenCache)
        {
            _localStorage.SaveBytes(tokenCache);
        }

        #endregion
    }
}
