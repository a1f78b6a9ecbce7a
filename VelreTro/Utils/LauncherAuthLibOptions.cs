/*
 * Carries the launcher's data folder, debug-settings path, proxy settings, staging switches and
 * profile-name casing to the Alnolix auth library through IAlnolixAuthOptions and
 * IWebProxySettings. The values come from LauncherSettings.Current, LocalFolders, DebugSettings
 * and the command-line options of App.Instance.
 */
using Alnolix.Common.Authorization.AuthLib;
using VelreTro;
using VelreTro.Debugging;
using VelreTro.Local;
using System;

namespace VelreTro.Utils
{
  public class LauncherAuthLibOptions : IAlnolixAuthOptions, IWebProxySettings
  {
    public static LauncherAuthLibOptions Instance
    {
      // Each access builds a new snapshot, so later settings changes don't show in it and edits to
      // it reach no other caller. AppId, CountryCode, AddonsDir, NoSession, LogFile and
      // ExtendConnectionTimeouts stay at their defaults.
      get
      {
        return new LauncherAuthLibOptions()
        {
          DataDir = LocalFolders.LauncherData,
          DebugSettingsFile = DebugSettings.FilePath,
          UseCustomProxy = LauncherSettings.Current.UseCustomProxy,
          ProxyHost = LauncherSettings.Current.ProxyHost,
          ProxyPort = LauncherSettings.Current.ProxyPort,
          ProxyAuthenticationMode = LauncherSettings.Current.ProxyAuthenticationMode,
          ProxyUsername = LauncherSettings.Current.ProxyUsername,
          ProxyPassword = LauncherSettings.Current.ProxyPassword,
          UseStagingServices = App.Instance.CommandLineOptions.UseStagingServices,
          StagingApiAddress = App.Instance.CommandLineOptions.StagingApiAddress,
          UseLowercaseProfileName = LauncherSettings.Current.UseLowercaseProfileName
        };
      }
    }

    public Guid AppId { get; set; }
    public string CountryCode { get; set; }
    public string DataDir { get; set; }
    public string AddonsDir { get; set; }
    public bool NoSession { get; set; }
    public string DebugSettingsFile { get; set; }
    public string LogFile { get; set; }
    public bool ExtendConnectionTimeouts { get; set; }
    public bool UseCustomProxy { get; set; }
    public string ProxyHost { get; set; }
    public int ProxyPort { get; set; }
    public WebProxyAuthenticationModes ProxyAuthenticationMode { get; set; }
    public string ProxyUsername { get; set; }
    public string ProxyPassword { get; set; }

    public bool UseStagingServices { get; set; }
    public string StagingApiAddress { get; set; }

    public bool UseLowercaseProfileName { get; set; }

    public LauncherAuthLibOptions()
    {
    }
  }
}
