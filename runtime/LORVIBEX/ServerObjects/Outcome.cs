using System;
using MsgPack;
using MsgPack.Serialization;

namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// This class stores a serializable object with some destination clientOID... 
    /// Can be used to save various server classes that store forwardings.
    /// for (e.g. session forwardings)
    /// </summary>
    public class Outcome
    {
        // either a single ClientAssociation that was changed, or a total CAS broadcast
        public MessageDest target;

        // Message that this should be forwarded!
        public byte[] value; // ServerObjectMessage

        // if this is delayed execution, the delay amount
        public float delaySeconds;

        // The server timestamp when this outcome was created, or updated
        public DateTime update_ts;

        /// <summary>
        /// Debug-only to string, for debug output
        /// </summary>
        /// <returns>debug print of the forwarding</returns>
        public override string ToString()
        {
            // A delay of exactly zero means immediate forwarding, so the delay is left out of the
            // debug text; any nonzero delay, including a negative one, is printed.
            if (delaySeconds == 0)
                return $"[{target}, {value}"; // common case

            // The byte array prints as its type name, not its contents, so this output identifies
            // the target and delay rather than the message.
            return $"[{target}, {value}, {delaySeconds}";
        }
    }
}
