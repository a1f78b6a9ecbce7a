/*
 * Release channels; Undefined is -1, so Stable takes 0 and the rest follow.
 */
namespace Alnolix.Common.Authorization.UserApplicationsApiModel
{
    public enum AppChannels
    {
        Undefined = -1,
        Stable,
        Hotfix,
        Weekly,
        Beta,
        Test,
        alpha,
        Internal,
        devel,
        localhost
    }
}
