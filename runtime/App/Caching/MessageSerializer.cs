/*
 * Packs and unpacks MessagePack messages through one shared instance that holds two serialization
 * contexts: one writes objects as arrays with enums by underlying value, the other as maps with
 * enums by name. Outgoing messages get a single header byte written before the packed body.
 * Incoming byte arrays have their first byte skipped before unpacking, matching that one-byte
 * prefix. The constructor runs a preparation step on message types before either context is used.
 */
using System;
using System.IO;
using MsgPack;
using MsgPack.Serialization;

namespace App.Caching {
    internal class MessageSerializer {

        /// <summary>
        /// Created eagerly by the static initializer, so the contexts and type preparation are set
        /// up on first use of the class.
        /// </summary>
        static readonly MessageSerializer instance = new MessageSerializer();
        SerializationContext mapContext;
        SerializationContext arrayContext;
        public static MessageSerializer Instance() {
            return instance;
        }

        private MessageSerializer() {
            arrayContext = new SerializationContext(PackerCompatibilityOptions.None);
            arrayContext.SerializationMethod = SerializationMethod.Array;
            arrayContext.EnumSerializationOptions.SerializationMethod = EnumSerializationMethod.ByUnderlyingValue;
            mapContext = new SerializationContext(PackerCompatibilityOptions.None);
            mapContext.SerializationMethod = SerializationMethod.Map;
            mapContext.EnumSerializationOptions.SerializationMethod = EnumSerializationMethod.ByName;

            LORVIBEX.Networking.PrepareMessageTypes.Prepare();
        }

        /// <summary>
        /// Null or empty text returns default(T), which is null for reference types, without
        /// decoding anything.
        /// </summary>
        public T DeserializeBase64<T>(System.String text) {
            if (string.IsNullOrEmpty(text))
            {
                return default(T);
            }
            var data = Convert.FromBase64String(text);
            return Deserialize<T>(data);
        }

        public T Deserialize<T>(Byte[] data) {
            MessagePackSerializer<T> serializer;
            // VersionUpMsg and VersionDownMsg are read with the map context and every other type
            // with the array context, so a sender must pack these types the same way or the fields
            // will not line up.
            if (typeof(T) == typeof(LORVIBEX.Networking.VersionUpMsg) || typeof(T) == typeof(LORVIBEX.Networking.VersionDownMsg))
            {
                serializer = MessagePackSerializer.Get<T>(mapContext);
            }
            else
            {
                serializer = MessagePackSerializer.Get<T>(arrayContext);
            }
            using (var stream = new MemoryStream()) {
                // Skips byte 0, the header. For a 10-byte input, 9 bytes starting at index 1 are
                // copied. An empty array gives a count of -1, which MemoryStream.Write rejects
                // with an exception.
                stream.Write(data, 1, data.Length - 1);
                stream.Position = 0;
                return serializer.Unpack(stream);
            }
        }


        public Byte[] SerializeWithHeader(Byte header, System.Object message, System.Boolean asArray) {
            using (var stream = new MemoryStream()) {
                stream.WriteByte(header);
                // The header byte is already in the stream, so the returned array starts with the
                // header followed by the packed body.
                return Serialize(message, stream, asArray);
            }
        }

        /// <summary>
        /// A null message returns null, so SerializeWithHeader also returns null and the header is
        /// dropped.
        /// </summary>
        private Byte[] Serialize(System.Object message, System.IO.MemoryStream stream, System.Boolean asArray) {
            if (message == null)
                return null;

            MessagePackSerializer serializer;
            if (asArray)
                serializer = MessagePackSerializer.Get(message.GetType(), arrayContext);
            else
                serializer = MessagePackSerializer.Get(message.GetType(), mapContext);

            serializer.Pack(stream, message);
            stream.Position = 0;
            // ToArray copies the whole stream regardless of Position, so the header written
            // earlier is included.
            return stream.ToArray();
        }
    }
}
