using System;
using System.CodeDom.Compiler;
using System.Security.Permissions;
using System.Collections.Concurrent;
using LORVIBEX.ServerObjects;

namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// Instances of this type should be thrown when the server object message handler found for a
    /// server object message combination is async void, so it cannot be awaited.
    /// </summary>
    public class NoAsyncVoidHandlersException : Exception
    {
        public Type SoType;
        public Type MsgType;

        /// <summary>
        /// The message is built in the base call, before the fields are assigned.
        /// </summary>
        public NoAsyncVoidHandlersException(Type soType, Type msgType)
            : base(GetMessage(soType, msgType))
        {
            SoType = soType;
            MsgType = msgType;
        }

        /// <summary>
        /// Public and static so the same text can be built without throwing. Null types make it
        /// throw a NullReferenceException.
        /// </summary>
        public static string GetMessage(Type soType, Type msgType)
        {
            return "No async void OnClientMessage for ServerObject:" + soType.Name + " with message type: " + msgType.Name;
        }
    }
}
