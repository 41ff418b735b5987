/*
 * Exception subclass that carries only an optional message text.
 */
using System;
namespace LORVIBEX.Exceptions
{
    public class UnsyncException : Exception
    {
        public UnsyncException()
        {
        }
        public UnsyncException(string message) : base(message)
        {
        }
    }
}
