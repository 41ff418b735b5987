/*
 * Wraps one destination string that holds either a serialized SOID or one of four reserved
 * NetworkConstants markers: REST, the two syncer targets, or startup. Instances come only from the
 * static factories or Clone, because the constructor is private, and the destination is never
 * changed after creation. The Is properties classify a destination by exact match against the
 * markers, while GetSOID, Equals and the SOID operators parse the string back into a SOID on
 * demand. InitContext is a separate holder that carries a time service into a server object's
 * Initialize call.
 */
using System;

namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// @type InitContext
    /// 
    /// @brief Context object passed as argument to the static Initialize() function
    /// of an ServerObject. Contains only timeService to start to be used.
    /// </summary>
    public class InitContext
    {
        /// <summary>
        /// @brief Part of the init context. Contains the time service to use when initializing.
        /// </summary>
        public ITimeService timeService;
    }

    /// <summary>
    /// @type MessageDest
    /// 
    /// @brief Message destination to be used on message headers.
    /// 
    /// This class can have only these types of contents that will tell the server:
    /// - Address a Server Object with SOID serialized as it's suffix.
    /// - Address the client syncer, either for other SOs or for the SO itself.
    /// - Generate a Rest dispatcher.
    /// - Generate a Startup-Dependency dispatcher.
    /// </summary>
    public partial class MessageDest : ICloneable
    {
        /// <summary>
        /// The whole state of the instance; ToString, SerializeToString, equality and
        /// classification all read this one string.
        /// </summary>
        private string destination;
        /// <summary>
        /// These markers share a string space with serialized SOIDs, so a SOID whose text matched
        /// one of them would be classified as that marker.
        /// </summary>
        private const string RESTDest = Networking.NetworkConstants.REST_SOURCE;
        private const string SYNCER_OTHER_DEST = Networking.NetworkConstants.SYNCER_OTHER;
        private const string SYNCER_SELF_DEST = Networking.NetworkConstants.SYNCER_SELF;
        private const string STARTUPDEST = Networking.NetworkConstants.STARTUP;

        /// <summary>
        /// Private so that every instance passes through a factory or Clone and always has its
        /// destination assigned.
        /// </summary>
        private MessageDest()
        {
        }

        /// <summary>
        /// @brief Creates a MessageDest address from a SOID
        /// </summary>
        /// <param name="soid">SOID to address message to.</param>
        public static MessageDest CreateFromSOID(SOID soid)
        {
            MessageDest newMessageDest = new MessageDest();
            newMessageDest.destination = soid.ToString();
            return newMessageDest;
        }

        /// <summary>
        /// @brief Creates a MessageDest address from a string serialization.
        /// </summary>
        /// <param name="serialized"></param>
        public static MessageDest CreateFromString(string serialized)
        {
            MessageDest newMessageDest = new MessageDest();
            // The string is stored unchecked, so any text is accepted and later treated as a SOID
            // address by IsSoid.
            newMessageDest.destination = serialized;
            return newMessageDest;
        }

        /// <summary>
        /// @brief Creates a MessageDest address from which REST-SyncerDispatcher should be generated.
        /// </summary>
        public static MessageDest CreateFromREST()
        {
            MessageDest newMessageDest = new MessageDest();
            newMessageDest.destination = RESTDest;
            return newMessageDest;
        }

        /// <summary>
        /// @brief Creates a MessageDest address from which dispatcher should be generated to ask to sync other SOs state.
        /// </summary>
        public static MessageDest CreateFromSyncerOther()
        {
            MessageDest newMessageDest = new MessageDest();
            newMessageDest.destination = SYNCER_OTHER_DEST;
            return newMessageDest;
        }

        /// <summary>
        /// @brief Creates a MessageDest address from which dispatcher should be generated to ask to sync self SO state.
        /// </summary>
        public static MessageDest CreateFromSyncerSelf()
        {
            MessageDest newMessageDest = new MessageDest();
            newMessageDest.destination = SYNCER_SELF_DEST;
            return newMessageDest;
        }

        /// <summary>
        /// @brief Creates a MessageDest address from which Startup-Dependency dispatcher should be generated.
        /// </summary>
        public static MessageDest CreateFromSTARTUP()
        {
            MessageDest newMessageDest = new MessageDest();
            newMessageDest.destination = STARTUPDEST;
            return newMessageDest;
        }

        /// <summary>
        /// @brief Serializes this class into a string.
        /// </summary>
        /// <returns>A string serialization of this class.</returns>
        public override string ToString()
        {
            return destination;
        }

        /// <summary>
        /// @brief Parses the destination of this class as a SOID.
        /// </summary>
        /// <returns>The SOID parsed from the destination.</returns>
        public SOID GetSOID()
        {
            // Parses on every call rather than caching, so repeated calls on one instance redo the
            // parse.
            return SOID.Parse(destination);
        }

        /// <summary>
        /// The type argument only constrains callers; the result is the same as the non-generic
        /// GetSOID.
        /// </summary>
        public SOID GetSOID<T>() where T : ServerObject
        {
            return GetSOID();
        }

        public bool IsRest
        {
            get
            {
                // String equality here is ordinal and case-sensitive, so a marker in different
                // casing is not recognised.
                return (destination == RESTDest);
            }
        }
        public bool IsClient
        {
            get
            {
                return ((destination == SYNCER_OTHER_DEST) || (destination == SYNCER_SELF_DEST));
            }
        }
        public bool IsSoid
        {
            get
            {
                // True for every destination that is not one of the four markers, including
                // strings from CreateFromString, without attempting a parse.
                return !IsRest && !IsClient && destination != STARTUPDEST;
            }
        }
        /// <summary>
        /// These operators let a MessageDest be compared directly with a SOID in either operand
        /// order, and every variant routes to EqualsSoid.
        /// </summary>
        public static bool operator ==(MessageDest lhs, BaseSOID rhs)
        {
            return MessageDest.EqualsSoid(lhs, rhs);
        }
        public static bool operator !=(MessageDest lhs, BaseSOID rhs)
        {
            return !MessageDest.EqualsSoid(lhs, rhs);
        }
        public static bool operator ==(BaseSOID soid, MessageDest dest)
        {
            return MessageDest.EqualsSoid(dest, soid);
        }
        public static bool operator !=(BaseSOID soid, MessageDest dest)
        {
            return !MessageDest.EqualsSoid(dest, soid);
        }
        public static string SerializeToString(MessageDest dest)
        {
            // Gives the same result as ToString but is static, so a null dest throws a
            // NullReferenceException here.
            return dest.destination;
        }

        /// <summary>
        /// Clones this message dest.
        /// </summary>
        /// <returns>Clone of this message dest.</returns>
        public object Clone()
        {
            MessageDest clone = new MessageDest();
            // Strings are immutable, so sharing the reference still gives a clone that is
            // independent of the original.
            clone.destination = this.destination;
            return clone;
        }
        public override bool Equals(object obj)
        {
            MessageDest dest = obj as MessageDest;
            // A MessageDest argument is compared by its raw destination string, with no SOID
            // parsing.
            if (dest != default(MessageDest))
            {
                return (this.destination == dest.destination);
            }
            // Only reached when obj is not a MessageDest; any other type, or null, falls through
            // and returns false.
            BaseSOID soid = obj as BaseSOID;
            if (soid != default(BaseSOID))
            {
                return EqualsSoid(this, soid);
            }
            return false;
        }
        public static bool EqualsSoid(MessageDest dest, BaseSOID soid)
        {
            // Two nulls count as equal, while exactly one null counts as unequal; both checks run
            // before any parse happens.
            if ((dest == default(MessageDest)) && (soid == default(BaseSOID)))
            {
                return true;
            }
            if (dest == default(MessageDest))
            {
                return false;
            }
            if (soid == default(BaseSOID))
            {
                return false;
            }

            // The destination is parsed even when it holds a reserved marker, and the comparison
            // is then left to the SOID equality.
            var mySoid = dest.GetSOID();
            return (mySoid == soid);
        }

    }
}
