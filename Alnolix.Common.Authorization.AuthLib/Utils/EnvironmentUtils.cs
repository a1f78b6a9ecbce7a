/*
 * Returns the current Windows user name, lower-cased with the current culture when
 * UseLowercaseUsername is set.
 */
using System;

namespace Alnolix.Common.Authorization.AuthLib.Utils
{
	public static class EnvironmentUtils
	{
		public static bool UseLowercaseUsername { get; set; }

		public static string GetWindowsUsername()
		{
			return UseLowercaseUsername ? Environment.UserName.ToLower() : Environment.UserName;
		}
	}
}
