/*
 * Base class for messages sent to server objects, with static MessagePack serialization keyed by a
 * registered list of message types. SetOrderedMessageTypes fixes each type's index, chooses a 1, 2
 * or 4 byte header size from the count, and resets the per-type serializer cache. SerializeToBytes
 * writes a header holding the type index and then the positional MessagePack body;
 * DeserializeFromBytes reads the index back from the header to pick the type and unpacks the rest.
 * The Source destination stays out of the body and is attached separately when deserializing or
 * copying. ApplyMessageHooks and ConvertToType rework already serialized bytes, rewriting the body
 * or the header.
 */
using System.Collections.Generic;
using System.IO;
using System;
using System.Threading;
using MsgPack.Serialization;
using System.Threading.Tasks;


namespace LORVIBEX.ServerObjects
{
    // To implement custom message hooks, inherit from this class
    public class ServerObjectMessage
    {
        /// <summary>
        /// Shared by every cached serializer; array mode writes members by position rather than by
        /// name.
        /// </summary>
        public static SerializationContext msgPackContext = new SerializationContext(MsgPack.PackerCompatibilityOptions.None)
        {
            // Use positional (array) serialization
            SerializationMethod = SerializationMethod.Array
        };

        // List of all message types to be serialized.
        // This ordering matters:
        // We will only serialize indices into this array
        // which means that changing the order will break serialization
        private static List<Type> orderedMessageTypes = new List<Type>();

        // Map of Type to index in orderedMessageTypes
        private static Dictionary<Type, int> messageTypeToIndex = new Dictionary<Type, int>();

        // Kind of the type header written in front of every message
        private static HeaderKind headerKind;

        // One cached serializer per registered message type
        private static MessagePackSerializer[] serializers;

        // Enums are serialized by their underlying value
        public const SerializationMethod serializationMethod = SerializationMethod.Array;
        public const EnumSerializationMethod enumSerializationMethod = EnumSerializationMethod.ByUnderlyingValue;

        // Expensive to recalculate this serializer with a fresh SerializationContest for each instance
        // Therefore we keep a reference to it
        static ServerObjectMessage()
        {
            // Runs before any serializer is built from the context, so enums in every message are
            // packed as their numeric values.
            msgPackContext.EnumSerializationOptions.SerializationMethod = enumSerializationMethod;
        }

        // This will not be serialized
        // This will be set by Gateway when it is being idenitified by the Gateway or bridge
        MessageDest source;

        /// <summary>
        /// Left out of the packed body; Copy and the DeserializeFromBytes overloads taking a source
        /// restore it by cloning.
        /// </summary>
        [MessagePackIgnore] // for msgpack serialization (send to bridge and back) we dont want to see this
        public MessageDest Source
        {
            get { return source; }
            set { source = value; }
        }

        // Number of times to forward this message before we drop it
        // this prevents infinate loops when we send the message accross regions that cant find the object
        public int remainingHops;

        // Get the bytes for this object for storage or sending over the network
        public static string SerializeToString(ServerObjectMessage obj)
        {
            // Base64 of the full bytes, type header included.
            return Convert.ToBase64String(SerializeToBytes(obj));
        }

        public static ServerObjectMessage Copy(ServerObjectMessage source)
        {
            ServerObjectMessage obj;
            using (var stream = new MemoryStream())
            {
                // Packed without a type header, so the body is read back using the source's own
                // type.
                Put(source, stream);
                stream.Position = 0;
                obj = Get(source.GetType(), stream);
            }
            // Source is not in the packed bytes, so it is cloned across separately; a null Source
            // stays null.
            if (source.Source != null)
                obj.Source = source.Source.Clone() as MessageDest;
            return obj;
        }

        public static byte[] SerializeToBytes(ServerObjectMessage obj)
        {
            using (var stream = new MemoryStream())
            {
                // GetTypeHeader throws ArgumentException for an unregistered type before anything
                // is packed.
                var typeHeader = GetTypeHeader(obj.GetType());
                stream.Write(typeHeader, 0, typeHeader.Length);
                Put(obj, stream);
                stream.Position = 0;
                return stream.ToArray();
            }
        }

        public static ServerObjectMessage DeserializeFromBytes(byte[] data, MessageDest source)
        {
            // source must be non-null, since it is cloned.
            ServerObjectMessage ret = DeserializeFromBytes(data);
            ret.Source = source.Clone() as MessageDest;
            return ret;
        }

        public static ServerObjectMessage DeserializeFromBytes(byte[] data, MessageDest source, Type toType)
        {
            ServerObjectMessage ret = DeserializeFromBytes(data, toType);
            ret.Source = source.Clone() as MessageDest;
            return ret;
        }

        // Convert bytes to this object
        public static ServerObjectMessage DeserializeFromBytes(byte[] data)
        {
            // Read the type header of the message to determine type
            var type = GetMessageType(data);
            // The header is read twice: here for the type, then in the overload below for its
            // length.
            return DeserializeFromBytes(data, type);
        }

