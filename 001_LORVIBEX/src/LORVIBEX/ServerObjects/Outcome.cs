using System;
using MsgPack.Serialization;

namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// The outcome holds a reference to a message that is to be delivered to another server object, alongside with the  
    /// delay in seconds associated with it.
    /// </summary>
    public class Outcome
    {

        /// <summary>
        /// Where the packed message in value is delivered.
        /// </summary>
        public MessageDest        target;
        public byte[]             value;
        
        public float              delaySeconds;
        public DateTime           update_ts;

        public override string ToString()
        {
            // Zero delay means immediate delivery, so the time is left out of the text.
            if (delaySeconds == 0)
            {
                // Writes only the byte array's type name, not its contents.
                return string.Format("[→ ({0}, {1})]" , target, value);
            } 
            else
            {
                return string.Format("[→ ({0}, {1}, time={2}s)]", target, value, delaySeconds);
            }
        }
    }
    
}
