/*
 * Keeps the signed-in user's state in static fields: the parsed ID token, the raw ID and access
 * tokens, a sign-in time and whether they came from a saved offline copy. SignIn, SignOut and
 * UpdateSignInStatus drive AzureB2C and then raise OnSignInStatusUpdated even on failure, so
 * listeners can reread Status, UserInfo and AccessToken. Each successful authentication is saved
 * to a JSON file; when the service can't be reached, the last saved tokens are loaded and Status
 * reports Offline. Initialize must run once before the other methods, since it creates that
 * storage and initializes AzureB2C.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alnolix.Authorization.AuthLib.Utils;
using Alnolix.Authorization.Logger;
using Microsoft.Identity.Client;

namespace Alnolix.Authorization.AuthLib.Authentication
{
    public enum AuthenticationStatuses
    {
        OK,
        Offline,
        NotSignedIn
    }

    public class UserAuthentication
    {
        /// <summary>
        /// Checked in order: a missing ID token means NotSignedIn whatever the other fields hold;
        /// otherwise the offline flag chooses between Offline and OK.
        /// </summary>
        public static AuthenticationStatuses Status
        {
            get
            {
                if (_idToken == null)
                    return AuthenticationStatuses.NotSignedIn;

                if (_isOfflineToken)
                    return AuthenticationStatuses.Offline;

                return AuthenticationStatuses.OK;
            }
        }

        private static DateTime? _signInTimestamp;

        private static string _idTokenString;
        private static JwtSecurityToken _idToken;

        /// <summary>
        /// Built anew on each read from the current ID token's claims; a field is null when no one
        /// is signed in or its claim is absent, and only the first emails claim is used.
        /// </summary>
        public static UserInfo UserInfo => new UserInfo()
        {
            FullName = _idToken?.Claims.FirstOrDefault(c => c.Type == "name")?.Value,
            Email = _idToken?.Claims.FirstOrDefault(c => c.Type == "emails")?.Value,
            AlnolixId = _idToken?.Claims.FirstOrDefault(c => c.Type == "extension_AlnolixId")?.Value,
            CompanyId = _idToken?.Claims.FirstOrDefault(c => c.Type == "extension_CompanyId")?.Value
        };

        /// <summary>
        /// Set together with the ID token by ParseAuthResult or LoadFromOfflineCache and cleared by
        /// ResetSignInStatus.
        /// </summary>
        public static string AccessToken { get; private set; }

        /// <summary>
        /// Determines if current JWT access token is offline (stored in local cache),
        /// otherwise online (obtained from from service)
        /// </summary>
        private static bool _isOfflineToken;

        private static LocalFileJsonStorage<OfflineTokens> _localStorage;

        #region events

        public static event EventHandler OnSignInStatusUpdated;

        #endregion

        #region Public methods

        /// <summary>
        /// Initialize the offline token storage and AzureB2C
        /// </summary>
        internal static void Initialize(bool useStagingServices = false)
        {
            // Staging and production pass different GUIDs to the offline token storage.
            var userAccessGuid = "A4EA393D-F9F9-4172-AC5F-E9D204806185";
            if (useStagingServices)
            {
                Log.Instance.Write("auth init: staging");
                userAccessGuid = "0BDEDED4-05A7-43EC-A125-303457CA3C8A";
            }

            _localStorage = new LocalFileJsonStorage<OfflineTokens>(new Guid(userAccessGuid), true, false);
            // When the offline token file is deleted from outside while a user is signed in,
            // online or offline, a full sign-out follows.
            _localStorage.Deleted += async (s, e) =>
            {
                if (Status != AuthenticationStatuses.NotSignedIn)
                {
                    Log.Instance.Write("forced external sign out");
                    await SignOut();
                }
            };

            AzureB2C.Initialize(useStagingServices);
        }

        /// <summary>
        /// Interactive Azure B2C authentication and update sign-in info
        /// </summary>
        public static async Task SignIn(IntPtr parentWindowHandle, CancellationToken cancelToken = default(CancellationToken))
        {
            try
            {
                // Allows the interactive prompt, so a missing or expired cached session opens the
                // browser sign-in.
                var result = await AzureB2C.Authenticate(true, parentWindowHandle, cancelToken);

                ParseAuthResult(result);
            }
            finally
            {
                // Raised even when authentication throws, so listeners always refresh; the
                // exception still reaches the caller.
                OnSignInStatusUpdated?.Invoke(null, null);
            }
        }

        /// <summary>
        /// Sign out from active user, clear all user sign-in information, update sign-in information
        /// </summary>
        public static async Task SignOut(CancellationToken cancelToken = default(CancellationToken))
        {
            try
            {
                await AzureB2C.SignOut(cancelToken);
            }
            finally
            {
                // Local state is cleared even if removing the MSAL accounts fails. It is reset
                // before the file is deleted, so if that deletion fires the Deleted handler,
                // Status already reads NotSignedIn and no second sign-out starts.
                ResetSignInStatus();

                OnSignInStatusUpdated?.Invoke(null, null);

                PurgeOfflineCache();
            }
        }

        /// <summary>
        /// Silent Azure B2C authentication and an update sign-in information
        /// </summary>
        public static async Task UpdateSignInStatus(CancellationToken cancelToken = default(CancellationToken))
        {
            try
            {
                try
                {
                    // State is cleared first, so any failure not handled below leaves Status at
                    // NotSignedIn.
                    ResetSignInStatus();

                    var result = await AzureB2C.Authenticate(false, IntPtr.Zero, cancelToken);

                    ParseAuthResult(result);
                }
                catch (System.Net.Http.HttpRequestException ex)
                {
                    // When not connected to internet, we can keep offline mode
                    Log.Instance.WriteException(ex, "Authentication");

                    // A network failure falls back to the last saved tokens, marked offline; if
                    // none were saved, Status stays NotSignedIn.
                    LoadFromOfflineCache();
                }
                catch (MsalUiRequiredException)
                {
                    // When user is not signed in, clear all sign-in information
                    await SignOut();
                }
            }
            finally
            {
                OnSignInStatusUpdated?.Invoke(null, null);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Set variables from result of authentication from Azure B2C
        /// </summary>
        private static void ParseAuthResult(AuthenticationResult result)
        {
            // Local time, stored in memory and in the offline file only.
            _signInTimestamp = DateTime.Now;
            _idTokenString = result.IdToken;
            _idToken = new JwtSecurityToken(_idTokenString);
            AccessToken = result.AccessToken;
            _isOfflineToken = false;

            // Every successful online authentication overwrites the offline copy, so a later
            // offline start uses these tokens.
            SaveToOfflineCache();
        }

        private static void ResetSignInStatus()
        {
            _signInTimestamp = null;
            _idTokenString = null;
            _idToken = null;
            _isOfflineToken = false;
            AccessToken = null;
        }

        private static void SaveToOfflineCache() =>
            _localStorage.Save(new OfflineTokens()
            {
                IdToken = _idTokenString,
                AccessToken = AccessToken,
                Timestamp = _signInTimestamp
            }, true);

        private static void LoadFromOfflineCache()
        {
            // A null result means nothing was saved and is handled below.
            var offline = _localStorage.Load(true, true);

            if (offline != null)
            {
                _signInTimestamp = offline.Timestamp;
                _idTokenString = offline.IdToken;
                _idToken = new JwtSecurityToken(_idTokenString);
                AccessToken = offline.AccessToken;

                // Marks the loaded tokens as offline so Status reports Offline rather than OK.
                _isOfflineToken = true;
            }
            else
            {
                Log.Instance.Write("Authentication: no offline token");
            }
        }

        /// <summary>
        /// Public so callers can delete the saved tokens directly; throwErrors is passed to Delete
        /// as given and defaults to false.
        /// </summary>
        public static void PurgeOfflineCache(bool throwErrors = false) => _localStorage.Delete(throwErrors);

        #endregion

        /// <summary>
        /// Shape of the JSON written by SaveToOfflineCache and read back by LoadFromOfflineCache.
        /// </summary>
        private class OfflineTokens
        {
            public DateTime? Timestamp { get; set; }

            public string IdToken { get; set; }

            public string AccessToken { get; set; }
        }
    }
}
