/*
 * Exception carrying only a message, for update-library failures.
 */
using System;

namespace Alnolix.Updates.UpdatesLib
{
    public class UpdatesException : Exception
    {
        public UpdatesException(string message) : base(message)
        {
        }
    }
}
