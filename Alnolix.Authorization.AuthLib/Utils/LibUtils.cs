/*
 * Formats bytes as uppercase hex without separators, so {0x0A, 0xFF} gives "0AFF".
 */
using System;

namespace Alnolix.Authorization.AuthLib.Utils
{

    internal static class LibUtils
    {
        public static string GetHashString(this byte[] hash)
        {
            return BitConverter.ToString(hash).Replace("-", "").ToUpper();
        }
    }
}
