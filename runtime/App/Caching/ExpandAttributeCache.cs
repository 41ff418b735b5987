/*
 * Caches attribute lookups by reflection. For members and for types it records whether an
 * ExpandDataAttribute is present, along with its recursive-collection flag and maximum depth. For
 * members it also records whether a DataStoreIgnoreAttribute is present. Each lookup reads custom
 * attributes only the first time and afterwards returns the stored result. The dictionaries are
 * static and shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace App.Caching
{
    internal static class ExpandAttributeCache
    {
        /// <summary>
        /// Keyed by declaring type, then by member name, so members with the same name on one type
        /// share an entry.
        /// </summary>
        static Dictionary<Type, Dictionary<string, bool>> isIgnoredByMember = new Dictionary<Type, Dictionary<string, bool>>();
        static Dictionary<Type, ExpandSettings> expandSettingsByType = new Dictionary<Type, ExpandSettings>();
        static Dictionary<Type, Dictionary<string, ExpandSettings>> expandSettingsByMember = new Dictionary<Type, Dictionary<string, ExpandSettings>>();

        /// <summary>
        /// A member without the attribute caches settings with hasExpand false and returns false,
        /// with recursiveCollections false and maxDepth 0.
        /// </summary>
        public static bool GetExpandInfo(MemberInfo memberInfo, out bool recursiveCollections, out int maxDepth)
        {
            Type parentType = memberInfo.DeclaringType; // Gets the type to which this type member belongs
            if (!expandSettingsByMember.ContainsKey(parentType))
            {
                expandSettingsByMember[parentType] = new Dictionary<string, ExpandSettings>();
            }

            var dataMembers = expandSettingsByMember[parentType];
            string key = memberInfo.Name;
            if (!dataMembers.ContainsKey(key))
            {
                var res = GetExpandDataFromAttributeCollection(memberInfo.GetCustomAttributes());
                dataMembers[key] = res;
            }
            var cachedValue = dataMembers[key];
            recursiveCollections = cachedValue.recursive;
            maxDepth = cachedValue.maxDepth;
            return cachedValue.hasExpand;
        }

        /// <summary>
        /// Reads attributes applied to the type itself rather than to its members, cached once per
        /// type.
        /// </summary>
        public static bool GetExpandInfo(Type type, out bool recursiveCollections, out int maxDepth)
        {
            ExpandSettings cachedValue;
            if (!expandSettingsByType.ContainsKey(type))
            {
                var res = GetExpandDataFromAttributeCollection(type.GetCustomAttributes());
                expandSettingsByType.Add(type, res);
            }
            cachedValue = expandSettingsByType[type];
            recursiveCollections = cachedValue.recursive;
            maxDepth = cachedValue.maxDepth;
            return cachedValue.hasExpand;
        }

        /// <summary>
        /// Only the first ExpandDataAttribute found is used; its settings are copied and the scan
        /// stops.
        /// </summary>
        static ExpandSettings GetExpandDataFromAttributeCollection(IEnumerable<Attribute> attributes)
        {
            var returnValue = new ExpandSettings{ hasExpand = false };

            foreach (var att in attributes)
            {
                if (att is LORVIBEX.ServerObjects.ExpandDataAttribute)
                {
                    LORVIBEX.ServerObjects.ExpandDataAttribute expand = att as LORVIBEX.ServerObjects.ExpandDataAttribute;
                    returnValue.hasExpand = true;
                    returnValue.recursive = expand.recursiveCollection;
                    returnValue.maxDepth = expand.maxDepth;
                    return returnValue;
                }
            }
            return returnValue;
        }
        public class ExpandSettings
        {
            public Type targetType;
            public bool hasExpand;
            public bool recursive;
            public int maxDepth;
        }

        /// <summary>
        /// Caches false first and switches it to true when a DataStoreIgnoreAttribute is found, so
        /// each member is scanned once.
        /// </summary>
        public static bool IsIgnored(System.Reflection.MemberInfo member)
        {
            Type parentType = member.DeclaringType; // Gets the type to which this type member belongs
            if (!isIgnoredByMember.ContainsKey(parentType))
            {
                isIgnoredByMember[parentType] = new Dictionary<string, bool>();
            }
            var dataMembers = isIgnoredByMember[parentType];
            string key = member.Name;
            if (!dataMembers.ContainsKey(key))
            {
                dataMembers[key] = false;

                var attributes = member.GetCustomAttributes();
                foreach (var att in attributes)
                {
                    if (att is LORVIBEX.ServerObjects.DataStoreIgnoreAttribute)
                    {
                        dataMembers[key] = true;
                        break;
                    }
                }
            }
            return dataMembers[key];
        }
    }
}
