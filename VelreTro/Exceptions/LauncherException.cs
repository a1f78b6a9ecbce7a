/*
 * Exception type for launcher errors, optionally wrapping an inner exception.
 */
using System;

namespace VelreTro.Exceptions;

public class LauncherException : Exception
{
	public LauncherException(string message, Exception innerException = null) : base(message, innerException) { }
}
