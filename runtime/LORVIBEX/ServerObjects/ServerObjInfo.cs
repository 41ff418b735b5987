/*
 * Describes one registered server object class: its id prefix, the types registered under each
 * version number, and an optional implicit latest type that is given the number one above the
 * highest explicit version. SetVersion and SetImplicitLatest fill the two maps and then rebuild
 * LatestVersion and the parallel types/versions lists, which the version lookups read. The
 * attribute-derived properties (syncable, unpredictable, auth type and groups) are read from
 * LatestType on first access and cached, so they reflect whatever was registered at that moment.
 * Message handler lookups are passed through to a MessageHandlerInfo instance.
 */
using System;

using System.Collections.Generic;
using System.Reflection;
using App.Text;

namespace LORVIBEX.ServerObjects
{
    public class ServerObjInfo
    {
        // Prefix specified by RegisterAttribute
        private IdPrefix prefix;
        public IdPrefix Prefix { get { return prefix; } set { prefix = value; } }

        // Flag telling us if we should have an implicit version to map to this class
        // Set by RegisterAttribute when RegisterAttribute.Version == RegisterAttribute.UnknownVersion
        private bool _ImplicitVersion = false;
        public bool ImplicitVersion { get { return _ImplicitVersion; } private set { _ImplicitVersion = value; } }

        // Reference to the class serving as the implicit latest version
        private Type _ImplicitLatestType;
        public Type ImplicitLatestType { get { return _ImplicitLatestType; } private set { _ImplicitLatestType = value; } }

        // Latest version
        // Which in this case is the version with the highest reported version number in the RegisterAttribute for this class
        // SetImplicitLatest has the effect of making this have a value larger than anything else.
        public Type LatestType
        {
            get
            {
                // The implicit type wins whenever one is set, since its number is always
                // LatestVersion.
                if (ImplicitVersion)
                    return ImplicitLatestType;
                // With nothing registered LatestVersion is -1, no key matches, and null is
                // returned.
                if (typesByVersion.ContainsKey(LatestVersion))
                    return typesByVersion[LatestVersion];
                return null;
            }
        }

        /// <summary>
        /// Stays -1 until a version or an implicit type is registered; only UpdateTypeVersionLists
        /// sets it.
        /// </summary>
        private int _LatestVersion = -1;
        public int LatestVersion { get { return _LatestVersion; } private set { _LatestVersion = value; } }

        private bool syncable;
        private bool populatedSyncable;
        public bool isSyncable
        {
            get
            {
                // Computed once from LatestType and cached; a later SetVersion or
                // SetImplicitLatest that changes LatestType does not refresh it. The attribute
                // properties below follow the same pattern.
                if (!populatedSyncable)
                {
                    syncable = Attribute.GetCustomAttribute(LatestType, typeof(SyncableAttribute)) != null;
                    populatedSyncable = true;
                }
                return syncable;
            }
        }


        private bool unpredictable;
        private bool populatedUnpredictable;
        public bool isUnpredictable
        {
            get
            {
                if (!populatedUnpredictable)
                {
                    unpredictable = Attribute.GetCustomAttribute(LatestType, typeof(UnpredictableAttribute)) != null;
                    populatedUnpredictable = true;
                }
                return unpredictable;
            }
        }

        private SOAuth authType;
        private bool populatedAuthType;
        public SOAuth AuthType
        {
            get
            {
                if (!populatedAuthType)
                {
                    var soAuth = (ServerObjectAuthAttribute)Attribute.GetCustomAttribute(LatestType, typeof(ServerObjectAuthAttribute));
                    // A class without ServerObjectAuthAttribute is treated as SOAuth.NONE.
                    if (soAuth == null)
                        authType = SOAuth.NONE;
                    else
                        authType = soAuth.soAuthType;
                    populatedAuthType = true;
                }
                return authType;
            }
        }

        private string authGroupsSuffix;
        private bool populatedAuthGroupsSuffix;
        public string AuthGroupsSuffix
        {
            get
            {
                if (!populatedAuthGroupsSuffix)
                {
                    var soAuth = (ServerObjectAuthAttribute)Attribute.GetCustomAttribute(LatestType, typeof(ServerObjectAuthAttribute));
                    // Only ID_IS_GROUP classes get a suffix: the attribute's groups joined with
                    // the same StringTable delimiter that SOID places between prefix and suffix.
                    if (soAuth == null)
                        authGroupsSuffix = null;
                    else if (soAuth.soAuthType != SOAuth.ID_IS_GROUP)
                        authGroupsSuffix = null;
                    else
                        authGroupsSuffix = String.Join(StringTable.GetString168(), soAuth.groups);
                    populatedAuthGroupsSuffix = true;
                }
                return authGroupsSuffix;
            }
        }

