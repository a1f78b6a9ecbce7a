/*
 * Kinds of bucket; explicit values fix the number each kind serializes as.
 */
namespace Alnolix.Authorization.UserApplicationsApiModel.App
{
    public enum BucketTypes
    {
        Application = 0,
        Addon = 1
    }
}
