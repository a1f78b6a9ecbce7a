/*
 * A named connection client that reports whether its last call failed.
 */
using System.ComponentModel;

namespace Alnolix.Authorization.AuthLib.Utils
{
    public interface IConnectionClient : INotifyPropertyChanged
    {
        string ConnectionName { get; }

        bool LastCallFailed { get; }
    }
}
