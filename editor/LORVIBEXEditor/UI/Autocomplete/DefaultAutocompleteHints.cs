/*
 * Builds autocomplete hints for data paths from the static string members of types marked with
 * DataPaths. When the editor loads, the static constructor scans one assembly once. It computes
 * each marked type's full prefix by walking its enclosing types, then registers AddPaths with
 * AutoComplete as a hint loader. Each time the loader runs, every public static string field or
 * readable property of those types becomes a path made of the prefix plus the member's value. That
 * path is set or linked in the given DataStore according to the member's DataPaths attributes.
 * memberByPath is rebuilt on each run and is read only to report two members that produce the same
 * path.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using LORVIBEX;
using LORVIBEX.ServerObjects;
using LORVIBEX.UI;
using LORVIBEX.UI.AutoComplete;
using LORVIBEXEditor.UI.Autocomplete;
using UnityEditor;
using UnityEngine;

namespace LORVIBEXEditor.UI.Autocomplete {
    [InitializeOnLoad]
    public static class DefaultAutocompleteHints {

        /// <summary>
        /// Filled only by FindTypes in the static constructor, so type prefixes do not change
        /// between hint loads.
        /// </summary>
        static Dictionary<Type, string> TypePrefixMap;
        static Dictionary<string, MemberInfo> memberByPath;

        static DefaultAutocompleteHints() {
            TypePrefixMap = new Dictionary<Type, string>();
            memberByPath = new Dictionary<string, MemberInfo>();
            FindTypes();
            AutoComplete.AddHintLoader(AddPaths);
        }

        static void FindTypes() {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) {
                if (a.GetName().Name == lorvibex.pvt.master_raw.gk.hl.ej()) {
                    foreach (var type in a.GetTypes()) {
                        var dataPath = type.GetCustomAttribute<DataPaths>();
                        if (dataPath != null) {
                            var prefix = dataPath.prefix;
                            // Walks outward through enclosing types, and each marked one with a
                            // non-empty prefix goes in front. For example, outer prefix "a" around
                            // inner prefix "b" gives "a", the hl.V() string, then "b". An empty
                            // inner prefix takes the outer one, and enclosing prefixes that are
                            // empty are skipped.
                            for (var nType = type.DeclaringType; nType != null; nType = nType.DeclaringType) {
                                var np = nType.GetCustomAttribute<DataPaths>();
                                if (np != null) {
                                    if (!string.IsNullOrEmpty(np.prefix) && !string.IsNullOrEmpty(prefix))
                                        prefix = np.prefix + lorvibex.pvt.master_raw.gk.hl.V() + prefix;
                                    else if (!string.IsNullOrEmpty(np.prefix))
                                        prefix = np.prefix;
                                }
                            }
                            TypePrefixMap.Add(type, prefix);
                        }
                    }
                }
            }
        }

        static void AddPaths(DataStore datastoreData) {
            // Cleared so that duplicate detection covers only this run, not paths left from
            // earlier loads.
            memberByPath.Clear();
            foreach (var kv in TypePrefixMap)
                AddPaths(kv.Key, kv.Value, datastoreData);
        }

        static void AddPaths(Type type, string prefix, DataStore datastoreData) {
            var fields = type.GetFields(BindingFlags.Public | BindingFlags.Static);
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Static);
            var names = new Dictionary<MemberInfo, string>();
            foreach (var f in fields) if (f.FieldType == typeof(string)) names.Add(f, f.GetValue(null) as string);
            foreach (var p in properties) if (p.CanRead && p.PropertyType == typeof(string)) names.Add(p, p.GetValue(null) as string);
            foreach (var kv in names) {
                var member = kv.Key;
                var value = kv.Value;
                if (!string.IsNullOrEmpty(prefix)) value = prefix + lorvibex.pvt.master_raw.gk.hl.V() + value;
                // A second member producing the same path is logged but still processed, and it
                // replaces the first one in memberByPath below.
                if (memberByPath.ContainsKey(value)) Debug.LogError(string.Format(lorvibex.pvt.master_raw.gk.hl.eK(), value, member.DeclaringType, member.Name, memberByPath[value].DeclaringType, memberByPath[value].Name));
                var valueField = member.GetCustomAttribute<DataPaths.ValueAttribute>();
                var expandField = member.GetCustomAttribute<DataPaths.ExpandAttribute>();
                var soAliasField = member.GetCustomAttribute<DataPaths.SoAliasAttribute>();
                var linkField = member.GetCustomAttribute<DataPaths.LinkAttribute>();
                var itemField = member.GetCustomAttribute<DataPaths.ItemAttribute>();
                var hideField = member.GetCustomAttribute<DataPaths.HideAttribute>();
                var fieldField = member.GetCustomAttribute<DataPaths.FieldAttribute>();
                // Hidden members write nothing to the store but are still recorded in
                // memberByPath, so they still take part in the duplicate check.
                if (hideField == null) {
                    // Attributes are tested in a fixed order and only the first one present
                    // decides the handling; a member with none is set to the hl.em() value.
                    if (valueField != null) {
                        datastoreData.Set(value, DataStoreAutocomplete.GetDefaultValue(valueField.type));
                    } else if (expandField != null) {
                        var interfaces = new List<Type>(expandField.type.GetInterfaces());
                        // These types fill the store themselves. They are created with
                        // Activator.CreateInstance, so they need a public parameterless
                        // constructor, and a failure is logged without stopping the remaining
                        // members.
                        if (interfaces.Contains(typeof(ISetVariablesInDataStore))) {
                            try {
                                var variablesSetter = Activator.CreateInstance(expandField.type) as ISetVariablesInDataStore;
                                variablesSetter.SetVariables(datastoreData, value);
                            } catch (Exception e) {
                                Debug.LogException(e);
                                Debug.LogError(string.Format(lorvibex.pvt.master_raw.gk.hl.ek(), expandField.type, lorvibex.pvt.master_raw.gk.hl.eL()));
                            }
                        } else {
                            DataStoreAutocomplete.Add(expandField.type, value, datastoreData, expandField.recursiveCollection, expandField.maxDepth);
                        }
                    } else if (soAliasField != null) {
                        // A type that is not a ServerObject is reported as an error, then falls
                        // back to plain DataStoreAutocomplete.Add with no recursive collection and
                        // a maxDepth of -1.
                        if (typeof(ServerObject).IsAssignableFrom(soAliasField.type) == false) {
                            Debug.LogError(lorvibex.pvt.master_raw.gk.hl.el() + soAliasField.type.Name + lorvibex.pvt.master_raw.gk.hl.eM());
                            DataStoreAutocomplete.Add(soAliasField.type, value, datastoreData, false, -1);
                        } else {
                            // Collection types get the hl.eB() string appended to the alias path,
                            // the same suffix that Item links add to their source.
                            var extra = typeof(System.Collections.ICollection).IsAssignableFrom(soAliasField.type) ? lorvibex.pvt.master_raw.gk.hl.eB() : string.Empty;
                            SyncerAutocomplete.Alias(soAliasField.type, value + extra, datastoreData);
                        }
                    } else if (linkField != null) {
                        datastoreData.Link(linkField.source, value);
                    } else if (itemField != null) {
                        datastoreData.Link(itemField.source + lorvibex.pvt.master_raw.gk.hl.eB(), value);
                    } else if (fieldField != null) {
                        datastoreData.Link(fieldField.source, value);
                    } else {
                        datastoreData.Set(value, lorvibex.pvt.master_raw.gk.hl.em());
                    }
                }
                memberByPath[value] = member;
            }
        }
    }
}
