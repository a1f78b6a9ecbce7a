/*
 * An HTTP request error whose non-null short message makes the log writer emit one line, without
 * trace.
 */
namespace Alnolix.Common.Logger.Exceptions
{
    using System.Net.Http;

    public class ForceOfflineException : HttpRequestException, ICustomLoggedException
    {
        public ForceOfflineException(string msg) : base(msg) { }

        public string ShortLogMessage => $"Debug: {this.Message}";

        public string ExtraLogDetails => null;
    }
}
