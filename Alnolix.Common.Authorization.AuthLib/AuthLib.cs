/*
 * Declares the configuration contracts the library reads: proxy settings for outgoing connections,
 * and a wider options interface that inherits them and adds application identity, directories,
 * logging, timeouts and the choice of staging services.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Alnolix.Common.Authorization.AuthLib.Authentication;
using Alnolix.Common.Authorization.AuthLib.Debugging;
using Alnolix.Common.Authorization.AuthLib.Utils;
using Alnolix.Common.Logger;
using Microsoft.Identity.Client;

namespace Alnolix.Common.Authorization.AuthLib
{
    public interface IWebProxySettings
    {
        bool UseCustomProxy { get; }

        string ProxyHost { get; }
        int ProxyPort { get; }

        WebProxyAuthenticationModes ProxyAuthenticationMode { get; }

        string ProxyUsername { get; }
        string ProxyPassword { get; }
    }

    /// <summary>
    /// Default is fixed at -1, so the members after it count up from zero: None is 0,
    /// CredentialManager 1 and CustomCredentials 2. A zero-initialized value therefore means None,
    /// not Default.
    /// </summary>
    public enum WebProxyAuthenticationModes
    {
        Default = -1,
        None,
        CredentialManager,
        CustomCredentials
    }

    public interface IAlnolixAuthOptions : IWebProxySettings
    {
        Guid AppId { get; }

        string CountryCode { get; }
        string DataDir { get; }
        string AddonsDir { get; }
        bool NoSession { get; }
        string DebugSettingsFile { get; }
        string LogFile { get; }

        bool ExtendConnectionTimeouts { get; }

        bool UseStagingServices { get; }
        string StagingApiAddress { get; }
        
        /// <summary>
        /// This is the only settable member in either interface; every other value is read-only
        /// through them.
        /// </summary>
        bool UseLowercaseProfileName { get; set; }
    }
}
