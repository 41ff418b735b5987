using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using MsgPack.Serialization;
using App.Text;

namespace App.Caching
{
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
        public Type SoType { get; private set; }
        public Type MsgType { get; private set; }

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

    /// <summary>
    /// Pairs the message type with its serialized bytes so the receiver knows which type to
    /// deserialize.
    /// </summary>
    public class ApplyHooksResult
    {
        public Type Type;
        public byte[] SerializedMessage;
    }

    /// <summary>
    /// The HookInputSOs class serv the purpose of keeping track of what SOs are accessible from the Hooks
    /// when the hook try to access the SO it should always ask the class whether or not the SO is accessible
    /// </summary>
    public class HookInputSOs
    {
        /// <summary>
        /// Ids a hook may read. EnsureAccessible checks this set before looking for the object
        /// itself.
        /// </summary>
        internal static HashSet<SOID> declaredSOIds = new HashSet<SOID>();
        /// <summary>
        /// Static and shared by every HookContext. Access goes through the lock below.
        /// </summary>
        static Dictionary<SOID, ServerObject> inputSOs = new Dictionary<SOID, ServerObject>();
        static object _m = new object();

        public static void SetSO(SOID soid, ServerObject so)
        {
            lock (_m)
            {
                inputSOs[soid] = so;
            }
        }

        public static bool Contains(SOID soid)
        {
            lock (_m)
            {
                return inputSOs.ContainsKey(soid);
            }
        }

        public static ServerObject GetSO(SOID soid)
        {
            lock (_m)
            {
                // Throws KeyNotFoundException for an unknown id, so HookContext checks Contains
                // first.
                return inputSOs[soid];
            }

        }
    }

    public class HookContext : IHookContext
    {
        private ServerObject _soBeingHooked;
        private IGPFLogger _logger;
        private ITimeService _timeService;

        public ServerEnv Env
        {
            get
            {
                // Each read returns a new ServerEnv, so changes to one are not seen on the next
                // read.
                return new ServerEnv();
            }
        }

        public ServerObject Self
        {
            get
            {
                return _soBeingHooked;
            }
            set
            {
                _soBeingHooked = value;
            }
        }

        public IGPFLogger Logger
        {
            get
            {
                return _logger;
            }
            set
            {
                _logger = value;
            }
        }

        public ITimeService TimeService
        {
            get
            {
                return _timeService;
            }
            set
            {
                _timeService = value;
            }
        }

        public ServerObject GetSO(SOID soid)
        {
            EnsureAccessible(soid);
            return HookInputSOs.GetSO(soid);
        }

        public T GetSO<T>(SOID soid) where T : ServerObject
        {
            EnsureAccessible(soid);
            return HookInputSOs.GetSO(soid) as T;
        }

        public T GetSO<T>(SOID<T> soid) where T : ServerObject
        {
            EnsureAccessible(soid);
            return HookInputSOs.GetSO(soid) as T;
        }

        /// <summary>
        /// An undeclared id fails with an ArgumentException before presence is checked. A declared
        /// but absent id fails with a plain Exception.
        /// </summary>
        private void EnsureAccessible(SOID soid)
        {
            if (!HookInputSOs.declaredSOIds.Contains(soid))
            {
                throw new ArgumentException(string.Format(StringTable.GetString332(), soid, StringTable.GetString333()));
            }

            if (!HookInputSOs.Contains(soid))
            {
                throw new Exception(string.Format(StringTable.GetString334(), soid));
            }
        }
    }

    /// <summary>
    /// Every GetSO throws HookMissingInputSOsException, so a hook run with this context cannot read
    /// other server objects.
    /// </summary>
    public class HookContextNoInputSOs : IHookContext
    {
        private ServerObject _soBeingHooked;
        private IGPFLogger _logger;
        private ITimeService _timeService;

        public ServerEnv Env
        {
            get
            {
                return new ServerEnv();
            }
        }

        public ServerObject Self
        {
            get
            {
                return _soBeingHooked;
            }
            set
            {
                _soBeingHooked = value;
            }
        }

        public IGPFLogger Logger
        {
            get
            {
                return _logger;
            }
            set
            {
                _logger = value;
            }
        }

        public ITimeService TimeService
        {
            get
            {
                return _timeService;
            }
            set
            {
                _timeService = value;
            }
        }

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
    }
}
