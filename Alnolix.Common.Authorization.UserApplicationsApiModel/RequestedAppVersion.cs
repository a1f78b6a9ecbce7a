/*
 * ToString gives Version when it is non-null, else the channel name: null with Beta gives "Beta".
 */
namespace Alnolix.Common.Authorization.UserApplicationsApiModel
{
    public class RequestedAppVersion
    {
        public string? Version { get; set; }

        public AppChannels Channel { get; set; }

        public override string ToString() => Version ?? Channel.ToString();
    }
}
