using System;
using System.IO;
using Alnolix.Authorization.AuthLib;

namespace VelreTro.Tests.Authorization
{
    /// <summary>Options as a host application hands them to the library.</summary>
    public class TestAuthOptions : AlnolixAuthOptions
    {
        public Guid AppId { get; set; } = Guid.NewGuid();
        public string CountryCode { get; set; }
        public string DataDir { get; set; }
        public string AddonsDir { get; set; }
        public bool NoSession { get; set; }
        public string DebugSettingsFile { get; set; }
        public string LogFile { get; set; }
        public bool ExtendConnectionTimeouts { get; set; }
        public bool UseStagingServices { get; set; } = true;
        public string StagingApiAddress { get; set; }
        public bool UseCustomProxy { get; set; }
        public bool UseLowercaseProfileName { get; set; }
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public bool ProxyUseDefaultCredentials { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }
    }

    /// <summary>Initialises the library once per test run, in a data folder of its own.</summary>
    public static class AuthLibSetup
    {
        public static readonly string DataDir = Directory.CreateTempSubdirectory("authlib-").FullName;

        public static void EnsureInitialized()
        {
            AuthLibInitializer.Initialize(new TestAuthOptions { DataDir = DataDir }).GetAwaiter().GetResult();
        }
    }
}
