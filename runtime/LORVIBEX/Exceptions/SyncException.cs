/*
 * Exception subclass with no members of its own. It takes an optional message.
 */
using System;
namespace LORVIBEX.Exceptions
{
    public class SyncException : Exception
    {
        public SyncException()
        {
        }
        public SyncException(string message) : base(message)
        {
        }
    }
}
