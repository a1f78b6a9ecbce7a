namespace Alnolix.Authorization.AuthLib.Utils
{
    /// <summary>
    /// Read-only proxy values, inherited by AlnolixAuthOptions.
    /// </summary>
    public interface ICustomProxySettings
    {
        string ProxyHost { get; }

        int ProxyPort { get; }

        bool ProxyUseDefaultCredentials { get; }

        string ProxyUsername { get; }

        string ProxyPassword { get; }
    }
}
