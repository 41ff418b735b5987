using System;
using System.Linq;
using System.Reflection;
using MsgPack.Serialization;
using Newtonsoft.Json;
using App.Text;

using SDK = LORVIBEX.ServerObjects.Internal;

namespace LORVIBEX.ServerObjects
{
    // The prefix Id (used to lookup the serverobject class)
    // Implicit conversion from string so that you dont have to wrap your string in the constructor
    [Serializable]
    public class IdPrefix : IdAffix
    {
        public IdPrefix() { }
        public IdPrefix(string prefix) : base(prefix) {}
        public static implicit operator IdPrefix(string s)
        {
            if (s == null) return null;
            return new IdPrefix(s);
        }
    }

    // The suffix Id (used to lookup the serverobject instance)
    // Implicit conversion from string so that you dont have to wrap your string in the constructor
    [Serializable]
    public class IdSuffix : IdAffix
    {
        public IdSuffix() { }
        public IdSuffix(string suffix) : base(suffix) {}
        // The characters of generated suffixes; the deterministic generator uses the first 52.
        public const string ALPHABET = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        public static implicit operator IdSuffix(string s)
        {
            if (s == null) return null;
            return new IdSuffix(s);
        }
        /// <summary>
        /// Replaces reserved sequences in the suffix, including the prefix/suffix separator, so the
        /// result can sit in a single id.
        /// </summary>
        public static IdSuffix Clean(string suffix)
        {
            return new IdSuffix(suffix.Replace(StringTable.GetString165(), StringTable.GetString164())
                                      .Replace(StringTable.GetString166(), StringTable.GetString15())
                                      .Replace(StringTable.GetString168(), StringTable.GetString167()));
        }
        private static bool? useDeterministicGeneration = null;
        public static IdSuffix GenerateUnique()
        {
            // The environment variable is read once per process. A missing or unparsable value
            // counts as false.
            if (!useDeterministicGeneration.HasValue)
            {
                bool tmp;
                Boolean.TryParse(Environment.GetEnvironmentVariable("LORVIBEX_USE_DETERMIN_GEN_UNIQUE"), out tmp);
                useDeterministicGeneration = tmp;
            }
            if (useDeterministicGeneration.Value)
                return SDK.DeterministicSuffixGenerator.GetSuffix();
            else
                return SDK.SecureSuffixGenerator.GetSuffix();
        }
    }

    // A part of the server object id (a prefix or a suffix)
    [Serializable]
    [JsonConverter(typeof(SDK.IdAffixJsonSerializer))]
    public class IdAffix : IComparable
    {
        public string affix;
        public IdAffix() { }
        public IdAffix(string affix) { this.affix = affix; }
        /// <summary>
        /// Throws if affix is null. Equality and hashing both go by the affix string only.
        /// </summary>
        public override int GetHashCode() { return affix.GetHashCode(); }
        public override bool Equals(object obj)
        {
            var other = obj as IdAffix;
            if (other == null) return false;
            return other.affix == affix;
        }

        /// <summary>
        /// A null or non-affix argument is compared as a null string.
        /// </summary>
        public int CompareTo(object obj)
        {
            var other = obj as IdAffix;
            if (other == null)
                return this.affix.CompareTo(null);
            return this.affix.CompareTo(other.affix);
        }

        /// <summary>
        /// Null-aware: two nulls are equal, and a null never equals a non-null affix.
        /// </summary>
        public static bool operator ==(IdAffix lhs, IdAffix rhs)
        {
            return Equals(lhs, rhs);
        }

        public static bool operator !=(IdAffix lhs, IdAffix rhs)
        {
            return !(Equals(lhs, rhs));
        }

        private static bool Equals(IdAffix lhs, IdAffix rhs)
        {
            if (ReferenceEquals(lhs, null))
                if (ReferenceEquals(rhs, null))
                    return true;
                else
                    return false;
            return lhs.Equals(rhs);
        }
        public override string ToString() { return affix; }
    }

    // The full server object id (takes a prefix and a suffix)
    [Serializable]
    [JsonConverter(typeof(SDK.SoidJsonSerializer))]
    public class BaseSOID : IComparable
    {
        // delimits the prefix from the suffix in the SO id.
        protected const string AffixDelimiter = "/";

        // The id can get very long in cases where the suffix id is huge
        // In this case we only use the first characters of the suffix id followed by "..."
        private const int MAX_SUFFIX_WIDTH_IN_TO_STRING = 16;
        private const string ELLIPSIS = "...";

        // The max size of an suffix. If the suffix is bigger than this then the entire
        // soid must be bigger than this as well.
        public const int MaxDirectIDLength = 512;
        /// <summary>
        /// This message is built once from MaxDirectIDLength when the type is first used.
        /// </summary>
        public static string MaxErrorMessage = $"ServerObject Storage is configured with a maximum lenght of {MaxDirectIDLength}";

