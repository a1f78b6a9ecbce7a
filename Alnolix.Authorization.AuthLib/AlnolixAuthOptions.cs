/*
 * Read-only settings for the auth library: app identity, country, folders, session, log and debug
 * files, timeouts, staging services and proxy choice, on top of the inherited proxy values.
 */
using System;
using Alnolix.Authorization.AuthLib.Utils;

namespace Alnolix.Authorization.AuthLib
{
    public interface AlnolixAuthOptions : ICustomProxySettings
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

        bool UseCustomProxy { get; }

        /// <summary>
        /// The only member with a setter, so callers can change it after the options are built.
        /// </summary>
        bool UseLowercaseProfileName { get; set; }
    }
}
