/*
 * An exception with a message and an optional inner exception, which defaults to none.
 */
using System;

namespace Alnolix.Authorization.Logger.Exceptions
{
    public class UserMessageException : Exception
    {
        public UserMessageException(string message, Exception innerException = null) : base(message, innerException) { }
    }
}
