// Stand-in for the MsgPack-CLI API (MsgPack, MsgPack.Serialization): called members only; the encoding is done by MessagePack 2.5.307.
// The formatter resolver that gives MessagePack the MsgPack-CLI layout rules.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using MessagePack;
using MessagePack.Formatters;
using MessagePack.Resolvers;

namespace MsgPack.Serialization
{
    /// <summary>
    /// Resolves formatters for one layout and enum method: enums and objects by the MsgPack-CLI
    /// rules, everything else (primitives, string, byte[], collections, dictionaries, arrays,
    /// nullables, Guid, ...) by MessagePack's standard formatters, DateTime as MsgPack-CLI's
    /// native 64-bit value.
    /// </summary>
    internal sealed class MsgPackResolver : IFormatterResolver
    {
        internal readonly SerializationMethod Method;
        internal readonly EnumSerializationMethod EnumMethod;
        readonly ConcurrentDictionary<Type, object> formatters = new ConcurrentDictionary<Type, object>();

        internal MsgPackResolver(SerializationMethod method, EnumSerializationMethod enumMethod)
        {
            Method = method;
            EnumMethod = enumMethod;
        }

        public IMessagePackFormatter<T> GetFormatter<T>()
        {
            return (IMessagePackFormatter<T>)formatters.GetOrAdd(typeof(T), _ => Create<T>());
        }

        object Create<T>()
        {
            Type t = typeof(T);
            if (t.IsEnum)
                return new EnumFormatter<T>(EnumMethod);
            if (t == typeof(object))
                return new DynamicObjectFormatter();
            object f = NativeDateTimeResolver.Instance.GetFormatter<T>()
                ?? BuiltinResolver.Instance.GetFormatter<T>()
                ?? (object)DynamicGenericResolver.Instance.GetFormatter<T>();
            if (f != null)
                return f;
            if (t.IsInterface || t.IsAbstract)
                return new RuntimeTypeFormatter<T>();
            if (t.IsPointer || t.IsByRef || typeof(Delegate).IsAssignableFrom(t))
                throw new MessagePackSerializationException("Type " + t + " cannot be serialized.");
            return new ObjectFormatter<T>(Method);
        }
    }

    /// <summary>Enums by name or by underlying value; reading takes either form.</summary>
    internal sealed class EnumFormatter<T> : IMessagePackFormatter<T>
    {
        readonly EnumSerializationMethod method;
        readonly Type underlying = Enum.GetUnderlyingType(typeof(T));
        readonly bool unsigned;

        public EnumFormatter(EnumSerializationMethod method)
        {
            this.method = method;
            unsigned = underlying == typeof(byte) || underlying == typeof(ushort) || underlying == typeof(uint) || underlying == typeof(ulong);
        }

        public void Serialize(ref MessagePackWriter writer, T value, MessagePackSerializerOptions options)
        {
            if (method == EnumSerializationMethod.ByName)
                writer.Write(value.ToString());
            else if (unsigned)
                writer.Write(Convert.ToUInt64(value));
            else
                writer.Write(Convert.ToInt64(value));
        }

