/*
 * Declares the exceptions raised around message hooks and handlers. Most carry the server object
 * type and the message type involved, MessageHookException carries only text, and
 * HookMissingInputSOsException carries a SOID. None adds behavior beyond storing these values and
 * building a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using MsgPack.Serialization;
using App.Text;

namespace App.Caching
{
    /// <summary>
    /// This one is declared in App.Caching rather than LORVIBEX.ServerObjects, so code that catches
    /// it by name needs that namespace.
    /// </summary>
    internal class MessageHookException : Exception
    {
        public MessageHookException(string message) : base(message)
        {
        }
    }
}

namespace LORVIBEX.ServerObjects
{
    public class HookMissingInputSOsException : Exception
    {
        /// <summary>
        /// Carries only the requested id, and Message is the default text.
        /// </summary>
        public SOID soid;
        public HookMissingInputSOsException(SOID soid) : base()
        {
            this.soid = soid;
        }
    }

    public class NonDeterministicHandlerException : Exception
    {
        /// <summary>
        /// The setters are private, so the types are fixed by the constructor and read-only for the
        /// code that catches the exception.
        /// </summary>
        public Type SoType { get; private set; }
        public Type MsgType { get; private set; }

        /// <summary>
        /// The message uses each type's short Name without its namespace, so two types with the
        /// same short name in different namespaces produce the same text.
        /// </summary>
        public NonDeterministicHandlerException(Type soType, Type msgType) :
            base($"No LORVIBEXMessage of type {msgType.Name} or {soType.Name} are are not marked as readonly")
        {
            SoType = soType;
            MsgType = msgType;
        }
    }

    public class HookAlteredStateException : Exception
    {
        public Type SoType { get; private set; }
        public Type MsgType { get; private set; }

        public HookAlteredStateException(Type soType, Type msgType) :
            base($"Hook of type {msgType.Name} for {soType.Name} altered the state of {soType.Name}")
        {
            SoType = soType;
            MsgType = msgType;
        }
    }

    public class HandlerDoesNotAcceptClientMessagesException : Exception
    {
        public Type SoType { get; private set; }
        public Type MsgType { get; private set; }

        public HandlerDoesNotAcceptClientMessagesException(Type soType, Type msgType) :
            base($"No LORVIBEXMessage of type {msgType.Name} or {soType.Name} are not marked as acceptClientMessages=true")
        {
            SoType = soType;
            MsgType = msgType;
        }
    }
}
