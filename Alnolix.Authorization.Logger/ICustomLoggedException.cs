/*
 * Lets an exception replace or extend what Log.WriteException writes; null leaves that part
 * unused.
 */
namespace Alnolix.Authorization.Logger
{
    public interface ICustomLoggedException
    {
        string ShortLogMessage { get; }
        string ExtraLogDetails { get; }
    }
}
