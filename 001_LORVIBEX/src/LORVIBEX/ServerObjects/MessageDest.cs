using System;
using App.Text;
using MsgPack;

namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// Messages in LORVIBEX are received onto a specific ServerObject which is identified by its unique Soid.
    /// 
    /// This particular class contains the information required for delivery of a message to its destination.
    /// </summary>
    public class MessageDest : ICloneable
    {
        /// <summary>
        /// Holds either a SOID string or one of the fixed markers for REST, client or startup.
        /// </summary>
        string serialized;

        MessageDest()
        {
        }

        /// <summary>
        /// Retrieves the Destination SOID
        /// </summary>
        public SOID GetSOID()
        {
            // Parses on every call, so a REST, client or startup destination reaches SOID.Parse
            // with a non-SOID string.
            return SOID.Parse(serialized);
        }
        
        public SOID GetSOID<T>() where T: ServerObject
        {
           return GetSOID();
        }
        
        /// <summary>
        /// Comparison is by exact string, so a destination built from any other string is never
        /// treated as REST.
        /// </summary>
        public bool IsRest { get { return serialized == StringTable.GetString104(); } }
        
        /// <summary>
        /// Both syncer markers, self and other, count as a client destination.
        /// </summary>
        public bool IsClient { get { return serialized == StringTable.GetString102() 
                                            || serialized == StringTable.GetString101() ; } }
        
        /// <summary>
        /// A startup destination is neither REST nor client, so it counts as a SOID here.
        /// </summary>
        public bool IsSoid { get { return !IsRest && !IsClient; } }

        public static bool operator ==(MessageDest lhs, BaseSOID rhs) => EqualsSoid(lhs, rhs);

        public static bool operator !=(MessageDest lhs, BaseSOID rhs) => !EqualsSoid(lhs, rhs);

        public static bool operator ==(BaseSOID rhs, MessageDest lhs) => EqualsSoid(lhs, rhs);

        public static bool operator !=(BaseSOID rhs, MessageDest lhs) => !EqualsSoid(lhs, rhs);
        
        /// <summary>
        /// Method used when constructing a message to be delivered to a ServerObject.
        /// </summary>
        public static MessageDest CreateFromSOID(SOID soid)
        {
            return new MessageDest { serialized = soid.ToString() };
        }

        /// <summary>
        /// Method used when deserializing a destination from its string form
        /// </summary>
        public static MessageDest CreateFromString(string serialized)
        {
            return new MessageDest { serialized = serialized };
        }
        
        public static MessageDest CreateFromREST()
        {
            return new MessageDest { serialized = StringTable.GetString104() };
        }
        
        public static MessageDest CreateFromSyncerOther()
        {
            return new MessageDest { serialized = StringTable.GetString101() };
        }
        
        public static MessageDest CreateFromSyncerSelf()
        {
            return new MessageDest { serialized = StringTable.GetString102() };
        }
        
        public static MessageDest CreateFromSTARTUP()
        {
            // The startup marker is not matched by IsRest or IsClient.
            return new MessageDest { serialized = StringTable.GetString103() };
        }

        public override string ToString()
        {
            return serialized;
        }

        public static string SerializeToString(MessageDest dest)
        {
            return dest.serialized;
        }

        public object Clone()
        {
            return new MessageDest { serialized = this.serialized };
        }

        public override bool Equals(Object obj)
        {
            // Two destinations are equal only when their serialized strings match exactly.
            var d = obj as MessageDest;
            if (d != null)
            {
                return this.serialized == d.serialized;
            }
            var s = obj as BaseSOID;
            if (s != null)
            {
                return EqualsSoid(this, s);
            }
            return false;
        }

        public static bool EqualsSoid(MessageDest dest,  BaseSOID soid)
        {
            // The object cast keeps this check from calling the overloaded == operator and
            // recursing.
            if ((object)dest == null && soid == null)
            {
                return true;
            }
            if ((object)dest == null)
            {
                return false;
            }
            if (soid == null)
            {
                return false;
            }
            // Parses this destination, so it needs a SOID string, not a marker.
            return (BaseSOID)dest.GetSOID() == soid;
        }
        
    }
}
