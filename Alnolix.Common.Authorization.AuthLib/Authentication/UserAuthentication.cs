/*
 * Keeps the signed-in user's state in static fields, filled either from tokens returned by
 * AzureB2C.Authenticate or, when the network fails, from a JSON offline cache. Initialize must run
 * first, because it creates the offline storage the other members use without null checks, and it
 * also initializes AzureB2C. SignIn may fall back to an interactive login, while
 * UpdateSignInStatus only tries silent authentication; both decode the result into the fields and
 * rewrite the cache. SignOut clears the token cache, the fields and the cache file. SignIn,
 * SignOut and UpdateSignInStatus each raise OnSignInStatusUpdated in a finally block, so handlers
 * run after success and after failure.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Alnolix.Common.Authorization.AuthLib.Utils;
using Alnolix.Common.Logger;
using Microsoft.Identity.Client;

namespace Alnolix.Common.Authorization.AuthLib.Authentication
{
    public enum AuthenticationStatuses
    {
        OK,
        Offline,
        NotSignedIn
    }

    public class UserAuthentication
    {
        private static DateTime? _signInTimestamp;
        private static string _idTokenString;
        private static JwtSecurityToken _idToken;
        private static bool _isOfflineToken;

        public static event EventHandler OnSignInStatusUpdated;

        /// <summary>
        /// Derived only from the fields: no decoded ID token gives NotSignedIn, and a token
        /// restored from the offline cache gives Offline instead of OK.
        /// </summary>
        public static AuthenticationStatuses Status
        {
            get
            {
                if (_idToken == null)
                {
                    return AuthenticationStatuses.NotSignedIn;
                }

                return _isOfflineToken ? AuthenticationStatuses.Offline : AuthenticationStatuses.OK;
            }
        }

        /// <summary>
        /// Built anew on each read from the ID token's claims. A field is null when nobody is
        /// signed in or its claim is absent, and only the first matching claim is used.
        /// </summary>
        public static UserInfo UserInfo => new UserInfo
        {
            FullName = _idToken?.Claims.FirstOrDefault(c => c.Type == "name")?.Value,
            Email = _idToken?.Claims.FirstOrDefault(c => c.Type == "emails")?.Value,
            AlnolixId = _idToken?.Claims.FirstOrDefault(c => c.Type == "extension_AlnolixId")?.Value,
            CompanyId = _idToken?.Claims.FirstOrDefault(c => c.Type == "extension_CompanyId")?.Value
        };

        public static string AccessToken { get; private set; }

        /// <summary>
        /// Staging uses a different storage GUID, so staging and production offline tokens are
        /// stored apart.
        /// </summary>
        internal static void Initialize(bool useStagingServices = false)
        {
            var localDataGuid = "A4EA393D-F9F9-4172-AC5F-E9D204806185"; // production GUID for an AL local data
            if (useStagingServices)
            {
                Log.Instance.Write($"auth init: staging", LogLevels.Navigation);
                localDataGuid = "0BDEDED4-05A7-43EC-A125-303457CA3C8A"; // staging GUID for an AL local data
            }

            _localStorage = new LocalFileJsonStorage<OfflineTokens>(new Guid(localDataGuid), true);

            // The Status check matters because SignOut resets the fields before it calls
            // PurgeOfflineCache. If that delete raises this event, Status is already NotSignedIn,
            // so SignOut does not run again.
            _localStorage.Deleted += async (s, e) =>
            {
                if (Status != AuthenticationStatuses.NotSignedIn)
                {
                    Log.Instance.Write($"forced external sign out", LogLevels.Navigation);
                    await SignOut();
                }
            };

            AzureB2C.Initialize(useStagingServices);
        }

        /// <summary>
        /// If authentication throws, for example on cancellation, the fields keep their previous
        /// values and the exception propagates, but the event still fires.
        /// </summary>
        public static async Task SignIn(IntPtr parentWindowHandle, CancellationToken cancelToken = default)
        {
            try
            {
                var result = await AzureB2C.Authenticate(true, parentWindowHandle, cancelToken);
                ParseAuthResult(result);
            }
            finally
            {
                OnSignInStatusUpdated?.Invoke(null, null);
            }
        }

        /// <summary>
        /// The finally block clears local state even when removing accounts fails or is cancelled.
        /// The fields are reset before the event, so handlers see NotSignedIn, and the file is
        /// purged last.
        /// </summary>
        public static async Task SignOut(CancellationToken cancelToken = default)
        {
            try
            {
                await AzureB2C.SignOut(cancelToken);
            }
            finally
            {
                ResetSignInStatus();
                OnSignInStatusUpdated?.Invoke(null, null);
                PurgeOfflineCache();
            }
        }

        /// <summary>
        /// State is reset first, so any failure leaves NotSignedIn unless the offline cache
        /// restores it. A network error loads the cached tokens with Offline status. If silent
        /// authentication is impossible, a full SignOut runs, so the event is raised twice on that
        /// path. Other exceptions propagate after the reset.
        /// </summary>
        public static async Task UpdateSignInStatus(CancellationToken cancelToken = default)
        {
            try
            {
                ResetSignInStatus();

                var result = await AzureB2C.Authenticate(false, cancelToken: cancelToken);
                ParseAuthResult(result);
            }
            catch (HttpRequestException e)
            {
                Log.Instance.WriteException(e, nameof(Authentication), LogLevels.Navigation);

                LoadFromOfflineCache();
            }
            catch (MsalUiRequiredException)
            {
                await SignOut(default); // sets status and fires event
            }
            finally
            {
                OnSignInStatusUpdated?.Invoke(null, null);
            }
        }

        /// <summary>
        /// The timestamp uses local time. JwtSecurityToken only decodes the token string into
        /// claims, and every successful result overwrites the offline cache.
        /// </summary>
        private static void ParseAuthResult(AuthenticationResult result)
        {
            _signInTimestamp = DateTime.Now;
            _idTokenString = result.IdToken;
            _idToken = new JwtSecurityToken(_idTokenString);
            AccessToken = result.AccessToken;
            _isOfflineToken = false;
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

        /// <summary>
        /// This is the JSON shape stored by the offline cache; it mirrors the three fields set in
        /// ParseAuthResult.
        /// </summary>
        class OfflineTokens
        {
            public DateTime? Timestamp { get; set; }
            public string IdToken { get; set; }
            public string AccessToken { get; set; }
        }

        #region Offline Token Storage

        private static LocalFileJsonStorage<OfflineTokens> _localStorage;

        private static void SaveToOfflineCache()
        {
            _localStorage.Save(new OfflineTokens
            {
                IdToken = _idTokenString,
                AccessToken = AccessToken,
                Timestamp = _signInTimestamp
            }, true);
        }

        /// <summary>
        /// When nothing is stored, the fields stay as the caller reset them, so Status remains
        /// NotSignedIn.
        /// </summary>
        private static void LoadFromOfflineCache()
        {
            var tokens = _localStorage.Load(true, true);
            if (tokens != null)
            {
                _signInTimestamp = tokens.Timestamp;
                _idTokenString = tokens.IdToken;
                _idToken = new JwtSecurityToken(_idTokenString);
                AccessToken = tokens.AccessToken;
                _isOfflineToken = true;
                return;
            }

            Log.Instance.Write($"{nameof(Authentication)}: no offline token", LogLevels.Navigation);
        }

        /// <summary>
        /// It is public so hosts can drop cached tokens directly; throwErrors is passed straight to
        /// the storage's Delete.
        /// </summary>
        public static void PurgeOfflineCache(bool throwErrors = false)
        {
            _localStorage.Delete(throwErrors);
        }

        #endregion
    }

    public class UserInfo
    {
        public string FullName { get; set; }
        public string Email { get; set; }
        public string AlnolixId { get; set; }
        public string CompanyId { get; set; }
    }
}
