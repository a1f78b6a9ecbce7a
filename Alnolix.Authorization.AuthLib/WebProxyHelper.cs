/*
 * Turns user proxy settings into a WebProxy that local addresses bypass, logging host, port and
 * credential mode first. The credential choice is made twice under the same conditions, once for
 * logging and once for the proxy, so the two branches must stay in step.
 */
using System;
using System.Net;
using Alnolix.Authorization.AuthLib.Utils;
using static Alnolix.Authorization.Logger.LogLevels;

namespace Alnolix.Authorization.AuthLib
{
	public static class WebProxyHelper
	{
		/// <summary>
		/// Builds a proxy from user settings and logs its host, port and credentials mode, never
		/// the password.
		/// </summary>
		public static WebProxy GetCustomWebProxy(ICustomProxySettings settings, Logger.LogWriteDelegate log = null)
		{
			// Without a caller-supplied writer, messages go to the shared default log.
			log = log ?? Logger.Log.Instance.DefaultWriteDelegate;

			log("custom web proxy", Info);
			log($"proxy: {settings.ProxyHost}:{settings.ProxyPort}", Info);

			if (settings.ProxyUseDefaultCredentials)
				log($"proxy credentials: default", Info);
			else if (!string.IsNullOrEmpty(settings.ProxyUsername) || !string.IsNullOrEmpty(settings.ProxyPassword))
				log($"proxy credentials: {settings.ProxyUsername} / ***", Info);
			else
				log($"proxy credentials: none", Info);

			var webProxy = new WebProxy(
				settings.ProxyHost.Replace("http://", ""), 
				settings.ProxyPort)
				{ BypassProxyOnLocal = true };

			if (settings.ProxyUseDefaultCredentials)
			{
				// Default credentials take precedence over any username or password also set.
				webProxy.UseDefaultCredentials = true;
			}
			else if (!string.IsNullOrEmpty(settings.ProxyUsername) || !string.IsNullOrEmpty(settings.ProxyPassword))
			{
				// Either a username or a password alone is enough to attach credentials.
				webProxy.Credentials = new NetworkCredential(settings.ProxyUsername, settings.ProxyPassword);
			}

			return webProxy;
		}
	}

}
