/*
 * Gives the current OS user name, lowercased when UseLowercaseUsername is set; the hardware ID
 * uses it.
 */
using System;

namespace Alnolix.Authorization.AuthLib.Utils
{
    public static class EnvironmentUtils
    {
        public static bool UseLowercaseUsername { get; set; }

        public static string GetWindowsUsername()
        {
            if (!UseLowercaseUsername)
                return Environment.UserName;

            return Environment.UserName.ToLower();
        }
    }
}
