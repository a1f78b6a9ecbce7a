/*
 * Release channels a version can be requested from; explicit values fix their serialized numbers.
 */
namespace Alnolix.Authorization.UserApplicationsApiModel
{
    public enum AppChannels
    {
        Stable = 0,
        Hotfix = 1,
        Weekly = 2,
        Beta = 3,
        Test = 4
    }
}