        private string[] authGroups;
        private bool populatedAuthGroups;
        public string[] AuthGroups
        {
            get
            {
                if (!populatedAuthGroups)
                {
                    // Unlike AuthGroupsSuffix, groups are returned for any auth type, and the
                    // attribute's own array is handed out.
                    var soAuth = (ServerObjectAuthAttribute)Attribute.GetCustomAttribute(LatestType, typeof(ServerObjectAuthAttribute));
                    if (soAuth == null)
                        authGroups = null;
                    else
                        authGroups = soAuth.groups;
                    populatedAuthGroups = true;
                }
                return authGroups;
            }
        }
        public void SetVersion(int version, Type type)
        {
            // Registering the same version again replaces its type in typesByVersion.
            typesByVersion[version] = type;  // type MyType ServerObjectVersion = 23 --> map 23 to MyType.
            versionsByType[type] = version;  // type MyType ServerObjectVersion = 23 --> map MyType to 23.
            // Rebuilt after every registration so LatestVersion and the lists stay in step with
            // the maps.
            UpdateTypeVersionLists();
        }

        public void SetImplicitLatest(Type type)
        {
            // The implicit type takes no entry in either map; the lookup methods below recognise
            // it by comparison instead.
            ImplicitVersion = true;
            ImplicitLatestType = type;
            UpdateTypeVersionLists();
        }

        public int GetVersion(Type t)
        {
            // The implicit type answers with LatestVersion; e.g. explicit versions 1 and 3 plus an
            // implicit type give LatestVersion 4, so it maps to 4. Any other type not passed to
            // SetVersion makes the indexer throw KeyNotFoundException.
            if (ImplicitVersion && ImplicitLatestType == t)
                return LatestVersion;
            return versionsByType[t];
        }

        public Type GetSoType(int version)
        {
            // Mirror of GetVersion: asking for LatestVersion returns the implicit type, and an
            // unregistered number throws KeyNotFoundException.
            if (ImplicitVersion && version == LatestVersion)
                return ImplicitLatestType;
            return typesByVersion[version];
        }

        public bool HasVersion(int version)
        {
            if (ImplicitVersion && version == LatestVersion)
                return true;
            return typesByVersion.ContainsKey(version);
        }

        public bool HasType(Type t)
        {
            if (ImplicitVersion && t == ImplicitLatestType)
                return true;
            return versionsByType.ContainsKey(t);
        }

        private Dictionary<int, Type> typesByVersion = new Dictionary<int, Type>();
        private Dictionary<Type, int> versionsByType = new Dictionary<Type, int>();


        private void UpdateTypeVersionLists()
        {
            types = new List<Type>();
            versions = new List<int>();
            // Starts at -1 so that with no explicit versions the implicit type becomes version 0.
            int maxVersion = -1;
            // Lists are filled in the dictionary's enumeration order, not sorted; types and
            // versions correspond index by index.
            foreach (var v in typesByVersion)
            {
                int version = v.Key;
                Type type = v.Value;
                types.Add(type);
                versions.Add(version);
                if (version > maxVersion)
                    maxVersion = version;
            }
            // The implicit type is appended last with one more than the highest explicit version;
            // because the lists are rebuilt from scratch, repeated SetImplicitLatest calls still
            // leave a single implicit entry.
            if (ImplicitVersion)
            {
                types.Add(ImplicitLatestType);
                maxVersion += 1;
                versions.Add(maxVersion);
            }
            LatestVersion = maxVersion;
        }

        /// <summary>
        /// Handler table consulted by both GetMessageHandlerInfo overloads.
        /// </summary>
        public MessageHandlerInfo messageHandlerInfo = new MessageHandlerInfo();
        /// <summary>
        /// Parallel lists that UpdateTypeVersionLists replaces wholesale on each registration.
        /// </summary>
        public List<Type> types = new List<Type>();
        public List<int> versions = new List<int>();

        public MessageHandlerInfo.HandlerInfo GetMessageHandlerInfo(ServerObjectMessage msg)
        {
            return messageHandlerInfo.GetHandler(msg);
        }
        public MessageHandlerInfo.HandlerInfo GetMessageHandlerInfo(Type msgType)
        {
            return messageHandlerInfo.GetHandler(msgType);
        }
    }
}