        protected IdPrefix prefix;
        protected IdSuffix suffix;

        // This is just a messagepackable wrapper to allow us to send an SOID directly in a message.
        [MessagePackMember(0, Name = "id", NilImplication = NilImplication.Null)]
        public string id
        {
            // MessagePack round-trips the id as one string through ToString and SetFromString.
            get
            {
                return ToString();
            }
            set
            {
                SetFromString(value);
            }
        }

        // Return the id in prefix/suffix format
        public override string ToString()
        {
            // the null string id
            if (prefix == null && suffix == null)
                return StringTable.GetString168();
            // the null prefix
            if (prefix == null)
                return string.Format("{0}{1}", StringTable.GetString168(), suffix);
            // An empty suffix prints as just the prefix, so parsing it back yields the same prefix
            // with an empty suffix.
            if (suffix == null || string.IsNullOrEmpty(suffix.affix))
                return prefix.ToString();
            return String.Format("{0}{1}{2}", prefix, StringTable.GetString168(), suffix);
        }

        // Create SOID from string.
        private void SetFromString(string value)
        {
            if (value == null || value.Length == 0)
            {
                prefix = new IdPrefix(StringTable.GetString38());
                suffix = new IdSuffix(StringTable.GetString38());
                return;
            }
            // Splitting happens at the first separator, so any later separators stay inside the
            // suffix. A string with no separator becomes the prefix alone.
            int idx = value.IndexOf(StringTable.GetString168());
            if (idx < 0)
            {
                prefix = new IdPrefix(value);
                suffix = new IdSuffix(StringTable.GetString38());
                return;

            }
            if (idx == 0 && idx + StringTable.GetString168().Length == value.Length)
            {
                prefix = new IdPrefix(StringTable.GetString38());
                suffix = new IdSuffix(StringTable.GetString38());
                return;

            }
            suffix = new IdSuffix(value.Substring(idx + StringTable.GetString168().Length, value.Length - (idx + StringTable.GetString168().Length)));
            if (idx == 0)
            {
                prefix = new IdPrefix(StringTable.GetString38());
            }
            else
            {
                prefix = new IdPrefix(value.Substring(0, idx));
            }
        }

        // get a hashcode for this object
        public override int GetHashCode()
        {
            // Starts from 17*31 = 527. This throws if prefix or suffix is null.
            return (unchecked(17 * 31) + prefix.GetHashCode()) * 31 + suffix.GetHashCode();
        }

        // test to see if this is equal to the given object
        public override bool Equals(object obj)
        {
            var other = obj as BaseSOID;
            if (other != null)
                return other.prefix == prefix && other.suffix == suffix;
            // A MessageDest can compare equal to a SOID, but only in this direction.
            var otherDest = obj as MessageDest;
            if (otherDest != null)
                return MessageDest.EqualsSoid(otherDest, this);
            return false;
        }

        // compare apples to apples (i.e. same type to same type)
        public int CompareTo(object obj)
        {
            // Any non-SOID object sorts after this one.
            var other = obj as BaseSOID;
            if (other == null)
                return -1;
            int pcmp = prefix.CompareTo(other.prefix);
            if (pcmp != 0)
                return pcmp;
            return suffix.CompareTo(other.suffix);

        }

        // Test for equality (calls Equals)
        public static bool operator ==(BaseSOID lhs, BaseSOID rhs)
        {
            return Equals(lhs, rhs);
        }

        // Test for inequality
        public static bool operator !=(BaseSOID lhs, BaseSOID rhs)
        {
            return !(Equals(lhs, rhs));
        }

        private static bool Equals(BaseSOID lhs, BaseSOID rhs)
        {
            if (ReferenceEquals(lhs, null))
                if (ReferenceEquals(rhs, null))
                    return true;
                else
                    return false;
            return lhs.Equals(rhs);
        }

        public IdPrefix Prefix { get { return prefix; } }
        public IdSuffix Suffix { get { return suffix; } }

