/*
 * An HTTP request exception whose short log message makes Log.WriteException write one "Debug:"
 * line.
 */
namespace Alnolix.Authorization.Logger.Exceptions
{
    public class ForceOfflineException : System.Net.Http.HttpRequestException, ICustomLoggedException
    {
        public ForceOfflineException(string msg) : base(msg) { }

        public string ShortLogMessage => "Debug: " + Message;
        public string ExtraLogDetails => null;
    }
}
