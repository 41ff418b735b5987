using System;
using System.IO;
using MsgPack.Serialization;

namespace LORVIBEX.ServerObjects
{
    public class MessagePackUtil
    {
        
        /// <summary>
        /// Serialize an object to a byte array
        /// </summary>
        /// <param name="obj"></param>
        /// <returns> <see cref="Byte"/> array representation of the object </returns>
        public static byte[] MessagePackSerialize(object obj)
        {
            using (var memoryStream = new MemoryStream())
            {
                // Disposes the stream after copying it out.
                return MessagePackSerialize(obj, memoryStream);
            }
        }

        /// <summary>
        /// Writes at the stream's current position, but ToArray returns the whole buffer, so a
        /// reused stream must be empty first.
        /// </summary>
        public static byte[] MessagePackSerialize(object obj, MemoryStream memoryStream)
        {
            if (obj == null)
            {
                // A null object gives null, not an empty array.
                return null;
            }

            try
            {
                MessagePackSerializer ser = MessagePackSerializer.Get(obj.GetType());
                ser.Pack(memoryStream, obj);
                // ToArray ignores Position, so this reset has no effect on the result.
                memoryStream.Position = 0;
                return memoryStream.ToArray();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Deserialize a given stream to an object with type of T
        /// </summary>
        /// <param name="stream">The stream that contains the msg pack serialized data</param>
        /// <typeparam name="T">The type of data we want to deserialize the given stream as</typeparam>
        /// <returns>The deserialized object of type T</returns>
        public static T MessagePackDeserialize<T>(Stream stream)
        {
            try
            {
                var serializer = MessagePackSerializer.Get<T>();
                T item = serializer.Unpack(stream);
                return item;
            }
            catch 
            {
                throw;
            }
        }

        public static object MessagePackDeserialize(byte[] data, Type t)
        {
            if (data == null)
            {
                // Null data gives a new default-constructed instance, so t needs a public
                // parameterless constructor.
                return Activator.CreateInstance(t);
            }

            try
            {
                using (Stream stream = new MemoryStream())
                {
                    // Copies into a fresh stream and rewinds it so Unpack reads from the start.
                    stream.Write(data, 0, data.Length);
                    stream.Position = 0;
                    MessagePackSerializer ser = MessagePackSerializer.Get(t);
                    return ser.Unpack(stream);
                }
            }
            catch
            {
                throw;
            }
        }
        
        public static T MessagePackDeserialize<T>(byte[] data)
        {
            if (data == null)
            {
                // Null data gives default(T): null for reference types, zero for value types.
                return default(T);
            }
            
            try
            {
                using (Stream stream = new MemoryStream())
                {
                    stream.Write(data, 0, data.Length);
                    stream.Position = 0;
                    var ser = MessagePackSerializer.Get<T>();
                    return ser.Unpack(stream);
                }
            }
            catch
            {
                throw;
            }
        } 
    }
}
