using System;
using System.Collections.Generic;
using System.Reflection;
using LORVIBEX.ServerObjects;
using MsgPack.Serialization;

namespace LORVIBEX.Upgrading
{
    /// <summary>
    /// Builds a serialization record through reflection, following the member rules the MsgPack
    /// serializer applies to fields and properties.
    /// </summary>
    public class DescribeSoSerialization
    {
        private class MemberCandidate
        {
            public MemberInfo Member;
            public Type MemberType;
            public bool IsPrivate;
            public IEnumerable<Attribute> Attributes;
        }

        /// <summary>
        /// These types are recorded by name only; their members are never described. The list
        /// includes string and object.
        /// </summary>
        static DescribeSoSerialization()
        {
            HashSet<Type> builtins = new HashSet<Type>();
            builtins.Add(typeof(sbyte));
            builtins.Add(typeof(short));
            builtins.Add(typeof(int));
            builtins.Add(typeof(long));
            builtins.Add(typeof(byte));
            builtins.Add(typeof(ushort));
            builtins.Add(typeof(uint));
            builtins.Add(typeof(ulong));
            builtins.Add(typeof(bool));
            builtins.Add(typeof(string));
            builtins.Add(typeof(object));
            builtins.Add(typeof(char));
            builtinTypes = builtins;
        }

        private static HashSet<Type> builtinTypes;

        /// <summary>
        /// Reads a file with one type name per line. Only types that derive from ServerObject and
        /// carry a RegisterAttribute give a prefix. A prefix appears once however many of its
        /// versions are listed.
        /// </summary>
        public static SoSerializationInfo DescribeServerObjects(string filePath)
        {
            List<Type> typesToInspect = GetServerObjectListFromFile(filePath);
            SoSerializationInfo backend = new SoSerializationInfo();

            HashSet<IdPrefix> prefixes = new HashSet<IdPrefix>();
            HashSet<Type> typesInSourceCode = new HashSet<Type>(typesToInspect);
            foreach (Type type in typesToInspect)
            {
                RegisterAttribute reg = type.GetCustomAttribute<RegisterAttribute>();
                if (reg != null)
                {
                    IdPrefix prefix = reg.Prefix;
                    if (!prefixes.Contains(prefix))
                    {
                        prefixes.Add(prefix);
                    }
                }
            }

            // go through them and describe the serialization information contained within
            foreach (IdPrefix prefix in prefixes)
            {
                // The prefix data, such as versions and types, comes from Registry. The file only
                // limits which version types get described.
                ServerObjInfo soInfo = Registry.GetInfo(prefix);
                ServerObjectSerializationInfo prefixInfo = DescribeServerObjectPrefix(soInfo, typesInSourceCode);
                backend.registry.Add(prefix, prefixInfo);
            }

            return backend;
        }
        
        private static ServerObjectSerializationInfo DescribeServerObjectPrefix(ServerObjInfo info, HashSet<Type> typesInSourceCode)
        {
            ServerObjectSerializationInfo prefixBackend = new ServerObjectSerializationInfo();
            prefixBackend.latest_version = info.LatestVersion;
            prefixBackend.prefix = info.Prefix;

            // Versions whose type is not in the file are left out, so the record may lack the
            // latest version and LatestClassName would then throw.
            foreach (int v in info.versions)
            {
                ServerObjectVersionInfo versionBackend = new ServerObjectVersionInfo();
                versionBackend.version = v;

                Type soType = info.GetSoType(v);
                
                /*
                 * Only register a type, if the type is in the source code, so we do not get historical versions.
                 */
                if (typesInSourceCode.Contains(soType))
                {
                    List<Type> parents = new List<Type>();

                    // an older class is upgradable if it has an upgrade path; the latest class always is
                    if (soType != info.LatestType)
                    {
                        List<MethodInfo> methodInfos = ServerObject.GetMigrationPath(soType, info);
                        versionBackend.upgradable = (methodInfos.Count != 0);
                    }
                    else
                    {
                        versionBackend.upgradable = true;
                    }
                    
                    versionBackend.classInfo = GetClassBackend(soType, parents);                    

                    prefixBackend.versions.Add(versionBackend.version, versionBackend);
                }

            }

                
            
            return prefixBackend;
        }

        /// <summary>
        /// Describes a type recursively. parents is the chain of types currently being described. A
        /// type already on the chain is recorded by name only, which stops cycles such as a node
        /// type holding a list of itself.
        /// </summary>
        private static SerializedClassInfo GetClassBackend(Type type, List<Type> parents)
        {
            SerializedClassInfo backend = new SerializedClassInfo();
            backend.typeName = type.ToString();
            
            // if the type is a parent to function, it is essentially a self-reference. we just need the name to be known. skip the rest.
            if (!parents.Contains(type) && !builtinTypes.Contains(type))
            {
                // ServerObject types are expanded only at the root. A reference to another server
                // object inside a field is recorded by name only, so its own versioning does not
                // count here.
                if (parents.Count == 0 || !typeof(ServerObject).IsAssignableFrom(type))
                {
                    parents.Add(type);


                    if (type.IsEnum)
                    {
                        Array values = Enum.GetValues(type);
                        backend.isEnum = true;
                        foreach (var o in values)
                        {
                            // Enum values are stored by name, so renaming a member counts as
                            // removing it, even if its number stays the same.
                            backend.enumValues.Add(o.ToString());
                        }
                    }
                    else
                    {
                        // For arrays this also describes the array type's own public members, such
                        // as Length, as fields.
                        backend.fields = DescribeFields(type, parents);
                        if (type.IsArray)
                        {
                            backend.generics.Add(GetClassBackend(type.GetElementType(), parents));
                        }
                        else
                        {
                            backend.generics = DescribeGenerics(type, parents);
                        }
                    }

                    // Pops this type after its subtree is described, so a type that appears twice
                    // in sibling fields is still expanded both times.
                    parents.RemoveAt(parents.Count - 1);
                }
            }

            return backend;
        }

