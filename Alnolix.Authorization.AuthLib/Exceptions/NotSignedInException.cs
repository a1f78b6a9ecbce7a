/*
 * Exception with only a parameterless constructor, carrying no message or extra data.
 */
using System;

namespace Alnolix.Authorization.AuthLib.Exceptions
{
	public class NotSignedInException : Exception
	{
		public NotSignedInException() : base() { }
	}
}
