using System;
using System.Collections.Generic;
using System.Linq;
using CommandLine;
using CommandLine.Text;

namespace Alnolix.Common.Authorization.AuthLib.Data
{
    /// <summary>
    /// The options an application started by the launcher receives on its command line, written as
    /// --Name="value" and bare --Flag with the property names; read back with Parse, they serve as
    /// the auth library's options.
    /// </summary>
    public class CommandLineOptions : IAlnolixAuthOptions
    {
        [Option(nameof(AppId))]
        public Guid AppId { get; set; }

        [Option(nameof(DataDir))]
        public string DataDir { get; set; }

        [Option(nameof(AddonsDir))]
        public string AddonsDir { get; set; }

        [Option(nameof(DebugSettingsFile))]
        public string DebugSettingsFile { get; set; }

        [Option(nameof(LogFile))]
        public string LogFile { get; set; }

        [Option(nameof(UseStagingServices))]
        public bool UseStagingServices { get; set; }

        [Option(nameof(StagingApiAddress))]
        public string StagingApiAddress { get; set; }

        [Option(nameof(NoSession))]
        public bool NoSession { get; set; }

        [Option(nameof(CountryCode))]
        public string CountryCode { get; set; }

        [Option(nameof(ExtendConnectionTimeouts))]
        public bool ExtendConnectionTimeouts { get; set; }

        [Option(nameof(UseCustomProxy))]
        public bool UseCustomProxy { get; set; }

        [Option(nameof(ProxyHost))]
        public string ProxyHost { get; set; }

        [Option(nameof(ProxyPort))]
        public int ProxyPort { get; set; }

        /// <summary>
        /// The launcher leaves this option out for Default, so Default is what its absence means.
        /// </summary>
        [Option(nameof(ProxyAuthenticationMode), Default = WebProxyAuthenticationModes.Default)]
        public WebProxyAuthenticationModes ProxyAuthenticationMode { get; set; } = WebProxyAuthenticationModes.Default;

        [Option(nameof(ProxyUsername))]
        public string ProxyUsername { get; set; }

        [Option(nameof(ProxyPassword))]
        public string ProxyPassword { get; set; }

        [Option(nameof(ProxyUseDefaultCredentials))]
        public bool ProxyUseDefaultCredentials { get; set; }

        [Option(nameof(UseLowercaseProfileName))]
        public bool UseLowercaseProfileName { get; set; }

        /// <summary>
        /// Arguments the options do not name (the user's own arguments, files to open) are skipped.
        /// Throws ArgumentException when a known option has a value of the wrong form.
        /// </summary>
        public static CommandLineOptions Parse(IEnumerable<string> args)
        {
            using var parser = new Parser(s => { s.IgnoreUnknownArguments = true; s.HelpWriter = null; });
            var result = parser.ParseArguments<CommandLineOptions>(args);
            if (result.Value == null)
            {
                var sentences = SentenceBuilder.Create();
                throw new ArgumentException("invalid command line: " + string.Join("; ", result.Errors.Select(e => sentences.FormatError(e))));
            }
            return result.Value;
        }
    }
}
