/*
 * Debug switches for trace logging and forced offline modes, plus a check that callers run with a
 * forced-offline key.
 */
namespace Alnolix.Authorization.AuthLib.Debugging
{
    public interface IAuthLibDebugSettings
    {
        bool LogB2CTraces { get; set; }

        bool LogTCTraces { get; set; }

        bool ForceAuthOffline { get; set; }

        bool ForceApiOffline { get; set; }

        bool ForceTimeOffline { get; set; }

        bool ForceFullOffline { get; set; }

        void ThrowIfForceOffline(string key);
    }
}
