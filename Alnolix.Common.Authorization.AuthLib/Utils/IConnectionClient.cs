/*
 * A named connection whose last-call failure flag can be observed through INotifyPropertyChanged.
 */
using System.ComponentModel;

namespace Alnolix.Common.Authorization.AuthLib.Utils
{
    public interface IConnectionClient : INotifyPropertyChanged
    {
        string ConnectionName { get; }
        bool LastCallFailed { get; }
    }
}
