/*
 * Uses reflection to check a hook method's signature and record how to call it: the argument slot
 * for the message, the slot for the IHookContext, whether it returns a Task, and the settings from
 * its MessageHookAttribute. Create is the only way to build an instance, since the constructor is
 * private. A method may take one parameter (the message alone) or two (a message and a context, in
 * either order). Any other count throws MessageHookException.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using App.Text;
using LORVIBEX.ServerObjects;

namespace App.Caching
{
    internal class HookRegistration
    {
        public Type             MessageType;
        public MethodInfo       Method;
        public HookPrediction   Prediction;
        public HookSecurity     Security;
        public bool             ReturnsTask;
        public bool             UsesInputSOs;
        /// <summary>
        /// A value of -1 means no slot was found; a one-parameter hook keeps ContextIndex at -1.
        /// </summary>
        public int              MessageIndex = -1;
        public int              ContextIndex = -1;

        private HookRegistration()
        {
        }

        public static HookRegistration Create(MethodInfo method, IGPFLogger logger)
        {
            var registration = new HookRegistration { Method = method };
            ParameterInfo[] parameters = method.GetParameters();
            Type returnType = method.ReturnType;
            // Any Task-derived type counts, so Task<T> sets this too.
            registration.ReturnsTask = returnType != null && typeof(Task).IsAssignableFrom(returnType);
            bool returnsVoid = returnType == typeof(void);
            // Return types other than Task or void are logged as a warning but still registered.
            if (!registration.ReturnsTask && !returnsVoid)
            {
                logger.Warning(string.Format(StringTable.GetString130(), method.DeclaringType, method));
            }

            if (parameters.Length == 1)
            {
                registration.MessageIndex = 0;
                Type parameterType = parameters[0].ParameterType;
                // The message must be an interface or derive from ServerObjectMessage, and
                // IHookContext is rejected even though it is an interface.
                if (!parameterType.IsInterface && !typeof(ServerObjectMessage).IsAssignableFrom(parameterType)
                    || parameterType == typeof(IHookContext))
                {
                    throw new MessageHookException(StringTable.GetString131() + method.DeclaringType.Name
                        + StringTable.GetString60() + method.Name + StringTable.GetString132()
                        + parameterType.Name + StringTable.GetString133());
                }
                registration.MessageType = parameterType;
            }
            else if (parameters.Length == 2)
            {
                // For example, (ITimeStampReceiver, IHookContext) gives MessageIndex 0 and
                // ContextIndex 1. Two contexts or two messages leave one index at -1, which the
                // check below rejects.
                for (int i = 0; i < parameters.Length; i++)
                {
                    Type parameterType = parameters[i].ParameterType;
                    if (parameterType == typeof(IHookContext))
                    {
                        registration.ContextIndex = i;
                    }
                    else if (parameterType.IsInterface || typeof(ServerObjectMessage).IsAssignableFrom(parameterType))
                    {
                        registration.MessageIndex = i;
                        registration.MessageType = parameterType;
                    }
                    else
                    {
                        throw new MessageHookException(StringTable.GetString134() + method.DeclaringType.Name
                            + StringTable.GetString60() + method.Name + StringTable.GetString135()
                            + parameterType.FullName + StringTable.GetString136());
                    }
                }

                if (registration.MessageIndex == -1 || registration.ContextIndex == -1)
                {
                    throw new MessageHookException(StringTable.GetString134() + method.DeclaringType.Name
                        + StringTable.GetString60() + method.Name + StringTable.GetString137());
                }
            }
            else
            {
                throw new MessageHookException(string.Format(StringTable.GetString138(),
                    method.DeclaringType.Name, method.Name, parameters.Length));
            }

            var attribute = method.GetCustomAttribute<MessageHookAttribute>();
            // A client-predictable hook is marked CORRECTABLE; every other hook is UNPREDICTABLE.
            registration.Prediction = attribute.isClientPredictable
                ? HookPrediction.CORRECTABLE
                : HookPrediction.UNPREDICTABLE;
            registration.Security = attribute.security;
            registration.UsesInputSOs = attribute.useInputSOs;
            return registration;
        }
    }
}
