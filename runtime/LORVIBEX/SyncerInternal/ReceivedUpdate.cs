/*
 * Holds one received update in public fields: identity, order, source, outcome, and the serialized
 * message and state as bytes.
 */
using LORVIBEX.ServerObjects;

namespace LORVIBEX.SyncerInternal
{
    public class ReceivedUpdate
    {
        public SOID Id;
        public ulong Order;
        public string Source;
        public ushort SourceAlias;
        public bool success;
        public string message;
        public byte[] SerializedMessage;
        public byte[] SerializedState;
    }
}
