using System;
namespace LORVIBEX.Exceptions
{
    /// <summary>
    /// The exception is raised when performing a sync and the ServerObjectMessage cannot be applied to the Client's state
    /// A very typical reason for the UpdateException is that the ServerObjectMessage is intended for a different
    /// LORVIBEXGame ID than the Client's LORVIBEXGame ID, this happens when the Client joins a session in a different Game than the version 
    /// of the game installed on their machine.
    /// </summary>
    public class UpdateException : Exception
    {
        /// <summary>
        /// Used when a server object message cannot be applied to the client's state.
        /// </summary>
        public UpdateException()
        {
        }
        public UpdateException(string message) : base(message)
        {
        }
    }
}
