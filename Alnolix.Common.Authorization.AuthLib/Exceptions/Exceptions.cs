/*
 * Exception types for failed network and API calls that describe themselves to the logger through
 * ICustomLoggedException. ConnectionException wraps an HttpRequestException, while
 * FailedApiCallException carries a status code, an error message or a wrapped exception and
 * reports the most specific one it has.
 */
using System;
using System.Net;
using System.Net.Http;
using Alnolix.Common.Logger;
using Alnolix.Common.Logger.Exceptions;

namespace Alnolix.Common.Authorization.AuthLib.Exceptions
{
    public class ConnectionException : Exception, ICustomLoggedException
    {
        protected ConnectionException() { } // for legacy app alnolix project

        public ConnectionException(HttpRequestException httpException)
        {
            HttpException = httpException;
        }

        public HttpRequestException HttpException { get; }

        /// <summary>
        /// Non-null only when the wrapped exception is a ForceOfflineException; any other wrapped
        /// exception, or none, gives null.
        /// </summary>
        public string ShortLogMessage => (HttpException as ForceOfflineException)?.ShortLogMessage;

        public virtual string ExtraLogDetails
        {
            get
            {
                // Returned unchanged when no HttpRequestException was wrapped, which is the case
                // whenever the protected constructor was used.
                var details = "none";
                if (HttpException != null)
                {
                    details = "Http exception: " + HttpException.GetType().ToString() + ": " + HttpException.Message;
                }
                return details;
            }
        }
    }
    
    public class FailedApiCallException : ConnectionException
    {
        /// <summary>
        /// The status-code and message constructors go through the protected base constructor, so
        /// HttpException stays null for them.
        /// </summary>
        public FailedApiCallException(HttpStatusCode statusCode)
        {
            HttpStatusCode = statusCode;
        }

        public FailedApiCallException(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public FailedApiCallException(HttpRequestException ex)
            :base(ex)
        {
        }

        public HttpStatusCode? HttpStatusCode { get; }

        public string ErrorMessage { get; }

        public override string ExtraLogDetails
        {
            get
            {
                // The status code takes precedence over the message, and the base text is used
                // only when neither is set, as with the HttpRequestException constructor.
                if (HttpStatusCode != null)
                {
                    return $"Http status: {HttpStatusCode}";
                }
                else if (ErrorMessage != null)
                {
                    return $"Error msg: {ErrorMessage}";
                }
                else
                {
                    return base.ExtraLogDetails;
                }
            }
        }
    }

    public class NotSignedInException : Exception
    {
        public NotSignedInException() { }
    }
}
