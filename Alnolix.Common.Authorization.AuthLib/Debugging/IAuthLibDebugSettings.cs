/*
 * Switches for trace logging and simulated offline conditions. ThrowIfForceOffline takes a
 * switch's name, which callers pass with nameof.
 */
using System.Net;
using Alnolix.Common.Logger;

namespace Alnolix.Common.Authorization.AuthLib.Debugging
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
