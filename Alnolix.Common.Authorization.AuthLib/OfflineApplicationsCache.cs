/*
 * Keeps a signed, file-backed copy of the last applications list, per-application CanUse answers
 * and a temporary access token, so access can be shown offline. Each read loads the file and
 * checks every stored signature against AlnolixAuthKeyHelper.RSA, deleting the file if any check
 * fails. Each save reloads, applies one change and writes the whole content back. Initialize must
 * run before any other member, since all of them use the storage it creates.
 */
using Alnolix.Common.Authorization.AuthLib.Utils;
using Alnolix.Common.Authorization.UserApplicationsApiModel;
using Alnolix.Common.Authorization.UserApplicationsApiModel.App;
using Alnolix.Common.Authorization.UserApplicationsApiModel.TempAccess;
using Alnolix.Common.Logger;
using System;
using System.Collections.Generic;

namespace Alnolix.Common.Authorization.AuthLib
{
	public static class OfflineApplicationsCache
	{
		private static LocalFileJsonStorage<OfflineApplicationsCacheContent> _localStorage;

		internal static void Initialize()
		{
			_localStorage = new LocalFileJsonStorage<OfflineApplicationsCacheContent>(
				Guid.Parse("C2A7628E-E6A1-4887-9C02-B43B1C54E87E"), false, false);
		}

		/// <summary>
		/// Returns null when no applications list is cached. Otherwise the loaded apps are patched
		/// in memory with CanUse answers and the token before being returned; these patches are not
		/// saved.
		/// </summary>
		public static GetApplicationsResponse GetApplications()
		{
			var content = GetCacheContent();

			var apps = content.GetApplicationsResponse?.Applications;

			if (apps == null)
			{
				return null;
			}

			// на случай, если в кэше сохранился ответ только на запрос CanUse без доступа к списку программ,
			// покажем хотя бы программы с известным доступом
			foreach (var app in apps)
			{
				if (content.CanUseResponses.ContainsKey(app.Id))
				{
					// A stored answer overrides the list: granted access copies its CanUseUntil,
					// and denied access clears it to null.
					var canUseResponse = content.CanUseResponses[app.Id];

					if (canUseResponse.CanUseApplication)
					{
						app.CanUseUntil = canUseResponse.CanUseUntil;
					}
					else
					{
						app.CanUseUntil = default;
					}
				}
			}

			// модифицируем кэш ответа при наличии действующего временного кода доступа,
			// чтобы не показывать интерфейс покупки обычного доступа к тем программам, к которым
			// доступ гарантируется временным кодом
			if (content.TempAccessCode != null && content.TempAccessCode.ValidUntil > DateTime.Now)
			{
				// CanUseUntil is raised to the token's ValidUntil, never lowered: an app valid
				// until the 10th keeps the 10th under a token valid until the 5th. Status and
				// session flag are forced for every app.
				foreach (var app in apps)
				{
					if (!app.CanUseUntil.HasValue || app.CanUseUntil < content.TempAccessCode.ValidUntil)
					{
						app.CanUseUntil = content.TempAccessCode.ValidUntil;
					}

					app.Status = AppStatuses.OK;
					app.IsSessionRequired = false;
				}
			}

			return content.GetApplicationsResponse;
		}

		public static bool TrySave(GetApplicationsResponse getApplicationsResponse)
		{
			return TryModifyCacheContent(c =>
			{
				c.GetApplicationsResponse = getApplicationsResponse;
				// A new list drops all stored CanUse answers, so earlier answers no longer
				// override it.
				c.CanUseResponses.Clear();
			});
		}

		public static bool TrySave(Guid appId, CanUseResponse canUseResponse)
		{
			return TryModifyCacheContent(c =>
			{
				// Adds or replaces the answer for this app; GetApplications uses it only if the
				// app's Id is in the cached list.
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

		/// <summary>
		/// The write starts from GetCacheContent, so after a failed signature check it starts from
		/// empty content.
		/// </summary>
		private static bool TryModifyCacheContent(Action<OfflineApplicationsCacheContent> modification)
		{
			var content = GetCacheContent();
			modification(content);
			return _localStorage.Save(content);
		}

		private static OfflineApplicationsCacheContent GetCacheContent()
		{
			var content = _localStorage.Load(true);

			if (content != null)
			{
				if (VerifySignatures(content))
				{
					// Content without an applications list is replaced by an empty one, even if it
					// holds CanUse answers or a token, so such entries are dropped at the next
					// save.
					if (content.GetApplicationsResponse != null)
					{
						return content;
					}
				}
				else
				{
					// A failed check deletes the file, and empty content is returned in its place.
					Purge();
				}
			}

			return new OfflineApplicationsCacheContent();
		}

		private static bool VerifySignatures(OfflineApplicationsCacheContent content)
		{
			try
			{
				// All three parts are checked with the same key, and the first failure ends the
				// check.
				var key = AlnolixAuthKeyHelper.RSA;

				if (content.GetApplicationsResponse != null && !content.GetApplicationsResponse.HasValidSignature(key, out var err))
				{
					Log.Instance.Write("invalid S (apps): " + err, LogLevels.Error);
					return false;
				}

				foreach (var canUse in content.CanUseResponses)
				{
					if (!canUse.Value.HasValidSignature(key, out err))
					{
						Log.Instance.Write($"invalid S (cu:{canUse.Key}): {err}", LogLevels.Error);
						return false;
					}
				}

				if (content.TempAccessCode != null && !content.TempAccessCode.HasValidSignature(key, out err))
				{
					Log.Instance.Write($"invalid S (temp): {err}", LogLevels.Error);
					return false;
				}

				return true;
			}
			catch (Exception ex)
			{
				// An exception counts as a failed check, so the caller purges the file.
				Log.Instance.WriteException(ex, "verify S", LogLevels.Error);
			}

			return false;
		}

		private class OfflineApplicationsCacheContent
		{
			public GetApplicationsResponse GetApplicationsResponse { get; set; }
			public TempAccessToken TempAccessCode { get; set; }
			public Dictionary<Guid, CanUseResponse> CanUseResponses { get; set; } = new Dictionary<Guid, CanUseResponse>();
		}
	}
}
