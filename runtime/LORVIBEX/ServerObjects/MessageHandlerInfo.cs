using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MsgPack.Serialization;

namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// This class contains reflection information about the properties of ServerObject derived classes
    /// </summary>
    public class MessageHandlerInfo
    {
        /// <summary>
        /// Information about a message handler method
        /// </summary>
        public class HandlerInfo
        {
            // is this from client (is not secret)?
            public bool FromClient;

            // is this a member of the clientsession category?
            public bool ClientSession;

            // the actual method
            public MethodInfo Method;

            // this is a task
            public bool IsTask;

            // this is either void or not, has no effect if this is a task
            public bool IsAsync;

            // did we have any hooks written for this guy?
            internal List<HookMethodMetaData>
                hooks = new
                    List<HookMethodMetaData
                    >(); // this only exists on servers, so it should not break across project Common versions

            /// <summary>
            /// Specifies whether there are any user hooks written for this guy
            /// </summary>
            public bool HasHooks => hooks.Count > 0;

            /// <summary>
            /// Does any hooks require a set of input server objects (passed as parameter)
            /// </summary>
            public bool HasServerSecretHook;

            /// <summary>
            /// Does any hook has a yield / await in it
            /// </summary>
            public bool HasTaskHook;

            /// <summary>
            /// Do any hooks require the input serverobjects (strift they are filled with messages before)
            /// </summary>
            public bool HookRequiresInputSOs;

            /// Prediction type of the hook
            public HookPrediction HookPredictionType;

            /// <summary>
            /// Specifies whether this message accepts client messages
            /// or just server messages
            /// </summary>
            public bool AcceptsClientMessage => FromClient || ClientSession;
        }

        /// <summary>
        /// Set once any handler is registered for RESTRequestMessage; like the other Has flags it
        /// is only ever switched on, never cleared.
        /// </summary>
        public bool HasRest;

        /// <summary>
        /// We have ClientToServer methods
        /// </summary>
        public bool HasFromClient;

        /// <summary>
        /// We have ClientSession methods
        /// </summary>
        public bool HasClientSession;

        /// <summary>
        /// These four flags are never set inside this class; they must be assigned by whoever
        /// builds the info, and the async pair makes every handler count as a task.
        /// </summary>
        public bool HasPreMessage;
        public bool HasPreMessageAsync;
        public bool HasPostMessage;
        public bool HasPostMessageAsync;

        /// <summary>
        /// We can accept a client message in one form or another
        /// </summary>
        public bool AcceptsClientMessage => HasFromClient || HasClientSession;

        /// <summary>
        /// Registering a second handler for the same message type replaces the first entry, but the
        /// class-wide flags already raised by the old one stay set.
        /// </summary>
        public void AddHandler(MethodInfo method, Type messageType, bool isTask, bool isAsync)
        {
            HandlerInfo handlerInfo = new HandlerInfo()
            {
                Method = method,
                IsTask = isTask,
                IsAsync = isAsync,
                FromClient = ServerObject.AllowFromClient(method),
                ClientSession = ServerObject.AllowClientSession(method)
            };

            // Flags accumulate with OR, so one client-facing handler marks the whole class as
            // accepting client messages.
            HasFromClient = HasFromClient || handlerInfo.FromClient;
            HasClientSession = HasClientSession || handlerInfo.ClientSession;
            HasRest = HasRest || messageType == typeof(RESTRequestMessage);

            MessageHandlers[messageType] = handlerInfo;
        }

        /// <summary>
        /// Lookup is by the exact runtime type; a handler registered for a base message type does
        /// not match a derived message.
        /// </summary>
        public HandlerInfo GetHandler(ServerObjectMessage msg)
        {
            Type msgType = msg.GetType();
            if (MessageHandlers.ContainsKey(msgType))
                return MessageHandlers[msgType];

            return null;
        }

        public HandlerInfo GetHandler(Type msgType)
        {
            if (MessageHandlers.ContainsKey(msgType))
                return MessageHandlers[msgType];

            return null;
        }

        /// <summary>
        /// A handler counts as a task when it is itself a task or when either async pre or post
        /// message step exists, since those force awaiting for every message.
        /// </summary>
        public bool IsHandlerTask(Type msgType)
        {
            HandlerInfo handlerInfo = GetHandler(msgType);
            return handlerInfo != null && (HasPreMessageAsync || HasPostMessageAsync || handlerInfo.IsTask);
        }

        /// <summary>
        /// Specifies whether a post-verify is required or whether it can be done in one window 
        /// of the state machine (without awaits / yields)
        /// </summary>
        /// <param name="msgType">the type of the message</param>
        /// <returns>true if it can be done in one window, so that it can be replayed to verify it</returns>
        public bool NeedsVerification(Type msgType)
        {
            // True only for a known handler with no async step anywhere; an unknown message type
            // returns false here while IsHandlerTask also returns false.
            HandlerInfo handlerInfo = GetHandler(msgType);
            return handlerInfo != null && !handlerInfo.IsTask &&
                   !HasPreMessageAsync &&
                   !HasPostMessageAsync;
        }

        /// <summary>
        /// Any async step, whether the handler itself or a pre or post message step, makes the
        /// result unpredictable; only fully synchronous handling falls back to the hook's own
        /// prediction type.
        /// </summary>
        public HookPrediction GetPredictionType(Type msgType)
        {
            HandlerInfo handlerInfo = GetHandler(msgType);

            if (handlerInfo == null)
                return HookPrediction.UNPREDICTABLE;

            if (HasPreMessageAsync || HasPostMessageAsync)
                return HookPrediction.UNPREDICTABLE;

            if (handlerInfo.IsTask)
                return HookPrediction.UNPREDICTABLE;

            // This message did not run async code.

            // return the prediction type
            return handlerInfo.HookPredictionType;
        }

        /// <summary>
        /// A full sync is required exactly when handling may await, so this mirrors IsHandlerTask.
        /// </summary>
        public bool GetFullSyncRequired(Type msgType)
        {
            return IsHandlerTask(msgType);
        }

        public bool HasHooks(Type msgType)
        {
            HandlerInfo handlerInfo = GetHandler(msgType);
            if (handlerInfo == null)
                return false;

            return handlerInfo.HasHooks;
        }

        /// <summary>
        /// A list of handlers belonging to this class
        /// </summary>
        public Dictionary<Type, HandlerInfo> MessageHandlers = new Dictionary<Type, HandlerInfo>();
    }

    /// <summary>
    /// Convenient class that allows you to Serialize/Deserialize a message 
    /// easily. It uses MessagePack to marshall/unmarshall.
    /// </summary>
    public class MessagePackUtil
    {
        /// <summary>
        /// Serializes any object provided to a byte array
        /// </summary>
        public static byte[] MessagePackSerialize(object obj)
        {
            // The stream is disposed here, after ToArray has already copied the bytes out.
            using (MemoryStream stream = new MemoryStream())
            {
                return MessagePackSerialize(obj, stream);
            }
        }

        /// <summary>
        /// Serializes any object provided to a byte array, using a MemoryStream that may already be created
        /// </summary>
        public static byte[] MessagePackSerialize(object obj, MemoryStream memoryStream)
        {
            // A null object serializes to null, not to an empty array; the byte[] overload of the
            // generic deserializer maps null back to default(T).
            if (obj == null)
                return null;

            try
            {
                var ser = MessagePackSerializer.Get(obj.GetType());
                // Packing writes at the current position of a supplied stream, and ToArray returns
                // the whole stream, so a reused stream must be empty or earlier bytes end up in
                // the result.
                ser.Pack(memoryStream, obj);
                // rewind back
                memoryStream.Position = 0;

                // there, now we can return the bytes
                return memoryStream.ToArray();
            }
            catch
            {
                // Exceptions are rethrown unchanged with their stack trace kept; the catch adds no
                // handling.
                throw;
            }
        }


        /// <summary>
        /// Deserializes a message from a stream by a type T
        /// </summary>
        public static T MessagePackDeserialize<T>(Stream stream)
        {
            try
            {
                var ser = MessagePackSerializer.Get<T>();
                return ser.Unpack(stream);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Deserializes an incoming byte stream to a message, or throws an exception
        /// </summary>
        public static object MessagePackDeserialize(byte[] data, Type t)
        {
            // Null data yields a fresh default-constructed instance, so the type needs a public
            // parameterless constructor; this differs from the generic overload, which returns
            // default(T).
            if (data == null)
                return Activator.CreateInstance(t);
            try
            {
                using (Stream ms = new MemoryStream())
                {
                    // The bytes are copied into a new stream and rewound, because Unpack reads
                    // from the current position.
                    ms.Write(data, 0, data.Length);
                    ms.Position = 0;
                    var ser = MessagePackSerializer.Get(t);
                    return ser.Unpack(ms);
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// For null data a reference type comes back as null and a value type as its zero value,
        /// rather than as a new instance.
        /// </summary>
        public static T MessagePackDeserialize<T>(byte[] data)
        {
            if (data == null)
                return default(T);
            try
            {
                using (Stream ms = new MemoryStream())
                {
                    ms.Write(data, 0, data.Length);
                    ms.Position = 0;
                    MessagePackSerializer<T> ser = MessagePackSerializer.Get<T>();
                    return ser.Unpack(ms);
                }
            }
            catch
            {
                throw;
            }
        }
    }
}
