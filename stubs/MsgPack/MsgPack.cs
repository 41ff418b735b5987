// Stand-in for the MsgPack-CLI API (MsgPack, MsgPack.Serialization): called members only; the encoding is done by MessagePack 2.5.307.
using System;
using System.Collections.Concurrent;
using System.IO;
using MP = MessagePack;

namespace MsgPack
{
    /// <summary>Packer compatibility flags; only None is used.</summary>
    [Flags]
    public enum PackerCompatibilityOptions
    {
        None = 0,
    }
}

namespace MsgPack.Serialization
{
    /// <summary>Layout of an object: an array ordered by member id, or a map keyed by member name.</summary>
    public enum SerializationMethod
    {
        Array = 0,
        Map = 1,
    }

    /// <summary>How an enum value is written: its name, or its underlying integer.</summary>
    public enum EnumSerializationMethod
    {
        ByName = 0,
        ByUnderlyingValue = 1,
    }

    /// <summary>What a nil read into a member means.</summary>
    public enum NilImplication
    {
        /// <summary>The member keeps the value the constructor gave it.</summary>
        MemberDefault = 0,
        /// <summary>The member is set to null.</summary>
        Null = 1,
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class MessagePackMemberAttribute : Attribute
    {
        public MessagePackMemberAttribute(int id)
        {
            Id = id;
        }

        public int Id { get; private set; }
        public string Name { get; set; }
        public NilImplication NilImplication { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class MessagePackIgnoreAttribute : Attribute
    {
    }

    public sealed class EnumSerializationOptions
    {
        public EnumSerializationMethod SerializationMethod { get; set; }
    }

    /// <summary>
    /// Serialization settings and the cache of serializers built with them. The layout and enum
    /// method are read when a serializer is first needed for that combination of settings.
    /// </summary>
    public sealed class SerializationContext
    {
        static readonly SerializationContext defaultContext = new SerializationContext(PackerCompatibilityOptions.None);

        public static SerializationContext Default
        {
            get { return defaultContext; }
        }

        readonly ConcurrentDictionary<int, MsgPackResolver> resolvers = new ConcurrentDictionary<int, MsgPackResolver>();

        public SerializationContext(PackerCompatibilityOptions packerCompatibilityOptions)
        {
            SerializationMethod = SerializationMethod.Array;
            EnumSerializationOptions = new EnumSerializationOptions { SerializationMethod = EnumSerializationMethod.ByName };
        }

        public SerializationMethod SerializationMethod { get; set; }

        public EnumSerializationOptions EnumSerializationOptions { get; }

        /// <summary>The resolver for the settings as they stand now.</summary>
        internal MsgPackResolver CurrentResolver()
        {
            var method = SerializationMethod;
            var enumMethod = EnumSerializationOptions.SerializationMethod;
            return resolvers.GetOrAdd(((int)method << 4) | (int)enumMethod, _ => new MsgPackResolver(method, enumMethod));
        }
    }

    /// <summary>Packs and unpacks objects of one type with the settings of a context.</summary>
    public abstract class MessagePackSerializer
    {
        internal readonly MP.MessagePackSerializerOptions Options;

        internal MessagePackSerializer(SerializationContext ownerContext)
        {
            Options = MP.MessagePackSerializerOptions.Standard.WithResolver(ownerContext.CurrentResolver());
        }

        public static MessagePackSerializer<T> Get<T>()
        {
            return Get<T>(SerializationContext.Default);
        }

        public static MessagePackSerializer<T> Get<T>(SerializationContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            return new MessagePackSerializer<T>(context);
        }

        public static MessagePackSerializer Get(Type targetType)
        {
            return Get(targetType, SerializationContext.Default);
        }

        public static MessagePackSerializer Get(Type targetType, SerializationContext context)
        {
            if (targetType == null) throw new ArgumentNullException(nameof(targetType));
            if (context == null) throw new ArgumentNullException(nameof(context));
            return (MessagePackSerializer)Activator.CreateInstance(
                typeof(MessagePackSerializer<>).MakeGenericType(targetType),
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public,
                null, new object[] { context }, null);
        }

        /// <summary>Builds nothing ahead; serializers are built on first use.</summary>
        public static void PrepareType<T>()
        {
        }

        public void Pack(Stream stream, object objectTree)
        {
            PackObject(stream, objectTree);
        }

        public object Unpack(Stream stream)
        {
            return UnpackObject(stream);
        }

        internal abstract void PackObject(Stream stream, object objectTree);
        internal abstract object UnpackObject(Stream stream);
    }

    public class MessagePackSerializer<T> : MessagePackSerializer
    {
        internal MessagePackSerializer(SerializationContext ownerContext) : base(ownerContext)
        {
        }

        public void Pack(Stream stream, T objectTree)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            MP.MessagePackSerializer.Serialize(stream, objectTree, Options);
        }

        /// <summary>Reads one object from the stream; a seekable stream is left just after it.</summary>
        public new T Unpack(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            if (!stream.CanSeek)
                return MP.MessagePackSerializer.Deserialize<T>(stream, Options);
            long start = stream.Position;
            var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            var reader = new MP.MessagePackReader(new ReadOnlyMemory<byte>(buffer.GetBuffer(), 0, (int)buffer.Length));
            T result = MP.MessagePackSerializer.Deserialize<T>(ref reader, Options);
            stream.Position = start + reader.Consumed;
            return result;
        }

        internal override void PackObject(Stream stream, object objectTree)
        {
            Pack(stream, (T)objectTree);
        }

        internal override object UnpackObject(Stream stream)
        {
            return Unpack(stream);
        }
    }
}
