/*
 * Turns proxy settings into an IWebProxy and keeps proxy secrets out of logs.
 * CreateWebProxyInstance picks a custom WebProxy or the caller's default, then attaches
 * credentials from GetWebProxyCredentials. Those credentials come either from the Windows
 * Credential Manager, looked up by the address GetProxyAddress yields, or from the settings
 * themselves. The logging and argument helpers show username and password values only as
 * asterisks.
 */
using Alnolix.Common.Authorization.AuthLib.Utils;
using Alnolix.Common.Logger;
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace Alnolix.Common.Authorization.AuthLib
{
	public static class IWebProxySettingsExtensions
	{
		public static void WriteProxySettingsToLog(this IWebProxySettings settings)
		{
			Log.Instance.Write("Web proxy settings: ");

			Log.Instance.Write($"Custom={settings.UseCustomProxy}, Host={settings.ProxyHost}, Port={settings.ProxyPort}");

			// Only whether a value is set is logged: a non-empty value shows as ***, and a null or
			// empty one as an empty string.
			var username = string.IsNullOrEmpty(settings.ProxyUsername) ? "" : "***";
			var password = string.IsNullOrEmpty(settings.ProxyPassword) ? "" : "***";
			Log.Instance.Write($"Auth={settings.ProxyAuthenticationMode}, Username={username}, Password={password}");
		}

		public static IWebProxy CreateWebProxyInstance(this IWebProxySettings settings, IWebProxy defaultProxy = default)
		{
			// Without a custom proxy the caller's default is returned as is, and when it is null
			// no credentials are attached.
			var proxy = defaultProxy;

			if (settings.UseCustomProxy)
			{
				proxy = new WebProxy(settings.ProxyHost, settings.ProxyPort)
				{
					BypassProxyOnLocal = true
				};
			}

			if (proxy != null && settings.ProxyAuthenticationMode != WebProxyAuthenticationModes.None)
			{
				// A null result leaves the proxy's existing credentials untouched.
				if (settings.GetWebProxyCredentials(proxy) != null)
				{
					proxy.Credentials = settings.GetWebProxyCredentials(proxy);
				}
			}

			return proxy;
		}

		public static NetworkCredential GetWebProxyCredentials(this IWebProxySettings settings, IWebProxy proxy)
		{
			if (settings.ProxyAuthenticationMode == WebProxyAuthenticationModes.CredentialManager)
			{
				var proxyUri = proxy.GetProxyAddress();

				if (proxyUri != null)
				{
					Log.Instance.Write($"CM: extracting credentials for: {proxyUri}");

					var creds = new WindowsCredentialManager.GenericCredentials(proxyUri.AbsoluteUri);
					creds.Load();

					return new NetworkCredential(creds.UserName, creds.Password);
				}
				else
				{
					Log.Instance.Write("CM: no proxy, skipping");
				}
			}
			else if (settings.ProxyAuthenticationMode == WebProxyAuthenticationModes.CustomCredentials)
			{
				return new NetworkCredential(settings.ProxyUsername, settings.ProxyPassword);
			}

			// Mode None, or Credential Manager without a proxy address, yields null.
			return null;
		}

		public static Uri GetProxyAddress(this IWebProxy proxy, Uri resourceUri = default)
		{
			// WebProxy overrides GetProxy() method and always returns proxy address, but
			// third party proxy implementations may still depend on actual address
			if (proxy is WebProxy webProxy)
			{
				return webProxy.Address;
			}
			else
			{
				// Other implementations are asked which proxy they use for resourceUri, with a
				// fixed URL when none is given.
				return proxy.GetProxy(resourceUri ?? new Uri("https://alnolix.com"));
			}
		}

		public static string HideWebProxyCredentials(this string args)
		{
			// The second mask runs on the output of the first, so both values end up hidden.
			return args.HideArgValue("ProxyUsername").HideArgValue("ProxyPassword");
		}

		private static string HideArgValue(this string args, string argName)
		{
			try
			{
				// The quoted form --Name="value" is tried first; the bare form, ending at
				// whitespace, is tried only when no quoted match exists.
				var matchQuoted = Regex.Match(args, $"--{argName}=\"([^\"]*)\"");
				if (matchQuoted.Success)
				{
					var value = matchQuoted.Groups[1].Value;
					if (!string.IsNullOrEmpty(value))
					{
						// Every occurrence of the matched text is replaced, e.g.
						// --ProxyPassword="a b" becomes --ProxyPassword="***". An empty value
						// returns the input unchanged.
						return args.Replace($"--{argName}=\"{value}\"", $"--{argName}=\"***\"");
					}
				}
				else
				{
					var matchSimple = Regex.Match(args, $"--{argName}=([^\\s]*)");
					if (matchSimple.Success)
					{
						var value = matchSimple.Groups[1].Value;
						if (!string.IsNullOrEmpty(value))
						{
							return args.Replace($"--{argName}={value}", $"--{argName}=***");
						}
					}
				}
			}
			catch (Exception ex)
			{
				// On any failure the input string is returned unchanged.
				Log.Instance.WriteException(ex, "hiding arg value");
			}

			return args;
		}
	}
}
