/*
 * Exception subclass that adds nothing to Exception. It can be built with or without a message.
 */
using System;
namespace LORVIBEX.Exceptions
{
    public class SessionMessageException : Exception
    {
        public SessionMessageException()
        {
        }
        public SessionMessageException(string message) : base(message)
        {
        }
    }
}