        public static ServerObjectMessage DeserializeFromBytes(byte[] data, Type toType)
        {
            // The header size comes from the first byte's top two bits, so toType may differ from
            // the type recorded in the header; only the bytes after the header are unpacked as
            // toType. Empty data throws IndexOutOfRangeException on data[0].
            HeaderKind headerKind = GetHeaderKind(data[0]);
            int headerLength;
            switch (headerKind)
            {
                case HeaderKind.OneByte:
                    headerLength = 1;
                    break;
                case HeaderKind.TwoBytes:
                    headerLength = 2;
                    break;
                case HeaderKind.FourBytes:
                    headerLength = 4;
                    break;
                default:
                    throw new NotImplementedException();
            }
            return Get(toType, data, headerLength);
        }

        public static Type GetMessageType(byte[] data)
        {
            return GetTypeFromHeader(data);
        }
        /// <summary>
        /// Values match the top bits of the first header byte: 0xxxxxxx is one byte, 10xxxxxx two
        /// bytes, 11xxxxxx four bytes.
        /// </summary>
        private enum HeaderKind
        {
            OneByte = 0,
            TwoBytes = 1,
            FourBytes = 2,
        }

        /// <summary>
        /// Must run before any message is serialized or parsed, since it builds the index map and
        /// allocates the serializer cache. The list order is the wire format because only indexes
        /// are sent, so bytes made under one order decode to other types under another.
        /// </summary>
        public static void SetOrderedMessageTypes(List<Type> orderedMessageTypes)
        {
            ServerObjectMessage.orderedMessageTypes = orderedMessageTypes;
            serializers = new MessagePackSerializer[orderedMessageTypes.Count]; // set to nulls
            messageTypeToIndex = new Dictionary<Type, int>();
            for (int i = 0; i < orderedMessageTypes.Count; i++)
            {
                messageTypeToIndex[orderedMessageTypes[i]] = i;
            }
            SetHeaderKind(orderedMessageTypes);
        }

        private static void SetHeaderKind(List<Type> orderedMessageTypes)
        {
            // Thresholds follow the free bits: 7 for one byte (indexes 0 to 127), 14 for two (up
            // to 16383); larger counts use four bytes with 30 bits.
            if (orderedMessageTypes.Count <= 0x7F)
            {
                headerKind = HeaderKind.OneByte;
            }
            else if (orderedMessageTypes.Count <= 0x3FFF)
            {
                headerKind = HeaderKind.TwoBytes;
            }
            else
            {
                headerKind = HeaderKind.FourBytes;
            }
        }

        private static void Put(ServerObjectMessage obj, MemoryStream stream)
        {
            var objType = obj.GetType();
            MessagePackSerializer serializer;
            // An unregistered type throws KeyNotFoundException here.
            int typeIndex = messageTypeToIndex[objType];
            // The cache is filled lazily; Volatile publishes a built serializer to other threads.
            // Two threads may both build one for the same type, and the later write replaces the
            // earlier.
            serializer = Volatile.Read(ref serializers[typeIndex]);
            if (serializer == null)
            {
                serializer = MessagePackSerializer.Get(objType, msgPackContext);
                Volatile.Write(ref serializers[typeIndex], serializer);
            }
            serializer.Pack(stream, obj);
        }

        private static ServerObjectMessage Get(Type type, byte[] data, int headerLength)
        {
            using (var stream = new MemoryStream(data))
            {
                // Skip the header so the unpacker starts at the MessagePack body.
                stream.Position = headerLength;
                return Get(type, stream);
            }
        }

        private static ServerObjectMessage Get(Type type, Stream stream)
        {
            MessagePackSerializer serializer;
            int typeIndex = messageTypeToIndex[type];
            serializer = Volatile.Read(ref serializers[typeIndex]);
            if (serializer == null)
            {
                serializer = MessagePackSerializer.Get(type, msgPackContext);
                Volatile.Write(ref serializers[typeIndex], serializer);
            }
            // Yields null if the unpacked object is not a ServerObjectMessage.
            return serializer.Unpack(stream) as ServerObjectMessage;
        }



        private static byte[] GetTypeHeader(Type t)
        {
            if (!messageTypeToIndex.ContainsKey(t))
                throw new ArgumentException("Unknown Type " + t.Name + " to ServerObjectMessage.serialize.  Not registered");
            int typeIndex = messageTypeToIndex[t];
            switch (headerKind)
            {
                case HeaderKind.OneByte:
                    {
                        return new byte[] { (byte)typeIndex }; // this is safe because it will not be greater than 2^7-1
                    }
                case HeaderKind.TwoBytes:
                    {
                        byte[] b = new byte[2];
                        byte[] bytes = BitConverter.GetBytes((ushort)typeIndex);
                        // Big-endian layout with the top two bits set to 10; e.g. index 300
                        // (0x012C) on a little-endian host gives bytes[1]=0x01, bytes[0]=0x2C and
                        // the header 0x81 0x2C. The index is below 0x4000, so bytes[1] never
                        // reaches the marker bits.
                        b[0] = (byte)(bytes[1] | 0x80); // starts with 10
                        b[1] = bytes[0];
                        return b;
                    }
                case HeaderKind.FourBytes:
                    {
                        byte[] b = new byte[4];
                        byte[] bytes = BitConverter.GetBytes(typeIndex);
                        // Same scheme with marker 11 over four bytes, leaving 30 bits for the
                        // index.
                        b[0] = (byte)(bytes[3] | 0xC0); // starts with 11
                        b[1] = bytes[2];
                        b[2] = bytes[1];
                        b[3] = bytes[0];
                        return b;
                    }
                default:
                    throw new NotImplementedException();
            }
        }

