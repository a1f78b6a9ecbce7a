namespace Alnolix.Updates.UpdatesLib
{
    /// <summary>
    /// The channel whose package the launcher follows; each has its own manifest on the updates server
    /// (see UpdatesHelper.DownloadCurrentManifest).
    /// </summary>
    public enum UpdateChannels
    {
        Normal,
        TechnicalSupport,
        Beta
    }
}
