/*
 * Splits a version string into a numeric System.Version and a trailing text suffix, and keeps a
 * copy cut to at most three parts. Parse cuts at the first character that is not a digit or dot.
 * TryParse wraps it and turns any exception into false with a null result. FromAssembly prefers
 * the informational version and falls back to the assembly name's version when that attribute is
 * missing or does not parse.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Alnolix.Common.Authorization.UserApplicationsApiModel.Utils
{
    public class AppVersion
    {
        public static AppVersion FromVersion(Version v) => new(v, null);

        public static AppVersion FromAssembly(Assembly a)
        {
            var version = a.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

            if (version != null && TryParse(version, out var av))
            {
                return av;
            }
            else
            {
                return new AppVersion(a.GetName().Version);
            }
        }

        public static AppVersion Parse(string t)
        {
            // "1.2.3-beta" matches '-' at index 5, giving Version 1.2.3 and suffix "-beta"; "v1.2"
            // matches at index 0, so new Version("") throws.
            var match = new Regex(@"[^0-9\.]").Match(t);

            if (match.Success)
            {
                return new AppVersion(new Version(t.Substring(0, match.Index)), t.Substring(match.Index));
            }
            else
            {
                return new AppVersion(new Version(t));
            }
        }

        public static bool TryParse(string s, out AppVersion v)
        {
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
            {
                throw new ArgumentException("value has to be provider");
            }

            this.FullValue = v;
            this.Suffix = suffix;

            if (v.Build >= 0)
            {
                this.Value = new Version(v.Major, v.Minor, v.Build);
            }
            else
            {
                this.Value = new Version(v.Major, v.Minor);
            }
        }

        public Version FullValue { get; }
        public Version Value { get; }
        public string Suffix { get; }
        public bool HasSuffix => !string.IsNullOrWhiteSpace(this.Suffix);

        public override string ToString()
        {
            return this.Value.ToString() + this.Suffix?.Trim();
        }
    }
}
