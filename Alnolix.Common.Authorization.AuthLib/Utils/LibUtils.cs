using System;
using System.Linq;
using System.Security.Cryptography;

namespace Alnolix.Common.Authorization.AuthLib.Utils
{
    internal static class LibUtils
    {
        // get a string in uppercase WITHOUT hyphens from a hash
        public static string GetHashString(byte[] hash) => BitConverter.ToString(hash).Replace("-", "").ToUpper();
    }
}
