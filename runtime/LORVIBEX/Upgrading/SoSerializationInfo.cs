/*
 * Holds the description of serialized server objects. For each prefix, it keeps each version's
 * top-level class as a tree of generic arguments, fields and enum names. DescribeSoSerialization
 * fills it, and Compare in CompareSoSerialization reads it.
 */
using System.Collections.Generic;
using LORVIBEX.ServerObjects;

namespace LORVIBEX.Upgrading
{
    public class SoSerializationInfo
    {
        public Dictionary<IdPrefix, ServerObjectSerializationInfo> registry = new Dictionary<IdPrefix, ServerObjectSerializationInfo>();

        public override string ToString()
        {
            return $"SoSerializationInfo with {registry.Count} Prefixes.";
        }
    }

    public class ServerObjectSerializationInfo
    {
        public IdPrefix prefix;
        public int latest_version;

        public Dictionary<int, ServerObjectVersionInfo> versions = new Dictionary<int, ServerObjectVersionInfo>();

        public override string ToString()
        {
            return $"ServerObjectSerializationInfo for {prefix}; {versions.Count} versions in service.";
        }

        /// <summary>
        /// Throws KeyNotFoundException when latest_version has no entry, which happens when the
        /// latest type was left out of the described list. Compare reads this to pair removed
        /// prefixes with new ones.
        /// </summary>
        public string LatestClassName => versions[latest_version].classInfo.typeName;
    }

    public class ServerObjectVersionInfo
    {
        public int version;
        public SerializedClassInfo classInfo;
        public bool upgradable;

        public override string ToString()
        {
            return $"ServerObjectVersionInfo (v{version}) {classInfo.typeName}";
        }
    }

    public class SerializedClassInfo
    {
        public string typeName;
        public List<SerializedClassInfo> generics = new List<SerializedClassInfo>();
        public Dictionary<string, SerializedClassInfo> fields = new Dictionary<string, SerializedClassInfo>();
        public HashSet<string> enumValues = new HashSet<string>();
        /// <summary>
        /// A record with no generics, no fields and isEnum false is treated as a basic type and is
        /// compared only by typeName.
        /// </summary>
        public bool isEnum = false;

        public override string ToString()
        {
            return $"SerializedClassInfo for {typeName} with {fields.Count} fields.";
        }
    }
}