        /// <summary>
        /// Throws if either affix is null. The separator length is counted even when the suffix is
        /// empty.
        /// </summary>
        public int Length { get { return (prefix.affix.Length + StringTable.GetString168().Length + suffix.affix.Length); } }
        public static void SetValues(BaseSOID soid, IdPrefix prefix, IdSuffix suffix)
        {
            soid.prefix = prefix;
            soid.suffix = suffix;
        }
        public string ReadableID
        {
            get
            {
                var suf = suffix.ToString();
                // Long suffixes keep 13 characters plus "...", giving 16 in total.
                if (suf.Length > MAX_SUFFIX_WIDTH_IN_TO_STRING)
                    suf = suf.Substring(0, (MAX_SUFFIX_WIDTH_IN_TO_STRING - ELLIPSIS.Length)) + ELLIPSIS;
                return string.Format("{0}{1}{2}", prefix, StringTable.GetString168(), suf);
            }
        }
        public bool IsValid
        {
            get
            {
                if (string.IsNullOrEmpty(suffix.affix) || string.IsNullOrEmpty(prefix.affix))
                    return false;
                try
                {
                    // This is false until the Registry is initialized, and false for an unknown
                    // prefix because GetInfo throws.
                    if (Registry.Initialized)
                        Registry.GetInfo(prefix);
                    else
                        return false;
                }
                catch
                {
                    return false;
                }
                return true;
            }
        }
    }

    // The full server object id (takes a prefix and a suffix), older version that is still supported
    [Serializable]
    public class SOID : BaseSOID
    {
        public SOID() { }

        /// <summary>
        /// Null parts become empty affixes, so Equals and GetHashCode do not throw on them later.
        /// </summary>
        public SOID(IdPrefix prefix, IdSuffix suffix)
        {
            this.prefix = prefix;
            this.suffix = suffix;
            if (this.prefix == null || this.prefix.affix == null)
                this.prefix = new IdPrefix(StringTable.GetString38());
            if (this.suffix == null || this.suffix.affix == null)
                this.suffix = new IdSuffix(StringTable.GetString38());
        }

        public static explicit operator SOID(string soid)
        {
            return Parse(soid);
        }

        public static SOID Parse(string value)
        {
            return new SOID() { id = value };
        }


        /// <summary>
        /// Create a SOID from a type and a suffix
        /// </summary>
        /// <param name="type">the Type denoting the IServerObject class</param>
        /// <param name="suffix">a Suffix</param>
        /// <returns>a SOID</returns>
        public static SOID Create(Type type, IdSuffix suffix)
        {
            return new SOID(Registry.GetPrefix(type), suffix);
        }

        /// <summary>
        /// Create a SOID with a unique suffix from a type
        /// </summary>
        /// <param name="type">the Type denoting the IServerObject class</param>
        /// <returns>a SOID</returns>
        public static SOID CreateUnique(Type type)
        {
            var prefix = Registry.GetPrefix(type);
            var suffix = IdSuffix.GenerateUnique();
            return new SOID(prefix, suffix);
        }

        /// <summary>
        /// Create a SOID from a ServerObject prefixed class
        /// </summary>
        /// <typeparam name="T">the Type denoting the IServerObject class</typeparam>
        /// <returns>a SOID</returns>
        public static SOID<T> CreateUnique<T>() where T : ServerObject
        {
            return SOID<T>.CreateUnique();
        }
    }

    // The full server object id (takes a prefix and a suffix), newer more typeful version
    [Serializable]
    public class SOID<T> : BaseSOID where T : ServerObject
    {
        public SOID() { }

        public SOID(IdSuffix suffix)
        {
            this.suffix = suffix;
            if (this.suffix == null || this.suffix.affix == null)
                this.suffix = new IdSuffix(StringTable.GetString38());
            // Before the Registry is initialized the prefix comes from RegisterAttribute. If that
            // attribute is missing, the prefix stays null.
            if (Registry.Initialized)
                this.prefix = Registry.GetPrefix(typeof(T));
            else
            {
                var registerAttribute = typeof(T).GetCustomAttribute<RegisterAttribute>();
                if (registerAttribute != null)
                    this.prefix = registerAttribute.Prefix;
            }
        }

        public SOID(SOID other)
        {
            if (other == null || other.Suffix == null || other.Suffix.affix == null)
                this.suffix = new IdSuffix(StringTable.GetString38());
            else
                this.suffix = other.Suffix;
            this.prefix = Registry.GetPrefix(typeof(T));
        }

        public static implicit operator SOID(SOID<T> soID)
        {
            if (soID == null) return null;
            return new SOID(soID.prefix, soID.suffix);
        }

        /// <summary>
        /// Prefix and suffix are copied as they are, without checking that the prefix belongs to T.
        /// </summary>
        public static implicit operator SOID<T>(SOID soID)
        {
            if (soID != null)
            {
                var typedSoid = new SOID<T>();
                SetValues(typedSoid, soID.Prefix, soID.Suffix);
                return typedSoid;
            }
            return null;
        }

        public static explicit operator SOID<T>(string soid)
        {
            return Parse(soid);
        }

        public static SOID<T> Parse(string value)
        {
            return new SOID<T>() { id = value };
        }

        // create a new SOID of this type with a unique suffix.
        public static SOID<T> CreateUnique() { return SOID.CreateUnique(typeof(T)); }
    }
}
