/*
 * Fills a DataStore with default entries built by reflection from the shape of a type, so path
 * autocomplete has keys to offer. The public Add walks public instance fields and readable
 * properties and writes a default value at each member path. Members or types marked ExpandData
 * are recursed into instead, and collections and dictionaries get one child entry under ".-" that
 * stands for any element. DataStoreIgnore skips a member, and MAX_DEPTH ends recursion whatever
 * the attributes say.
 */
using LORVIBEX;
using LORVIBEX.Data;
using LORVIBEX.ServerObjects;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace LORVIBEXEditor.UI
{
using UnityEditor;

/// <summary>
/// Any script that needs the Datastore to have usable contents outside of play mode, the script
///   needs to have the attribute [InitializeOnLoad]. This does not seem to be something that can
///   be inherited.
///
///   [InitializeOnLoad]
///   public class MessageDisplayAutocomplete
///   {
///       static MessageDisplayAutocomplete() ..
///   }
/// </summary>
[InitializeOnLoad]
public class DataStoreAutocomplete
{
    private static Dictionary<Type, string> variableTypes = new Dictionary<Type, string>();

    static DataStoreAutocomplete()
    {
        AutoComplete.OnLoadPropMapProvider += OnDatabaseInitialized;
    }

    private static void OnDatabaseInitialized()
    {
        variableTypes.Clear();
    }

    private class ListenHelper
    {
        public DataStore datastore;
        private string memberPath;
        private string prefix;

        public ListenHelper(string path, string prefix, DataStore datastore)
        {
            this.datastore = datastore;
            this.prefix = prefix;
            this.memberPath = path;

            // Listen for the first time only!
            datastore.AddListener(prefix, Listener, true);
        }

        /// <summary>
        /// Only ids[0] is used, and nothing is linked while the prefix has no elements; for prefix
        /// "A" and first id "7", "A.7" is linked to memberPath.
        /// </summary>
        public void Listener()
        {
            var ids = datastore.GetElementIds(prefix);
            if (ids.Length > 0)
            {
                var id = ids[0];
                datastore.Link(prefix + "." + id, memberPath);
            }
        }
    }


    /// <summary>
    /// The private Add counts depth from 0, so levels 0 to 30 are filled and a call at depth 31
    /// returns without writing anything.
    /// </summary>
    public const int MAX_DEPTH = 30;

    
    /// <summary>
    /// maxRecursiveDepth -1 means unlimited. Independently, the hard cap of MAX_DEPTH
    /// levels stops cyclic types.
    /// </summary>
    public static void Add(Type type, string path, DataStore datastore, bool recursiveCollection = false, int maxRecursiveDepth = -1)
    {
        Add(type, path, datastore, 0, recursiveCollection, maxRecursiveDepth);
    }

    /// <summary>
    /// depth counts every nesting level for the MAX_DEPTH cap, while maxRecursiveDepth only limits
    /// how many nested collections are expanded when recursiveCollection is set.
    /// </summary>
    private static void Add(Type type, string path, DataStore datastore, int depth, bool recursiveCollection, int maxRecursiveDepth)
    {
        if (depth > MAX_DEPTH)
        {
            return;
        }

        HashSet<Type> interfaces = new HashSet<Type>(type.GetInterfaces());
        var isDictionary = interfaces.Contains(typeof(IDictionary));
        var isCollection = interfaces.Contains(typeof(ICollection));

        // This is checked before the collection branch because a type such as Dictionary<,> also
        // implements ICollection and would otherwise be handled as a flat collection.
        if (isDictionary)
        {
            // key must always be string
            var types = type.GetGenericArguments();
            if (types.Length == 2)
            {
                if (isExpandDataAttrib(types[1], recursiveCollection, maxRecursiveDepth))
                {
                    // Each nested collection level uses one unit of the budget: starting at 2 the
                    // checks see 2, then 1, then 0, where expansion stops and a default is
                    // written. -1 minus 1 gives -2, which is reset so that unlimited stays -1.
                    var nextMaxRecursiveDepth = maxRecursiveDepth - 1;
                    if (nextMaxRecursiveDepth == -2) // -1 == infinte
                    {
                        nextMaxRecursiveDepth = -1;
                    }

                    Add(types[1], path + ".-", datastore, depth + 1, recursiveCollection, nextMaxRecursiveDepth);
                }
                else
                {
                    datastore.Set(path + ".-", GetDefaultValue(types[1]));
                }
            }
            // The container also gets an entry of its own, so its path is offered alongside its
            // ".-" child.
            datastore.Set(path, GetDefaultValue(type));

            return;
        }

        if (isCollection)
        {
            Type elementType = null;

            // Arrays report their element type directly, while other collections need exactly one
            // generic argument; a non-generic collection therefore gets only its own path and no
            // ".-" entry.
            if (type.IsArray)
            {
                elementType = type.GetElementType();
            }
            else
            {
                var types = type.GetGenericArguments();
                if (types.Length == 1)
                {
                    elementType = types[0];
                }
            }

            if (elementType != null)
            {
                if (isExpandDataAttrib(elementType, recursiveCollection, maxRecursiveDepth))
                {
                    var nextMaxRecursiveDepth = maxRecursiveDepth - 1; 
                    if (nextMaxRecursiveDepth == -2) // -1 == infinte
                    {
                        nextMaxRecursiveDepth = -1;
                    }

                    Add(elementType, path + ".-", datastore, depth + 1, recursiveCollection, nextMaxRecursiveDepth);
                }
                else
                {
                    datastore.Set(path + ".-", GetDefaultValue(elementType));
                }
            }

            datastore.Set(path, GetDefaultValue(type));

            return;
        }

        // Only non-collection types reach this point, and each member sits one level deeper, so
        // the cap also bounds plain member nesting.
        foreach (var member in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            var t = member.FieldType;
            var p = path + "." + member.Name;

            Add(member, t, p, datastore, depth + 1);
        }

        foreach (var member in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            var t = member.PropertyType;
            if (member.CanRead)
            {
                var p = path + "." + member.Name;
                Add(member, t, p, datastore, depth + 1);
            }
        }
    }

    /// <summary>
    /// Strings map to "". Otherwise a parameterless instance is tried and any construction failure
    /// is swallowed. A null result, or one whose ToString is empty, gives an
    /// AutocompletePlaceholder holding the type's short Name, as for an interface type; int gives
    /// 0.
    /// </summary>
    public static object GetDefaultValue(Type type)
    {
        if (type == typeof(string))
        {
            return "";
        }
        object v = null;
        try
        {
            v = Activator.CreateInstance(type);
        }
        catch
        {
        }


        if (v is null || string.IsNullOrEmpty(v.ToString()))
        {
            return new AutocompletePlaceholder(type.Name);
        }

        return v;
    }

    /// <summary>
    /// Handles one field or property. Ignored members write nothing, and without ExpandData on the
    /// member or its type, the member becomes a single leaf holding its type's default.
    /// </summary>
    private static void Add(MemberInfo member, Type type, string path, DataStore datastore, int depth)
    {

        if (isIgnoreAttrib(member))
        {
            return;
        }

        bool recursiveCollection = GetExpandDataSettings(member, out var maxDepth);

        // Passing false means a collection type alone never triggers expansion here; only an
        // attribute does. The member's attribute also supplies recursiveCollection and maxDepth,
        // which are false and 0 when it is absent.
        bool expand = isExpandDataAttrib(member) || isExpandDataAttrib(type, false, 0);

        if (expand)
        {
            Add(type, path, datastore, depth, recursiveCollection, maxDepth);
            return;
        }

        datastore.Set(path, GetDefaultValue(type));
    }


    private static bool isExpandDataAttrib(MemberInfo member)
    {
        return isExpandDataAttrib(member.GetCustomAttributes());
    }

    /// <summary>
    /// With interfaceRequired true, which is how recursiveCollection reaches this method, a
    /// dictionary or collection type counts as expandable while maxDepth is positive or -1. An
    /// ExpandData attribute on the type counts either way.
    /// </summary>
    private static bool isExpandDataAttrib(Type type, bool interfaceRequired, int maxDepth)
    {
        var attribs = type.GetCustomAttributes();
        var result = isExpandDataAttrib(attribs);

        if (result)
        {
            return true;
        }

        HashSet<Type> interfaces = new HashSet<Type>(type.GetInterfaces());
        var isDictionary = interfaces.Contains(typeof(IDictionary));
        var isCollection = interfaces.Contains(typeof(ICollection));


        if ((isDictionary || isCollection) && interfaceRequired)
        {
            if (maxDepth > 0 || maxDepth == -1)
            {
                return true;
            }
        }

        return false;
    }

    private static bool isIgnoreAttrib(MemberInfo member)
    {
        var attribs = member.GetCustomAttributes();
        foreach (var attrib in attribs)
        {
            if (attrib is DataStoreIgnoreAttribute)
            {
                return true;
            }
        }
        return false;
    }

    private static bool isExpandDataAttrib(IEnumerable<Attribute> memberAttributes)
    {
        foreach (var attrib in memberAttributes)
        {
            if (attrib is ExpandDataAttribute)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the settings of the first ExpandData attribute found; with none, maxDepth stays 0
    /// and false is returned.
    /// </summary>
    private static bool GetExpandDataSettings(MemberInfo member, out int maxDepth)
    {
        maxDepth = 0;
        var attribs = member.GetCustomAttributes();
        foreach (var attrib in attribs)
        {
            if (attrib is ExpandDataAttribute)
            {
                var expandDataAttrib = attrib as ExpandDataAttribute;
                maxDepth = expandDataAttrib.maxDepth;
                return expandDataAttrib.recursiveCollection;
            }
        }
        return false;
    }
}

/// <summary>
/// Stored where no real default value exists; converting it to string gives the type name, and a
/// null placeholder converts to null.
/// </summary>
public class AutocompletePlaceholder
{
    private string typeName;

    public AutocompletePlaceholder(string typeName)
    {
        this.typeName = typeName;
    }

    public static implicit operator string(AutocompletePlaceholder placeholder)
    {
        return placeholder == null ? null : placeholder.typeName;
    }
}
}