        private static Type GetTypeFromHeader(byte[] data)
        {
            HeaderKind headerKind = GetHeaderKind(data[0]);
            int typeIndex;
            switch (headerKind)
            {
                case HeaderKind.OneByte:
                    typeIndex = data[0];
                    break;
                case HeaderKind.TwoBytes:
                    // Rebuilds the little-endian form: 0x81 0x2C becomes {0x2C, 0x01}, read as 300
                    // on a little-endian host.
                    byte[] twoByteBuf = new byte[] { 0x00, (byte)(data[0] & 0x3F) }; // remove first two bits from first byte leaving 6
                    twoByteBuf[0] = data[1];
                    typeIndex = BitConverter.ToUInt16(twoByteBuf, 0);
                    break;
                case HeaderKind.FourBytes:

                    byte[] fourByteBuf = new byte[] { 0x00, 0x00, 0x00, (byte)(data[0] & 0x3F) }; // remove first two bits from first byte leaving 6
                    fourByteBuf[2] = data[1];
                    fourByteBuf[1] = data[2];
                    fourByteBuf[0] = data[3];
                    typeIndex = BitConverter.ToInt32(fourByteBuf, 0);
                    break;
                default:
                    throw new NotImplementedException();
            }
            // Rejects indexes outside the registered list, such as a header written against a
            // longer list.
            if (typeIndex >= orderedMessageTypes.Count || typeIndex < 0)
            {
                throw new ArgumentException(String.Format("Illegal Message Index {0} (max={1})", typeIndex, orderedMessageTypes.Count));
            }
            return orderedMessageTypes[typeIndex];
        }

        private static HeaderKind GetHeaderKind(byte b)
        {
            // Only the top two bits of the first byte decide the kind; the remaining bits belong
            // to the index.
            bool bit0 = (b & 0x80) > 0;
            bool bit1 = (b & 0x40) > 0;
            if (!bit0) return HeaderKind.OneByte;
            if (!bit1) return HeaderKind.TwoBytes;
            return HeaderKind.FourBytes;
        }

        public static async Task<ApplyHooksResult> ApplyMessageHooks(byte[] data, ServerObject so, IGPFLogger logger, ITimeService timeService)
        {
            // The original bytes are returned unless a hook reports a change; Type stays unset
            // when the data cannot be parsed.
            var ret = new ApplyHooksResult();
            ret.SerializedMessage = data;
            ServerObjectMessage msg;
            try
            {
                msg = ServerObjectMessage.DeserializeFromBytes(data);
                ret.Type = msg.GetType();
            }
            catch
            {
                // Unparseable data is passed through unchanged instead of failing the caller.
                return ret;
            }
            if (msg == null)
                return ret;
            // Re-serialize only when RunMessageHooks returns true; the header is built from the
            // message's current type.
            if (await Registry.RunMessageHooks(msg, so, logger, timeService))
                ret.SerializedMessage = ServerObjectMessage.SerializeToBytes(msg);
            return ret;
        }
        public static byte[] ConvertToType(byte[] data, Type t)
        {
            // GetTypeHeader uses the current header kind, so the new header may be longer or
            // shorter than the one in data.
            var headerBytes = GetTypeHeader(t);
            var oldHeaderKind = GetHeaderKind(data[0]);
            var oldHeaderSize = oldHeaderKind == HeaderKind.OneByte ? 1 : oldHeaderKind == HeaderKind.TwoBytes ? 2 : 4;
            var increaseInSize = headerBytes.Length - oldHeaderSize;
            var newData = new byte[data.Length + increaseInSize];
            // When the kinds match, the header is overwritten directly in the passed array, which
            // is both changed and returned; the newly allocated newData is dropped.
            if (headerKind == oldHeaderKind) // no need to copy
            {
                newData = data;
            }
            else
            {
                // Otherwise the body moves into the resized array after the new header; e.g.
                // replacing a 1-byte header with a 2-byte one grows the array by one.
                Array.Copy(data, oldHeaderSize, newData, headerBytes.Length, data.Length - oldHeaderSize);
            }
            for (int i = 0; i < headerBytes.Length; i++)
            {
                newData[i] = headerBytes[i];
            }
            return newData;
        }
    }
}
