using System;

namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// Call a SO that has not executed its hooks yet.
    /// </summary>
    public class HookMissingInputSOsException : Exception
    {
        public SOID soid;

        public HookMissingInputSOsException(SOID soid)
        {
            this.soid = soid;
        }
    }

    /// <summary>
    /// Exception when a hook handler is not deterministic.
    /// </summary>
    public class NonDeterministicHandlerException : Exception
    {
        /// <summary>
        /// The type of the server object that the exception was generated.
        /// </summary>
        public Type SoType { get; private set; }

        /// <summary>
        /// The type of the Message attempted to be handled.
        /// </summary>
        public Type MsgType { get; private set; }
    }

    /// <summary>
    /// Exception when a hook handler alters the state for the ServerObject.
    /// </summary>
    public class HookAlteredStateException : Exception
    {
        /// <summary>
        /// The type of the server object that the exception was generated.
        /// </summary>
        public Type SoType { get; private set; }

        /// <summary>
        /// The type of the Message attempted to be handled.
        /// </summary>
        public Type MsgType { get; private set; }
    }

    /// <summary>
    /// Exception when a hook handler cannot process client messages.
    /// </summary>
    public class HandlerDoesNotAcceptClientMessagesException : Exception
    {
        /// <summary>
        /// The type of the server object that the exception was generated.
        /// </summary>
        public Type SoType { get; private set; }

        /// <summary>
        /// The type of the Message attempted to be handled.
        /// </summary>
        public Type MsgType { get; private set; }
    }
}
