namespace Alnolix.Authorization.Logger
{
    /// <summary>
    /// Ordered from least to most detail; filtering relies on this order.
    /// </summary>
    public enum LogLevels
    {
        Standard,
        Verbose,
        Debug,
        Trace
    }
}
