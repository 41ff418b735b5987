/*
 * Flattens objects into DataStore paths using reflection. The ServerObject entry point builds a
 * base path from the object's id and its default path attribute. It writes each public field and
 * readable property to a child path, then stores the object itself at the base path with those
 * child names excluded. A member is written as a plain value unless the member or its type carries
 * expand info. In that case it goes through the general expansion, which clears the subtree and
 * then recurses into dictionaries by key and other collections by position, following nested
 * collections only when recursion is requested and the depth budget allows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using App.Text;
using LORVIBEX.ServerObjects;
using LORVIBEX;

namespace App.Caching
{
    static class ObjectPersister
    {
        #region ServerObject expanding
        /// <summary>
        /// Listeners are paused before any write and resumed only after the final Set, so every
        /// member write and the object write happen while notifications are paused.
        /// </summary>
        public static void Expand(ServerObject soObject, DataStore ds)
        {
            DataStore.PauseListeners();

            var type = soObject.GetType();

            var pathAtt = Syncer.GetDefaultPathAttribute(type);

            var soIdString = soObject.Id.ToString();
            // The path attribute turns the id string into the base path under which every member
            // of this object is written.
            var fieldPath = pathAtt.GetPath(soIdString);
            var childrenNames = new List<string>();

            // The object writes its own variables first; unlike the general expansion, reflection
            // over its public members still runs afterwards.
            if(soObject is ISetVariablesInDataStore)
            {
                (soObject as ISetVariablesInDataStore).SetVariables(ds, fieldPath);
            }

            //iterate all public fields and get it's value
            var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
            foreach (var field in fields)
            {
                var value = field.GetValue(soObject);
                var fieldType = field.FieldType;
                Expand(fieldPath, field, fieldType, value, ds);

                //save children name so whe can exclude them to avoid duplicate informations.
                childrenNames.Add(field.Name);
            }

            // GetValue runs each getter, so any side effects or exceptions of a getter happen
            // during expansion.
            var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var property in properties)
            {
                //skip write only properties.
                if (!property.CanRead)
                    continue;

                var value = property.GetValue(soObject);
                var propertyType = property.PropertyType;
                Expand(fieldPath, property, propertyType, value, ds);

                //save children name so whe can exclude them to avoid duplicate informations.
                childrenNames.Add(property.Name);
            }

            //set the original object (ServerObject) in the fieldPath position.
            //This is done to keep the ServerObject reference in the datastore.
            ds.Set(fieldPath, soObject, childrenNames);
            DataStore.ResumeListeners();
        }

        /// <summary>
        /// True only when the type implements the non-generic IDictionary or ICollection; a type
        /// that implements only the generic ICollection&lt;T&gt; does not count.
        /// </summary>
        private static bool IsCollection(Type type)
        {
            var interfaces = type.GetInterfaces();
            var attributes = type.GetCustomAttributes();
            foreach (var interf in interfaces)
            {
                if (interf == typeof(IDictionary) || interf == typeof(ICollection))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves expand settings for one member and writes it below fieldHolder. Ignored members
        /// are skipped here, but the callers still add their names to the children list. Expand
        /// info on the member itself wins over info on its declared type; with neither, collection
        /// stays false and the value is stored as is.
        /// </summary>
        private static void Expand(string fieldHolder, MemberInfo info, Type type, object value, DataStore ds)
        {
            if (ExpandAttributeCache.IsIgnored(info))
            {
                return;
            }

            // Child path is the holder path, the separator string from StringTable.GetString0(),
            // then the member name.
            string fieldPath = fieldHolder + StringTable.GetString0() + info.Name;
            var collection = false;

            bool recursiveCollection;
            int maxDepth;
            if (ExpandAttributeCache.GetExpandInfo(info, out recursiveCollection, out maxDepth))
            {
                collection = true;
            }
            else if (ExpandAttributeCache.GetExpandInfo(type, out recursiveCollection, out maxDepth))
            {
                collection = true;
            }

            Expand(fieldPath, type, value, collection, recursiveCollection, maxDepth, ds);
        }

        /// <summary>
        /// Chooses between full expansion and a single value write; when collection is false the
        /// recursion settings are not used.
        /// </summary>
        private static void Expand(string fieldPath, Type type, object value, bool collection, bool recursiveCollection, int maxDepth, DataStore ds)
        {
            if (collection)
            {
                Expand(fieldPath, type, value, ds, recursiveCollection, maxDepth);
            }
            else
            {
                // Any link registered for this path as an alias is removed before the plain value
                // is set.
                ds.Unlink(fieldPath);
                ds.Set(fieldPath, value);
            }
        }
        #endregion

        #region General object expanding
        /// <summary>
        /// General expansion, also reached from DataStore.ExpandInDataStore. The whole subtree and
        /// the root value are deleted first, so members or elements missing from the new value
        /// leave nothing behind.
        /// </summary>
        public static void Expand(string root, Type type, object value, DataStore ds, bool recursiveCollection, int maxDepth)
        {
            ds.DeleteTree(root);
            ds.Delete(root);

            // A null value leaves the root empty after the deletes above.
            if (value == null)
            {
                return;
            }

            // Objects that write their own variables skip both the collection handling and the
            // reflection below.
            if(value is ISetVariablesInDataStore)
            {
                (value as ISetVariablesInDataStore).SetVariables(ds, root);
                return;
            }

            // IDictionary is tested before ICollection because the non-generic IDictionary also
            // implements ICollection; in the other order a dictionary would be stored by position
            // instead of by key.
            var dict = value as IDictionary;
            if (dict != null)
            {
                ExpandDictionary(root, dict, recursiveCollection, maxDepth, ds);
                return;
            }


            var col = value as ICollection;
            if (col != null)
            {
                ExpandCollection(root, col, recursiveCollection, maxDepth, ds);
                return;
            }

            // Plain object: each public field and readable property becomes a child of root, and
            // nested objects are expanded further only when expand info marks them.
            var childrenNames = new List<string>();

            //iterate all public fields and get it's value
            var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
            foreach (var field in fields)
            {
                var fieldValue = field.GetValue(value);
                var fieldType = field.FieldType;
                Expand(root, field, fieldType, fieldValue, ds);

                //save children name so whe can exclude them to avoid duplicate informations.
                childrenNames.Add(field.Name);
            }

            var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var property in properties)
            {
                if (!property.CanRead)
                    continue;

                var propertyValue = property.GetValue(value);
                var propertyType = property.PropertyType;
                Expand(root, property, propertyType, propertyValue, ds);

                //save children name so whe can exclude them to avoid duplicate informations.
                childrenNames.Add(property.Name);
            }

            //set the original object in the fieldPath position.
            ds.Set(root, value, childrenNames);
        }

        /// <summary>
        /// Writes each entry at path, the separator, then key.ToString(). Keys and values are
        /// copied into parallel arrays, so keys[i] pairs with values[i] only because Keys and
        /// Values list the entries in the same order.
        /// </summary>
        private static void ExpandDictionary(string path, IDictionary dict, bool recursiveCollection, int maxDepth, DataStore ds)
        {
            // Child keys the store reports at this path; each key still present in the dictionary
            // is removed from this set, and the loop after the main one deletes whatever remains.
            var currentFields = ds.Get<HashSet<string>>(path);

            var keys = new object[dict.Count];
            var values = new object[dict.Count];

            dict.Keys.CopyTo(keys, 0);
            dict.Values.CopyTo(values, 0);

            var children = new List<string>();
            for (var i = 0; i < keys.Length; i++)
            {
                var key = keys[i];
                // Null keys are skipped and are not listed as children.
                if (key == null)
                    continue;

                var keyString = key.ToString();
                children.Add(keyString);

                if (string.IsNullOrEmpty(keyString))
                {
                    LORVIBEX.Platform.Instance.logger.Error("Dictionary key is not valid in the datastore: " + path);
                    continue;
                }

                if (currentFields.Contains(keyString))
                    currentFields.Remove(keyString);

                var value = values[i];
                var fieldPath = path + StringTable.GetString0() + keyString;

                // A null value clears the entry's subtree and value, but its key stays in the
                // children list.
                if (value == null)
                {
                    ds.DeleteTree(fieldPath);
                    ds.Delete(fieldPath);
                    continue;
                }

                var type = value.GetType();
                var collection = false;

                bool recursiveCol;
                int maxDep;

                // Depth rule: a type with its own expand info is expanded with that info's depth.
                // Otherwise a nested collection is expanded only when recursion is on and maxDepth
                // is positive or -1. Example: maxDepth 2 gives the nested level 1, the next 0, and
                // at 0 the next level is stored as a plain value. maxDepth -1 gives -2, which is
                // reset to -1, so the limit never runs out.
                if (ExpandAttributeCache.GetExpandInfo(type, out recursiveCol, out maxDep))
                {
                    collection = true;
                }
                else if(IsCollection(type) && recursiveCollection)
                {
                    if(maxDepth > 0 || maxDepth == -1)
                    {
                        collection = true;
                        maxDep = maxDepth-1;
                        if(maxDep == -2)
                        {
                            maxDep = -1;
                        }
                    }
                }

                // The caller's recursiveCollection flag is passed down, not the one read from the
                // type's expand info.
                Expand(fieldPath, type, value, collection, recursiveCollection, maxDep, ds);
            }

            //removes the remaining children, since thet are not present in the collection
            foreach (var key in currentFields)
            {
                var fieldPath = path + StringTable.GetString0() + key;
                ds.DeleteTree(fieldPath);
                ds.Delete(fieldPath);
            }

            //set the original object in the fieldPath position.
            ds.Set(path, dict, children);
        }

        /// <summary>
        /// Works like ExpandDictionary, but children are keyed by enumeration position. Example: a
        /// list of three items writes keys 0, 1 and 2; if the store listed five children before, 3
        /// and 4 remain in currentFields and are deleted after the loop.
        /// </summary>
        private static void ExpandCollection(string path, ICollection col, bool recursiveCollection, int maxDepth, DataStore ds)
        {
            var currentFields = ds.Get<HashSet<string>>(path);

            var counter = 0;
            var children = new List<string>();
            foreach (var value in col)
            {
                var key = counter.ToString();
                counter = counter + 1;
                children.Add(key);

                if (currentFields.Contains(key))
                    currentFields.Remove(key);

                var fieldPath = path + StringTable.GetString0() + key;

                if (value == null)
                {
                    ds.DeleteTree(fieldPath);
                    ds.Delete(fieldPath);
                    continue;
                }

                var type = value.GetType();
                var collection = false;

                bool recursiveCol;
                int maxDep;

                // Same depth rule as in ExpandDictionary.
                if(ExpandAttributeCache.GetExpandInfo(type, out recursiveCol, out maxDep))
                {
                    collection = true;
                }
                else if(IsCollection(type) && recursiveCollection)
                {
                    if(maxDepth > 0 || maxDepth == -1)
                    {
                        collection = true;
                        maxDep = maxDepth-1;
                        if(maxDep == -2)
                        {
                            maxDep = -1;
                        }
                    }
                }

                Expand(fieldPath, type, value, collection, recursiveCollection, maxDep, ds);
            }

            //removes the remaining children, since thet are not present in the collection
            foreach (var key in currentFields)
            {
                var fieldPath = path + StringTable.GetString0() + key;
                ds.DeleteTree(fieldPath);
                ds.Delete(fieldPath);
            }

            //set the original object in the fieldPath position.
            ds.Set(path, col, children);

        }
        #endregion
    }
}
