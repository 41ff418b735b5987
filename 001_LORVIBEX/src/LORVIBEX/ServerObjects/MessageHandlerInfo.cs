using System;
using System.Reflection;
using App.Caching;

namespace LORVIBEX.ServerObjects
{
    using System.Collections.Generic;
    
    /// <summary>
    /// Per-class record of which message types have handlers and which pre/post hooks exist.
    /// </summary>
    public class MessageHandlerInfo
    {
        public class HandlerInfo
        {
            public bool         FromClient;
            public bool         ClientSession;
            public MethodInfo   Method;
            public bool         IsTask;
            public bool         IsAsync;

            public bool         HasServerSecretHook;
            public bool         HasTaskHook;

            public bool HasHooks => HookRegistrations.Count > 0;

            public bool         HookRequiresInputSOs;

            public bool         AcceptsClientMessage => FromClient || ClientSession;
            
            public HookPrediction HookPredictionType;

            internal List<HookRegistration> HookRegistrations = new List<HookRegistration>();
        }
        
        public bool HasRest;
        public bool HasFromClient;
        public bool HasClientSession;
        public bool HasPreMessage;
        public bool HasPreMessageAsync;
        public bool HasPostMessage;
        public bool HasPostMessageAsync;

        public Dictionary<Type, HandlerInfo> MessageHandlers = new Dictionary<Type, HandlerInfo>();
        
        public bool AcceptsClientMessage => HasFromClient || HasClientSession;

        public void AddHandler(MethodInfo method, Type messageType, bool isTask, bool isAsync)
        {
            var info = new HandlerInfo
            {
                Method = method,
                IsTask = isTask,
                IsAsync = isAsync,
                FromClient = ServerObject.AllowFromClient(method),
                ClientSession = ServerObject.AllowClientSession(method)
            };
            // Class-level flags are OR-ed, so one client-accepting handler marks the whole class
            // as accepting.
            HasFromClient |= info.FromClient;
            HasClientSession |= info.ClientSession;
            HasRest |= (messageType == typeof(RESTRequestMessage));
            // A second handler for the same message type replaces the first.
            MessageHandlers[messageType] = info;
        }

        public HandlerInfo GetHandler(ServerObjectMessage msg)
        {
            var type = msg.GetType();
            if (MessageHandlers.ContainsKey(type))
            {
                return MessageHandlers[type];
            }

            return null;
        }

        public HandlerInfo GetHandler(Type msgType)
        {
            if (MessageHandlers.ContainsKey(msgType))
            {
                return MessageHandlers[msgType];
            }

            return null;
        }
        
        public bool IsHandlerTask(Type msgType)
        { 
            var handler = GetHandler(msgType);
            // Any async pre or post message hook makes every handled message a task, even when its
            // handler is synchronous.
            return handler != null && (HasPreMessageAsync || HasPostMessageAsync || handler.IsTask);
        }
        
        public bool NeedsVerification(Type msgType)
        {
            var handler = GetHandler(msgType);
            // This is the exact opposite of IsHandlerTask for a known type; both are false for an
            // unknown type.
            return handler != null && !handler.IsTask && !HasPreMessageAsync && !HasPostMessageAsync;
        }

        public HookPrediction GetPredictionType(Type msgType)
        {
            var handler = GetHandler(msgType);
            if (handler == null)
            {
                return HookPrediction.UNPREDICTABLE;
            }

            // Async pre or post hooks rule out prediction for every message type.
            if (HasPreMessageAsync || HasPostMessageAsync)
            {
                return HookPrediction.UNPREDICTABLE;
            }
            
            if (handler.IsTask)
            {
                return HookPrediction.UNPREDICTABLE;
            }

            return handler.HookPredictionType;
        }
        
        
        /// <summary>
        /// Determines if a message requires a full sync
        /// </summary>
        public bool GetFullSyncRequired(Type msgType)
        {
            // A full sync is required exactly when the handler runs as a task.
            return IsHandlerTask(msgType);
        }
        
        public bool HasHooks(Type msgType)
        {
            var handler = GetHandler(msgType);
            if (handler == null)
            {
                return false;
            }
            return handler.HasHooks;
        }
    }
}