        private static Dictionary<string, SerializedClassInfo> DescribeFields(Type type, List<Type> parents)
        {
            Dictionary<string, SerializedClassInfo> fieldsBackend = new Dictionary<string, SerializedClassInfo>();            

            List<MemberCandidate> candidates = new List<MemberCandidate>();                

            /*
             * We have to include both fields and properties here, as the serializer works with fields or properties.
             */   
            FieldInfo[] fieldsFromType = type.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            PropertyInfo[] properties = type.GetProperties(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

            // gather the reflection information into a common info object
            foreach (FieldInfo field in fieldsFromType)
            {
                MemberCandidate candidate = new MemberCandidate();
                candidate.Member = field;
                candidate.MemberType = field.FieldType;
                candidate.IsPrivate = field.IsPrivate;
                candidate.Attributes = field.GetCustomAttributes();
                candidates.Add(candidate);
            }

            foreach (PropertyInfo property in properties)
            {
                // Only properties with a setter can be deserialized, and they take the setter's
                // access. Get-only properties are skipped.
                if (property.CanWrite)
                {
                    MethodInfo setMethod = property.GetSetMethod(true);
                    // getters and setters can have different access
                    bool isPrivate = (setMethod != null && setMethod.IsPrivate);
                    
                    MemberCandidate candidate = new MemberCandidate();
                    candidate.Member = property;
                    candidate.MemberType = property.PropertyType;
                    candidate.IsPrivate = isPrivate;
                    candidate.Attributes = property.GetCustomAttributes();
                    candidates.Add(candidate);
                }
            }


            /*
             * First, we need to check if any fields or properties have MsgPackID attributes set. If even 1 field has ths attr,
             * then we must check all fields for ignore or member attribs
             */
            bool hasMembers = false;
            foreach (MemberCandidate info in candidates)
            {
                foreach (Attribute attr in info.Attributes)
                {
                    hasMembers = (attr is MessagePackMemberAttribute);
                    if (hasMembers)
                        break;
                }
                if (hasMembers)
                    break;
            }

            foreach (var info in candidates)
            {
                // if the field is to be ignored, continue
                bool ignore = false;

                // try getting an id from the attributes
                // to do that, we need to search all attributes for a MsgPack specific member
                bool hasId = false;
                MessagePackMemberAttribute idAttr = null;
                foreach (var attr in info.Attributes)
                {
                    ignore = ignore || attr is MessagePackIgnoreAttribute;
                    if (attr is MessagePackMemberAttribute)
                    {
                        idAttr = (MessagePackMemberAttribute)attr;
                        hasId = true;
                    }
                }

                // if we have ignore, we skip the field
                if (ignore)
                    continue;
                
                // if no other fields have ids, we use all fields
                // if any fields have id, then all fields must have an id
                if (hasMembers && !hasId)
                    continue;
                
                // Private members count only when they carry an explicit id.
                if (info.IsPrivate && !hasId)
                    continue;


                SerializedClassInfo backend = GetClassBackend(info.MemberType, parents);


                string fieldKey = info.Member.Name;
                // In id mode the key is the numeric id, so the comparison follows id numbers
                // rather than names. Duplicate keys throw in Add.
                if (hasMembers)
                {
                    fieldKey = idAttr.Id.ToString();
                }

                fieldsBackend.Add(fieldKey, backend);
            }

            return fieldsBackend;
        }

        private static List<SerializedClassInfo> DescribeGenerics(Type type, List<Type> parents)
        {
            List<SerializedClassInfo> genericsBackend = new List<SerializedClassInfo>();
            if (type.IsGenericType)
            {
                Type[] generics = type.GetGenericArguments();
                foreach (Type gen in generics)
                {
                    SerializedClassInfo sub = GetClassBackend(gen, parents);
                    genericsBackend.Add(sub);
                }
            }

            return genericsBackend;
        }

        private static List<Type> GetServerObjectListFromFile(string filePath)
        {
            List<Type> classes = new List<Type>();
            
            Assembly asm = null;
            AppDomain domain = AppDomain.CurrentDomain;
            foreach (Assembly assembly in domain.GetAssemblies())
            {
                // Only types from the loaded server-objects assembly are looked up. If it is not
                // loaded, the result is empty and the record has no prefixes.
                if (assembly.GetName().Name == Registry.customerLibName)
                {
                    
                    asm = assembly;
                }
            }

            if (asm == null)
            {
                return classes;
            }

            string[] lines = System.IO.File.ReadAllLines(filePath);
            foreach (string line in lines)
            {
                string name = line.Trim();
                // Names that cannot be resolved give null. IsAssignableFrom(null) is false, so
                // those lines are skipped.
                Type t = asm.GetType(name);

                if (typeof(ServerObject).IsAssignableFrom(t))
                {
                    classes.Add(t);
                }
            }
            
            
            return classes;
        }
    }
}
