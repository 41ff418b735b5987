using System;
using System.Buffers;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// Result of applying any changes onto a message.
    /// </summary>
    public class ApplyHooksResult
    {
        /// <summary>
        /// New Type of the message. This may not change as it is backwards compatible
        /// with the old ServerObjectMessage. Will be null if a message handler deleted
        /// the message.
        /// </summary>
        public Type Type;

        /// <summary>
        /// The serialized message with the applied changes.
        /// </summary>
        public byte[] SerializedMessage;
    }

    /// <summary>
    /// Utilitary class that contains the thread static hashset of current SOs.
    /// </summary>
    public class HookInputSOs
    {
        /// <summary>SOIDs of the hook-input server objects (from IMessageHookInputProvider).</summary>
        internal static HashSet<SOID> inputSOids = new HashSet<SOID>();

        public static void SetSO(SOID soid, ServerObject so)
        {
            lock (locker)
            {
                state[soid] = so;
            }
        }

        public static bool Contains(SOID soid)
        {
            lock (locker)
            {
                return state.ContainsKey(soid);
            }
        }

        public static ServerObject GetSO(SOID soid)
        {
            lock (locker)
            {
                return state[soid];
            }
        }

        private static Dictionary<SOID, ServerObject> state = new Dictionary<SOID, ServerObject>();
        private static Object locker = new Object();
    }

    /// <summary>
    /// The hook context exposed to user handlers.
    /// </summary>
    public class HookContext : IHookContext
    {
        /// <summary> Environment variables of this context.
        /// </summary>
        public ServerEnv Env
        {
            get
            {
                return new ServerEnv();
            }
        }

        /// <summary> The ServerObject instance of this context.
        /// </summary>
        public ServerObject Self
        {
            get
            {
                return _self;
            }
            set
            {
                _self = value;
            }
        }
        private ServerObject _self;

        /// <summary> The IGPFLogger Logger instance for thif context.
        /// </summary>
        public IGPFLogger Logger
        {
            get
            {
                return logger;
            }
            set
            {
                logger = value;
            }
        }
        private IGPFLogger logger;

        /// <summary> The Time Service instance for this context. This respects
        /// the testing mode if active.
        /// </summary>
        public ITimeService TimeService
        {
            get
            {
                return timeService;
            }
            set
            {
                timeService = value;
            }
        }
        private ITimeService timeService;

        #region GetSO

        private void EnsureInputSOAvailable(SOID soid)
        {
            if (!HookInputSOs.inputSOids.Contains(soid))
                throw new ArgumentException(String.Format("Server Object '{0}' is a hook only input Server Object. " +
                    "REST calls cannot depend on more than one hook only input Server Object.", soid));

            if (!HookInputSOs.Contains(soid))
                throw new Exception(String.Format("A hook method requires a missing Server Object: {0}", soid));
        }

        public ServerObject GetSO(SOID soid)
        {
            EnsureInputSOAvailable(soid);
            return HookInputSOs.GetSO(soid);
        }

        public T GetSO<T>(SOID soid) where T : ServerObject
        {
            EnsureInputSOAvailable(soid);
            return HookInputSOs.GetSO(soid) as T;
        }

        public T GetSO<T>(SOID<T> soid) where T : ServerObject
        {
            EnsureInputSOAvailable(soid);
            return HookInputSOs.GetSO(soid) as T;
        }

        #endregion
    }

    /// <summary>
    /// The hook context exposed to user handlers.
    /// </summary>
    public class HookContextNoInputSOs : IHookContext
    {
        /// <summary> Environment variables of this context.
        /// </summary>
        public ServerEnv Env
        {
            get
            {
                return new ServerEnv();
            }
        }

        /// <summary> The ServerObject instance of this context.
        /// </summary>
        public ServerObject Self
        {
            get
            {
                return _self;
            }
            set
            {
                _self = value;
            }
        }
        private ServerObject _self;

        /// <summary> The IGPFLogger Logger instance for thif context.
        /// </summary>
        public IGPFLogger Logger
        {
            get
            {
                return logger;
            }
            set
            {
                logger = value;
            }
        }
        private IGPFLogger logger;

        /// <summary> The Time Service instance for this context. This respects
        /// the testing mode if active.
        /// </summary>
        public ITimeService TimeService
        {
            get
            {
                return timeService;
            }
            set
            {
                timeService = value;
            }
        }
        private ITimeService timeService;

        #region GetSO
        public ServerObject GetSO(SOID soid)
        {
            throw new HookMissingInputSOsException(soid);
        }

        public T GetSO<T>(SOID soid) where T : ServerObject
        {
            throw new HookMissingInputSOsException(soid);
        }

        public T GetSO<T>(SOID<T> soid) where T : ServerObject
        {
            throw new HookMissingInputSOsException(soid);
        }
        #endregion
    }
}
