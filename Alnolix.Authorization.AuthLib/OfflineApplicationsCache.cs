/*
 * Keeps the last applications list, per-application can-use replies and a temporary access token
 * in a local JSON file, so they can be used offline. Every read goes through GetCacheContent,
 * which loads the file and checks all stored signatures with the public RSA key, purging the file
 * when any check fails. Each write loads the current content, applies one change and saves it
 * back. GetApplications merges the stored replies into the application list and extends access
 * dates while a temporary token is still valid. Initialize must run first, because every member
 * uses the storage it creates.
 */
using System;
using System.Collections.Generic;
using Alnolix.Authorization.AuthLib.Utils;
using Alnolix.Authorization.Logger;
using Alnolix.Authorization.UserApplicationsApiModel;
using Alnolix.Authorization.UserApplicationsApiModel.TempAccess;

namespace Alnolix.Authorization.AuthLib
{
    public static class OfflineApplicationsCache
    {
        private static LocalFileJsonStorage<OfflineApplicationsCacheContent> _localStorage;

        internal static void Initialize()
        {
            _localStorage = new(new Guid("C2A7628E-E6A1-4887-9C02-B43B1C54E87E"), false, false);
        }

        /// <summary>
        /// Returns null when nothing valid is stored. The returned objects are freshly loaded and
        /// changed only in memory here, so the file keeps the unmerged values.
        /// </summary>
        public static GetApplicationsResponse? GetApplications()
        {
            var cacheContent = GetCacheContent();
            
            var apps = cacheContent.GetApplicationsResponse?.Applications;
            if (apps == null)
                return null;

            // A stored can-use reply overrides the list's CanUseUntil: it takes the reply's date
            // when access is granted, otherwise null.
            foreach (var app in apps)
                if (cacheContent.CanUseResponses.ContainsKey(app.Id))
                {
                    var access = cacheContent.CanUseResponses[app.Id];
                    if (access.CanUseApplication)
                    {
                        app.CanUseUntil = access.CanUseUntil;
                    }
                    else
                        app.CanUseUntil = null;
                }

            // Compared with local DateTime.Now, so an expired token is ignored but stays in the
            // file.
            if (cacheContent.TempAccessCode != null && cacheContent.TempAccessCode.ValidUntil > DateTime.Now)
            {
                foreach (var app in apps)
                {
                    // Only extends access. For example, an app allowed for 2 more hours with a
                    // token valid for 8 gets 8, while an app allowed for 12 keeps 12.
                    if (!app.CanUseUntil.HasValue || app.CanUseUntil < cacheContent.TempAccessCode.ValidUntil)
                        app.CanUseUntil = cacheContent.TempAccessCode.ValidUntil;
                    app.Status = UserApplicationsApiModel.App.AppStatuses.OK;
                    app.IsSessionRequired = false;
                }
            }

            return cacheContent.GetApplicationsResponse;
        }

        /// <summary>
        /// A new applications list clears all saved can-use replies, while the temporary token is
        /// kept.
        /// </summary>
        public static bool TrySave(GetApplicationsResponse getApplicationsResponse)
        {
            return TryModifyCacheContent(c =>
            {
                c.GetApplicationsResponse = getApplicationsResponse;
                c.CanUseResponses.Clear();
            });
        }
        public static bool TrySave(Guid appId, CanUseResponse canUseResponse)
        {
            return TryModifyCacheContent(c =>
            {
                c.CanUseResponses[appId] = canUseResponse;
            });
        }
        public static bool TrySave(TempAccessToken tempAccessCode)
        {
            return TryModifyCacheContent(c =>
            {
                c.TempAccessCode = tempAccessCode;
            });
        }


        public static bool Purge(bool throwErrors = false)
        {
            return _localStorage.Delete(throwErrors);
        }


        private class OfflineApplicationsCacheContent
        {
            public GetApplicationsResponse? GetApplicationsResponse { get; set; }
            public Dictionary<Guid, CanUseResponse> CanUseResponses { get; set; } = new();
            public TempAccessToken? TempAccessCode { get; set; }
        }

        /// <summary>
        /// Each change is a read, modify and save cycle on freshly loaded content, and the result
        /// is whatever Save reports.
        /// </summary>
        private static bool TryModifyCacheContent(Action<OfflineApplicationsCacheContent> modification)
        {
            var cacheContent = GetCacheContent();
            modification.Invoke(cacheContent);
            return _localStorage.Save(cacheContent);
        }

        /// <summary>
        /// Stored content without an applications response is replaced by an empty object. Can-use
        /// replies or a token saved before any applications list are therefore dropped on the next
        /// load or write.
        /// </summary>
        private static OfflineApplicationsCacheContent GetCacheContent()
        {
            var existingCache = _localStorage.Load(true);
            if (existingCache != null)
            {
                // A single failed signature discards the whole file, not only the bad entry.
                if (VerifySignatures(existingCache))
                {
                    if (existingCache.GetApplicationsResponse != null)
                        return existingCache;
                }
                else
                    _ = Purge();
            }
            return new OfflineApplicationsCacheContent();
        }

        /// <summary>
        /// All three parts must pass. Any exception during checking counts as invalid and is logged
        /// as a warning.
        /// </summary>
        private static bool VerifySignatures(OfflineApplicationsCacheContent content)
        {
            try
            {
                var rsa = AlnolixAuthKeyHelper.RSA!;

                if (content.GetApplicationsResponse != null && !content.GetApplicationsResponse.HasValidSignature(rsa, out var sGetApps))
                {
                    Log.Instance.Write("invalid S (apps): " + sGetApps, LogLevels.Warning);
                    return false;
                }
                foreach (var canUse in content.CanUseResponses)
                    if (!canUse.Value.HasValidSignature(rsa, out var sCanUse))
                    {
                        Log.Instance.Write($"invalid S (cu:{canUse.Key}): {sCanUse}", LogLevels.Warning);
                        return false;
                    }
                if (content.TempAccessCode != null && !content.TempAccessCode.HasValidSignature(rsa, out var sToken))
                {
                    Log.Instance.Write("invalid S (temp): " + sToken, LogLevels.Warning);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Instance.WriteException(ex, "verify S", LogLevels.Warning);
            }
            return false;
        }
    }
}