        public T Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            switch (reader.NextMessagePackType)
            {
                case MessagePackType.String:
                    return (T)Enum.Parse(typeof(T), reader.ReadString());
                case MessagePackType.Integer:
                    object raw = unsigned ? (object)reader.ReadUInt64() : reader.ReadInt64();
                    return (T)Enum.ToObject(typeof(T), raw);
                default:
                    throw new MessagePackSerializationException("Cannot read " + reader.NextMessagePackType + " as enum " + typeof(T) + ".");
            }
        }
    }

    /// <summary>Writes a value with the serializer of its runtime type.</summary>
    internal static class RuntimePacker
    {
        delegate void PackMethod(ref MessagePackWriter writer, object value, MessagePackSerializerOptions options);

        static readonly ConcurrentDictionary<Type, PackMethod> methods = new ConcurrentDictionary<Type, PackMethod>();

        static class Typed<T>
        {
            public static void Pack(ref MessagePackWriter writer, object value, MessagePackSerializerOptions options)
            {
                options.Resolver.GetFormatterWithVerify<T>().Serialize(ref writer, (T)value, options);
            }
        }

        internal static void Pack(ref MessagePackWriter writer, object value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }
            var method = methods.GetOrAdd(value.GetType(), t => (PackMethod)Delegate.CreateDelegate(typeof(PackMethod),
                typeof(Typed<>).MakeGenericType(t).GetMethod("Pack", BindingFlags.Public | BindingFlags.Static)));
            method(ref writer, value, options);
        }
    }

    /// <summary>
    /// Members typed object: packed with the runtime type's serializer, unpacked as plain values
    /// (primitives, string, byte[], object[] for arrays, Dictionary&lt;object, object&gt; for maps).
    /// </summary>
    internal sealed class DynamicObjectFormatter : IMessagePackFormatter<object>
    {
        public void Serialize(ref MessagePackWriter writer, object value, MessagePackSerializerOptions options)
        {
            if (value != null && value.GetType() == typeof(object))
            {
                writer.WriteMapHeader(0);
                return;
            }
            RuntimePacker.Pack(ref writer, value, options);
        }

        public object Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // MsgPack-CLI gives a member typed object back as a MessagePackObject, while this stub
            // returns the bare value that PrimitiveObjectFormatter reads.
            return PrimitiveObjectFormatter.Instance.Deserialize(ref reader, options);
        }
    }

    /// <summary>Interface and abstract member types: packed with the runtime type; they cannot be unpacked.</summary>
    internal sealed class RuntimeTypeFormatter<T> : IMessagePackFormatter<T>
    {
        public void Serialize(ref MessagePackWriter writer, T value, MessagePackSerializerOptions options)
        {
            RuntimePacker.Pack(ref writer, value, options);
        }

        public T Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
                return default(T);
            throw new MessagePackSerializationException("Cannot unpack abstract type " + typeof(T) + ".");
        }
    }

    /// <summary>One packed field or property.</summary>
    internal abstract class MemberSlot
    {
        internal string Name;
        internal NilImplication Nil;

        internal abstract void Write(ref MessagePackWriter writer, object target, MessagePackSerializerOptions options);
        internal abstract void Read(ref MessagePackReader reader, object target, MessagePackSerializerOptions options);

        internal static MemberSlot Create(MemberInfo member, string name, NilImplication nil)
        {
            Type memberType = member is FieldInfo f ? f.FieldType : ((PropertyInfo)member).PropertyType;
            var slot = (MemberSlot)Activator.CreateInstance(typeof(MemberSlot<>).MakeGenericType(memberType), member);
            slot.Name = name;
            slot.Nil = nil;
            return slot;
        }
    }

    internal sealed class MemberSlot<TMember> : MemberSlot
    {
        readonly Func<object, object> get;
        readonly Action<object, object> set;
        readonly bool canHoldNull = !typeof(TMember).IsValueType || Nullable.GetUnderlyingType(typeof(TMember)) != null;

        public MemberSlot(MemberInfo member)
        {
            if (member is FieldInfo field)
            {
                get = field.GetValue;
                set = field.SetValue;
            }
            else
            {
                var property = (PropertyInfo)member;
                MethodInfo getter = property.GetGetMethod(true);
                MethodInfo setter = property.GetSetMethod(true);
                get = o => getter.Invoke(o, null);
                if (setter != null)
                    set = (o, v) => setter.Invoke(o, new[] { v });
            }
        }

        internal override void Write(ref MessagePackWriter writer, object target, MessagePackSerializerOptions options)
        {
            options.Resolver.GetFormatterWithVerify<TMember>().Serialize(ref writer, (TMember)get(target), options);
        }

        internal override void Read(ref MessagePackReader reader, object target, MessagePackSerializerOptions options)
        {
            // MsgPack-CLI throws when a member marked NilImplication.Prohibit meets nil, but this
            // stub treats Prohibit like MemberDefault and leaves the member as it is.
            if (reader.TryReadNil())
            {
                // MemberDefault keeps what the constructor set; Null clears a member that can hold null.
                if (Nil == NilImplication.Null && canHoldNull && set != null)
                    set(target, null);
                return;
            }
            TMember value = options.Resolver.GetFormatterWithVerify<TMember>().Deserialize(ref reader, options);
            if (set != null)
                set(target, value);
        }
    }

    /// <summary>
    /// Classes and structs by the MsgPack-CLI member rules. When any member carries
    /// [MessagePackMember], only those are packed, ordered by id; the array layout puts each at
    /// its id (gaps are nil) and the map layout keys them by Name or the member name. Otherwise
    /// the public fields and read/write properties, less [MessagePackIgnore] and [NonSerialized],
    /// are packed, sorted ordinally by name. Reading accepts either layout.
    /// </summary>
    internal sealed class ObjectFormatter<T> : IMessagePackFormatter<T>
    {
        readonly SerializationMethod method;
        readonly MemberSlot[] ordered;
        readonly MemberSlot[] byIndex;
        readonly Dictionary<string, MemberSlot> byName = new Dictionary<string, MemberSlot>(StringComparer.Ordinal);
        readonly ConstructorInfo constructor;

        public ObjectFormatter(SerializationMethod method)
        {
            this.method = method;
            Type type = typeof(T);
            constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);

            var candidates = new List<MemberInfo>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Most derived first, so a member hidden with `new` is taken from the derived class.
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                foreach (var field in t.GetFields(flags))
                {
                    if (field.IsPrivate && t != type)
                        continue;
                    if (!field.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute)) && seen.Add(field.Name))
                        candidates.Add(field);
                }
                foreach (var property in t.GetProperties(flags))
                {
                    if (property.GetIndexParameters().Length > 0)
                        continue;
                    MethodInfo accessor = property.GetGetMethod(true) ?? property.GetSetMethod(true);
                    if (accessor != null && accessor.IsPrivate && t != type)
                        continue;
                    if (seen.Add(property.Name))
                        candidates.Add(property);
                }
            }

            var tagged = candidates.Where(m => m.IsDefined(typeof(MessagePackMemberAttribute), true)).ToList();
            if (tagged.Count > 0)
            {
                var slots = new List<KeyValuePair<int, MemberSlot>>();
                foreach (var member in tagged)
                {
                    var attr = (MessagePackMemberAttribute)member.GetCustomAttributes(typeof(MessagePackMemberAttribute), true)[0];
                    if (slots.Any(s => s.Key == attr.Id))
                        throw new MessagePackSerializationException("Type " + type + " has two members with id " + attr.Id + ".");
                    slots.Add(new KeyValuePair<int, MemberSlot>(attr.Id, MemberSlot.Create(member, attr.Name ?? member.Name, attr.NilImplication)));
                }
                slots.Sort((a, b) => a.Key.CompareTo(b.Key));
                ordered = slots.Select(s => s.Value).ToArray();
                byIndex = new MemberSlot[slots.Count == 0 ? 0 : slots[slots.Count - 1].Key + 1];
                foreach (var s in slots)
                    byIndex[s.Key] = s.Value;
            }
            else
            {
                ordered = candidates.Where(IsImplicitMember)
                    .OrderBy(m => m.Name, StringComparer.Ordinal)
                    .Select(m => MemberSlot.Create(m, m.Name, NilImplication.MemberDefault))
                    .ToArray();
                byIndex = ordered;
            }
            foreach (var slot in ordered)
                byName[slot.Name] = slot;
        }

        static bool IsImplicitMember(MemberInfo member)
        {
            if (member.IsDefined(typeof(MessagePackIgnoreAttribute), true))
                return false;
            if (member is FieldInfo field)
                return field.IsPublic && !field.IsInitOnly && !field.IsLiteral && !field.IsNotSerialized;
            var property = (PropertyInfo)member;
            MethodInfo getter = property.GetGetMethod(false);
            MethodInfo setter = property.GetSetMethod(false);
            return getter != null && setter != null;
        }

        public void Serialize(ref MessagePackWriter writer, T value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }
            object target = value;
            if (method == SerializationMethod.Map)
            {
                writer.WriteMapHeader(ordered.Length);
                foreach (var slot in ordered)
                {
                    writer.Write(slot.Name);
                    slot.Write(ref writer, target, options);
                }
            }
            else
            {
                writer.WriteArrayHeader(byIndex.Length);
                foreach (var slot in byIndex)
                {
                    if (slot == null)
                        writer.WriteNil();
                    else
                        slot.Write(ref writer, target, options);
                }
            }
        }

        public T Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
                return default(T);
            object target = constructor != null ? constructor.Invoke(null) : FormatterServices.GetUninitializedObject(typeof(T));
            options.Security.DepthStep(ref reader);
            try
            {
                if (reader.NextMessagePackType == MessagePackType.Map)
                {
                    int count = reader.ReadMapHeader();
                    for (int i = 0; i < count; i++)
                    {
                        MemberSlot slot = null;
                        if (reader.NextMessagePackType == MessagePackType.String)
                            byName.TryGetValue(reader.ReadString(), out slot);
                        else
                            reader.Skip();
                        if (slot == null)
                            reader.Skip();
                        else
                            slot.Read(ref reader, target, options);
                    }
                }
                else
                {
                    int count = reader.ReadArrayHeader();
                    for (int i = 0; i < count; i++)
                    {
                        MemberSlot slot = i < byIndex.Length ? byIndex[i] : null;
                        if (slot == null)
                            reader.Skip();
                        else
                            slot.Read(ref reader, target, options);
                    }
                }
            }
            finally
            {
                reader.Depth--;
            }
            return (T)target;
        }
    }
}
