/*
 * Exception types for failed network work: ConnectionException wraps an HttpRequestException, and
 * FailedApiCallException adds a status code or error text, each supplying log text through
 * ShortLogMessage and ExtraLogDetails.
 */
using Alnolix.Authorization.AuthLib.Exceptions;
using Alnolix.Authorization.Logger;
using Alnolix.Authorization.Logger.Exceptions;
using System;
using System.Net.Http;

namespace Alnolix.Authorization.AuthLib.Exceptions
{
	public class ConnectionException : Exception, ICustomLoggedException
	{
		/// <summary>
		/// Lets subclasses be built without an HTTP exception, leaving HttpException null.
		/// </summary>
		protected ConnectionException()
		{
		}

		public ConnectionException(HttpRequestException httpException)
		{
			this.HttpException = httpException;
		}

		public HttpRequestException HttpException { get; }

		/// <summary>
		/// Non-null only when the wrapped exception is a ForceOfflineException.
		/// </summary>
		public string ShortLogMessage => (HttpException as ForceOfflineException)?.ShortLogMessage;

		public virtual string ExtraLogDetails
		{
			get
			{
				return HttpException != null 
					? $"Http exception: {HttpException.GetType().ToString()}: {HttpException.Message}" 
					: "none";
			}
		}
	}

	public class FailedApiCallException : ConnectionException
	{
		public FailedApiCallException(System.Net.HttpStatusCode statusCode)
		{
			this.HttpStatusCode = statusCode;
		}

		public FailedApiCallException(string errorMessage)
		{
			this.ErrorMessage = errorMessage;
		}

		public FailedApiCallException(HttpRequestException ex)
			: base(ex)
		{
		}

		public System.Net.HttpStatusCode? HttpStatusCode { get; }
		public string ErrorMessage { get; }

		public override string ExtraLogDetails
		{
			get
			{
				// Precedence is status code, then error text, then the base details; e.g. a
				// NotFound status gives "Http status: NotFound".
				return HttpStatusCode.HasValue 
					? $"Http status: {HttpStatusCode}" 
					: (ErrorMessage != null ? $"Error msg: {ErrorMessage}" : base.ExtraLogDetails);
			}
		}
	}
}
