using System;
using System.CodeDom.Compiler;
using System.Security.Permissions;
using System.Collections.Concurrent;
using LORVIBEX.ServerObjects;

namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// Instances of this type should be thrown when a server exception handler has detected a request
    /// for a server object message combination that does not have a server object message handler.
    /// </summary>
    public class MissingHandlerException : Exception
    {
        /// <summary>
        /// No message is passed to the base class, so Message is the default text. Handlers should
        /// read SoType and MsgType instead.
        /// </summary>
        public Type SoType;
        public Type MsgType;

        public MissingHandlerException(Type soType, Type msgType)
        {
            SoType = soType;
            MsgType = msgType;
        }
    }
}
