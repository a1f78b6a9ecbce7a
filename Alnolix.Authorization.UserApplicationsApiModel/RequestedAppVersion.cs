/*
 * Requests a version either by explicit string or by channel. ToString returns the string when
 * non-null (even if empty), else the channel name, e.g. "Beta".
 */
namespace Alnolix.Authorization.UserApplicationsApiModel
{
    public class RequestedAppVersion
    {
        public string Version { get; set; }
        public AppChannels Channel { get; set; }

        public override string ToString()
        {
            return Version ?? Channel.ToString();
        }
    }
}
