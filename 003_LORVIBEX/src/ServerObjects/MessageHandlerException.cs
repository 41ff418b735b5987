using System;

namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// Base class for the MessageHandler Exceptions.
    /// </summary>
    public class MissingHandlerException : Exception
    {
        /// <summary>
        /// The type of the server object that the exception was generated.
        /// </summary>
        public Type SoType;

        /// <summary>
        /// The type of the Message attempted to be handled.
        /// </summary>
        public Type MsgType;

        /// <summary>
        /// Default constructor for this exception class.
        /// </summary>
        /// <param name="SoType">Type of Server Object that was about to process the message</param>
        /// <param name="MsgType">Type of the message that generated the exception</param>
        public MissingHandlerException(Type SoType, Type MsgType)
        {
            this.SoType = SoType;
            this.MsgType = MsgType;
        }
    }

    /// <summary>
    /// Base class for the errors when a ServerObject has no async void handlers.
    /// </summary>
    public class NoAsyncVoidHandlersException : Exception
    {
        public Type SoType;
        public Type MsgType;

        /// <summary>
        /// Serialization of details in this exception.
        /// </summary>
        /// <param name="soType">Type of Server Object that was about to process the message</param>
        /// <param name="msgType">Type of the message that generated the exception</param>
        /// <returns>A string that contains the exception details.</returns>
        public static String GetMessage(Type soType, Type msgType)
        {
            return "The handler is not implemented as an async function that returns void. Type: " + soType.Name +
                   ", message: " + msgType.Name;
        }

        public NoAsyncVoidHandlersException(Type soType, Type msgType) : base(GetMessage(soType,msgType))
        {
            SoType = soType;
            MsgType = msgType;
        }
    }
}
