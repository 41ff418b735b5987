using System.IO;
using MsgPack.Serialization;

namespace LORVIBEX.Networking
{
    /// <summary>
    /// Frames are one header byte followed by a MessagePack body; version messages are packed as
    /// maps, everything else as arrays.
    /// </summary>
    internal class MessageSerializer
    {
        SerializationContext arrayContext;
        SerializationContext mapContext;
        static readonly MessageSerializer instance = new MessageSerializer();

        public static MessageSerializer Instance
        {
            get { return instance; }
        }

        MessageSerializer()
        {
            // Array context packs members by their MessagePackMember index, so reordering or
            // renumbering those indexes breaks compatibility with existing peers.
            arrayContext = new SerializationContext(MsgPack.PackerCompatibilityOptions.None) { SerializationMethod = SerializationMethod.Array };
            // Enums travel as their underlying numeric value in array messages.
            arrayContext.EnumSerializationOptions.SerializationMethod = EnumSerializationMethod.ByUnderlyingValue;

            this.mapContext = new SerializationContext(MsgPack.PackerCompatibilityOptions.None) { SerializationMethod = SerializationMethod.Map };
            // Enums travel by name in map messages, so renaming an enum member changes the wire
            // form of version messages.
            this.mapContext.EnumSerializationOptions.SerializationMethod = EnumSerializationMethod.ByName;
            // Runs once, when the singleton is created, before any serializer is fetched.
            LORVIBEX.Networking.PrepareMessageTypes.Prepare();

        }

        /// <summary>
        /// Null or empty text yields default(T) rather than an exception; otherwise the text must
        /// be valid base64.
        /// </summary>
        public T Deserialize<T>(string text)
        {
            if (string.IsNullOrEmpty(text))
                return default;
            byte[] bytes = System.Convert.FromBase64String(text);
            return Deserialize<T>(bytes);
        }

        /// <summary>
        /// The first byte of data is the type header and is skipped; data must hold at least one
        /// byte or the write fails.
        /// </summary>
        public T Deserialize<T>(byte[] data)
        {
            //Version up and down messages use the map based context, all other messages the array based one
            var useArrayContext = typeof(T) != typeof(LORVIBEX.Networking.VersionUpMsg) && typeof(T) != typeof(LORVIBEX.Networking.VersionDownMsg);
            var serializer = useArrayContext ? MsgPack.Serialization.MessagePackSerializer.Get<T>(arrayContext)
                : MsgPack.Serialization.MessagePackSerializer.Get<T>(this.mapContext);

            try
            {
                using (System.IO.Stream stream = new System.IO.MemoryStream())
                {
                    // Copies everything after the header so the unpacker starts at the MessagePack
                    // body.
                    stream.Write(data, 1, data.Length - 1);
                    stream.Position = 0;
                    return serializer.Unpack(stream);
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Returns null when message is null, even though the header byte was already written.
        /// </summary>
        public byte[] Serialize(byte header, object message, bool useArrayContext)
        {

            byte[] result;
            using (System.IO.MemoryStream stream = new MemoryStream())
            {
                stream.WriteByte(header);
                result = Serialize(message, stream, useArrayContext);
            }
            return result;
        }


        private byte[] Serialize(object message, MemoryStream stream, bool useArrayContext)
        {
            if (message == null)
                return null;
            var serializer = useArrayContext ? MessagePackSerializer.Get(message.GetType(), arrayContext)
                : MessagePackSerializer.Get(message.GetType(), mapContext);

            serializer.Pack(stream, message);
            // ToArray returns the whole buffer regardless of position, so the header written
            // earlier is included.
            stream.Position = 0;
            byte[] ret = stream.ToArray();
            return ret;
        }


    }
}
