/*
 * Validates a method meant as a message hook and records how to call it. ExtractMetaData finds
 * which parameter position holds the message and which holds the IHookContext, notes whether the
 * method returns a Task, and copies the prediction, security and input-object settings from its
 * MessageHookAttribute. Any parameter list it cannot accept raises InvalidHookException, so a
 * caller gets either a filled instance or an exception.
 */
using System;
using System.Reflection;

namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// Exception when a method decorated as a message hook is not valid.
    /// </summary>
    internal class InvalidHookException : Exception
    {
        public InvalidHookException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Holds metadata about a message hook. 
    /// </summary>
    internal class HookMethodMetaData
    {
        public Type MessageType = null;
        public MethodInfo HookMethod = null;
        public HookPrediction Prediction;
        /// <summary>
        /// -1 marks an absent parameter. After ExtractMetaData, MessageParamIndex is always 0 or 1,
        /// while HookContextParamIndex stays -1 for one-argument hooks.
        /// </summary>
        public int MessageParamIndex = -1;
        public int HookContextParamIndex = -1;
        public HookSecurity Security;
        public bool ReturnsTask = false;
        public bool UsesInputSOs;

        /// <summary>
        /// The constructor is private, so instances come only from ExtractMetaData.
        /// </summary>
        private HookMethodMetaData()
        {
        }

        /// <summary>
        /// Metadata that check the validitiy of a method for a MessageHookAttribute
        /// and extracts the Message and HookContext argument positions.
        /// </summary>
        /// <param name="m">MethodInfo to check.</param>
        /// <param name="logger">Used for error logging.</param>
        /// <returns>A valid HookMethodMetaData instance.</returns>
        public static HookMethodMetaData ExtractMetaData(MethodInfo m, IGPFLogger logger)
        {
            HookMethodMetaData result = new HookMethodMetaData();
            result.HookMethod = m;
            var parms = m.GetParameters();
            var returnType = m.ReturnType;
            // Any type that derives from Task counts, Task<T> included.
            result.ReturnsTask = returnType != null && typeof(System.Threading.Tasks.Task).IsAssignableFrom(returnType);
            bool returnsVoid = (returnType == typeof(void));

            // A return type that is neither void nor a Task only logs a warning; validation
            // continues and the hook can still be accepted.
            if (!result.ReturnsTask && !returnsVoid)
            {
                logger.Warning($"{m.DeclaringType}/{m} is a hook method that must either return void or a Task.");
            }

            // Validate method handler signatures
            if (parms.Length == 1)
            {
                result.MessageParamIndex = 0;
                var type0 = parms[0].ParameterType;
                // The single parameter passes if it is any interface other than IHookContext, or
                // ServerObjectMessage or a subclass. For example, string fails, IHookContext
                // fails, and an interface of the game's own passes.
                if (((!type0.IsInterface) && (!typeof(ServerObjectMessage).IsAssignableFrom(type0))) ||
                   type0 == typeof(IHookContext))
                {
                    string error = "A hook method with one argument cannot take the " + nameof(IHookContext) + " and needs a " +
                         nameof(ServerObjectMessage) + ". Method '" + m.DeclaringType.Name + "." + m.Name + "' has the argument '" +
                         type0.Name + "'.";
                    throw new InvalidHookException(error);
                }
                result.MessageType = type0;
            }
            else if (parms.Length == 2)
            {
                // Each parameter is classified on its own, so the order is free: (message,
                // context) gives MessageParamIndex 0 and HookContextParamIndex 1, and (context,
                // message) gives the reverse. IHookContext is tested first because, as an
                // interface, it would also pass the message test.
                for (var k = 0; k < parms.Length; k++)
                {
                    var parm = parms[k].ParameterType;
                    if (parm == typeof(IHookContext))
                    {
                        result.HookContextParamIndex = k;
                    }
                    else if (parm.IsInterface || typeof(ServerObjectMessage).IsAssignableFrom(parm))
                    {
                        result.MessageParamIndex = k;
                        result.MessageType = parm;
                    }
                    else
                    {
                        string error = "Method '" + m.DeclaringType.Name + "." + m.Name + "' has argument '" + parm.FullName +
                             "' that is not valid; the arguments must be a " + nameof(ServerObjectMessage) + " and the " + nameof(IHookContext);
                        throw new InvalidHookException(error);
                    }
                }
                // Two parameters of the same kind leave the other index at -1 and fail here. With
                // two message parameters, the second has already overwritten MessageParamIndex and
                // MessageType before this check runs.
                if ((result.MessageParamIndex == -1) || (result.HookContextParamIndex == -1))
                {
                    string error = "Method '" + m.DeclaringType.Name + "." + m.Name +
                         "' has an invalid signature; the arguments must be a " + nameof(ServerObjectMessage) + " and the " + nameof(IHookContext);
                    throw new InvalidHookException(error);
                }
            }
            else
            {
                string error = "Hook method '" + m.DeclaringType.Name + "." + m.Name + "' has " + parms.Length +
                    " arguments instead of 1 or 2 allowed.";
                throw new InvalidHookException(error);
            }

            // The attribute is read only after the parameter checks, so parameter errors are
            // reported first.
            var attribute = m.GetCustomAttribute<MessageHookAttribute>();
            // isClientPredictable maps to CORRECTABLE and anything else to UNPREDICTABLE; no other
            // HookPrediction value is produced here.
            result.Prediction = attribute.isClientPredictable ? HookPrediction.CORRECTABLE : HookPrediction.UNPREDICTABLE;
            result.Security = attribute.security;
            result.UsesInputSOs = attribute.useInputSOs;

            return result;
        }
    }
}
