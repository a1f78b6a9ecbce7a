/*
 * Exception type that holds a message and can wrap an inner cause.
 */
namespace Alnolix.Common.Logger.Exceptions
{
    public class UserMessageException: System.Exception
    {
       /// <summary>
       /// If innerException is left out, null is passed to the base exception.
       /// </summary>
       public UserMessageException(string message, System.Exception innerException = null) : base(message, innerException) { }
    }
}
