/*
 * Splits version text, at the first character that is neither digit nor dot, into a System.Version
 * and a text suffix. Value keeps at most three components of FullValue, and ToString joins Value
 * with the trimmed suffix. FromAssembly prefers the informational version and falls back to the
 * assembly's numeric version.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Alnolix.Authorization.UserApplicationsApiModel.Utils
{
    public class AppVersion
    {
        public System.Version FullValue { get; }
        public System.Version Value { get; }
        public string Suffix { get; }

        public bool HasSuffix => !string.IsNullOrWhiteSpace(Suffix);

        public static AppVersion FromVersion(Version v)
        {
            return new AppVersion(v, null);
        }

        public static AppVersion FromAssembly(Assembly a)
        {
            var informationalVersion = a.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

            // For example, "2.1.0+abc" gives Value 2.1.0 and Suffix "+abc"; a missing or
            // unparsable attribute falls through to the assembly version.
            if (informationalVersion != null && TryParse(informationalVersion, out var x))
            {
                return x;
            }

            return new AppVersion(a.GetName().Version, "");
        }

        public static AppVersion Parse(string t)
        {
            var match = new Regex("[^0-9\\.]").Match(t);

            if (match.Success)
            {
                // For example, "1.2.3-beta" matches at index 5, giving 1.2.3 and "-beta"; "v1.2"
                // leaves an empty prefix, which Version rejects.
                return new AppVersion(new Version(t.Substring(0, match.Index)), t.Substring(match.Index));
            }

            // A single component such as "5" throws, because Version needs at least major and
            // minor.
            return new AppVersion(new Version(t));
        }

        public static bool TryParse(string s, out AppVersion v)
        {
            // Any exception, including one from null input, becomes false with v set to null.
            try
            {
                v = Parse(s);
                return true;
            }
            catch
            {
                v = null;
                return false;
            }
        }

        private AppVersion(Version v, string suffix = "")
        {
            if (v == null)
                throw new ArgumentException("value has to be provider");

            FullValue = v;
            Suffix = suffix;

            if (v.Build >= 0)
                Value = new Version(v.Major, v.Minor, v.Build);
            else
                Value = new Version(v.Major, v.Minor);
        }

        public override string ToString()
        {
            // The ?. covers the null suffix from FromVersion; Value 1.2 with suffix " rc" prints
            // "1.2rc".
            return Value.ToString() + Suffix?.Trim();
        }
    }
}
