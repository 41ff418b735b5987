using System;
using LORVIBEX.ServerObjects;

namespace LORVIBEX.Upgrading
{
    /// <summary>
    /// Compares two serialization records and builds a tree of results: prefix, then version, then
    /// class, then field. Breaks found deep in the tree are pushed upward through SetMismatch, so a
    /// prefix can become broken during the recursive calls.
    /// </summary>
    public class CompareSoSerialization
    {
        /// <summary>
        /// A null previous record is treated as empty, so every current prefix is reported as new.
        /// The current record must not be null.
        /// </summary>
        public static SerializationComparisonResult Compare(SoSerializationInfo previousBackend, SoSerializationInfo currentBackend)
        {
            if(previousBackend == null)
                previousBackend = new SoSerializationInfo();
            
            SerializationComparisonResult result = new SerializationComparisonResult();
            foreach (var pair in currentBackend.registry)
            {
                IdPrefix prefix = pair.Key;
                ServerObjectSerializationInfo currentSoInfo = pair.Value;
                
                
                SerializedInfoComparison prefixComparison;
                if (previousBackend.registry.ContainsKey(prefix))
                {
                    // Since the prefix existed in both, we need to compare the object types
                    ServerObjectSerializationInfo prevSoInfo = previousBackend.registry[prefix];
                    // This call may already add the prefix to brokenPrefixes through SetMismatch,
                    // which is why the later check skips duplicates.
                    prefixComparison = CheckForSoBreaks(prefix, prevSoInfo, currentSoInfo, result);
                }
                else
                {
                    prefixComparison = CheckForSoBreaks(prefix, null, currentSoInfo, result);
                    result.newPrefixes.Add(prefix);
                }
                
                // Dictionary.Add throws on a duplicate key, but registry keys are unique, so each
                // prefix is added once.
                result.registry.Add(prefix, prefixComparison);

                // Problem also covers missing upgrades and a falling latest version, which never
                // go through SetMismatch. They are added here.
                if (prefixComparison.Problem && !result.brokenPrefixes.Contains(prefix))
                {
                    result.brokenPrefixes.Add(prefix);
                }
            }

            // Removed prefixes have no comparison entry in registry, so the report lists them only
            // by prefix.
            foreach (var pair in previousBackend.registry)
            {
                IdPrefix prevPrefix = pair.Key;


                // if the prev prefix does not exist in the current (new) backend, then it was a removed
                if (!currentBackend.registry.ContainsKey(prevPrefix))
                {
                    result.removedPrefixes.Add(prevPrefix);
                }
            }
            
            // here we need to see if the prefix number changed. this is the pair case:
            /*
             * removedPrefix A, new prefix B where A->B is the change.
             *
             * if a new prefix and a removed prefix have the same latest class, then the prefix number changed,
             * and we will note that the prefix number changed in the registry. 
             */
            foreach (var removedPrefix in result.removedPrefixes)
            {
                // LatestClassName throws if the latest version has no entry in versions. That can
                // happen when the latest type was not in the source list.
                string removedClassName = previousBackend.registry[removedPrefix].LatestClassName;
                
                foreach (var newPrefix in result.newPrefixes)
                {
                    string newClassName = currentBackend.registry[newPrefix].LatestClassName;
                    // Every new prefix whose latest class name matches is treated as a
                    // renumbering. prefixChanges.Add throws if a second new prefix matches the
                    // same removed prefix.
                    if (removedClassName == newClassName)
                    {
                        result.prefixChanges.Add(removedPrefix, newPrefix);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Compares every version of one prefix. prevSoInfo is null for a new prefix, so every
        /// version is new and prevLatestVersion stays 0.
        /// </summary>
        private static SerializedInfoComparison CheckForSoBreaks(IdPrefix prefix, ServerObjectSerializationInfo prevSoInfo,
            ServerObjectSerializationInfo currSoInfo, SerializationComparisonResult mainResult)
        {
            SerializedInfoComparison prefixResult = new SerializedInfoComparison(mainResult);
            prefixResult.prefix = prefix;

            // With the default prevLatestVersion of 0, DecreasingVersionNumber can only be true
            // when a previous record existed, or when latest_version is negative.
            prefixResult.latestVersion = currSoInfo.latest_version;
            if (prevSoInfo != null)
            {
                prefixResult.prevLatestVersion = prevSoInfo.latest_version;
            }

            foreach (var versionPair in currSoInfo.versions)
            {
                int currVersion = versionPair.Key;
                ServerObjectVersionInfo currVersionInfo = versionPair.Value;
                
                SerializedVersionComparison version;
                if (prevSoInfo != null && prevSoInfo.versions.ContainsKey(versionPair.Key))
                {

                    ServerObjectVersionInfo prevVersionInfo = prevSoInfo.versions[versionPair.Key];
                    version = CheckForSoBreaks(prefix, currVersion, prevVersionInfo, currVersionInfo, prefixResult);

                }
                else
                {
                    version = CheckForSoBreaks(prefix, currVersion, null, currVersionInfo, prefixResult);
                    // New versions still run through the class comparison, but they come back
                    // marked NEW and are never broken.
                    prefixResult.newVersions.Add(currVersion);
                }
                
                prefixResult.versions.Add(currVersion, version);
            }

            // if we have a previous version, check for removed versions
            if (prevSoInfo != null)
            {
                // Removed versions are recorded here but do not make the prefix a problem.
                foreach (var versionPair in prevSoInfo.versions)
                {
                    int prevVersion = versionPair.Key;
                    if (!currSoInfo.versions.ContainsKey(prevVersion))
                    {
                        prefixResult.removedVersions.Add(prevVersion);
                    }
                }
            }
            
            return prefixResult;
        }
        

        /// <summary>
        /// Compares one version's top-level class. Upgradability is copied over, and
        /// previouslyUpgradable keeps its default of false when there is no previous version.
        /// </summary>
        private static SerializedVersionComparison CheckForSoBreaks(IdPrefix prefix, int version,
            ServerObjectVersionInfo prev, ServerObjectVersionInfo curr, SerializedInfoComparison parent)
        {
            SerializedVersionComparison versionResult = new SerializedVersionComparison(parent);
            versionResult.prefix = prefix;
            versionResult.version = version;
            // Starts as EQUAL and is changed only by SetMismatch on a class below it.
            versionResult.result = ComparisonResult.EQUAL;

            if (prev != null)
            {
                versionResult.previouslyUpgradable = prev.upgradable;
            }

            versionResult.currentlyUpgradable = curr.upgradable;
            // The root class gets a null parent. Its path starts as the current type name.
            versionResult.classComparison = CheckForSoBreaks(curr.classInfo.typeName, 
                prev != null ? prev.classInfo : null, 
                curr.classInfo, null, versionResult);

            return versionResult;
        }


        
        /// <summary>
        /// Compares a class record with its previous form, recursing into generics and fields.
        /// prevClassInfo is null when there was no previous form, and the result is then NEW without
        /// recursing.
        /// </summary>
        private static SerializedClassComparison CheckForSoBreaks(string path, 
            SerializedClassInfo prevClassInfo, SerializedClassInfo curClassInfo, 
            SerializedClassComparison parent, SerializedVersionComparison version)
        {
            SerializedClassComparison classResult = new SerializedClassComparison(parent, version);
            classResult.path = path;

            classResult.result = ComparisonResult.NEW;
            classResult.curClassInfo = curClassInfo; // record what the class info looked like

            if (prevClassInfo == null) // there was no previous class info
            {
                return classResult;
            }
            else
            {
                classResult.result = ComparisonResult.EQUAL;
            }

            // A changed generic count, for example List<T> becoming Dictionary<K,V>, is a break.
            // Generics are compared by position only when the counts match.
            if (prevClassInfo.generics.Count != curClassInfo.generics.Count)
            {
                classResult.SetMismatch();
            }
            else
            {
                for (int g = 0; g < prevClassInfo.generics.Count; g++)
                {
                    SerializedClassInfo prevGenericInfo = prevClassInfo.generics[g];
                    SerializedClassInfo curGenericInfo = curClassInfo.generics[g];
                    
                    // The path gets "." + name + ">", for example "Foo.System.Int32>", so a
                    // generic argument can be told apart from a field.
                    SerializedClassComparison genericComparison = CheckForSoBreaks(path + "." + curGenericInfo.typeName  + ">", prevGenericInfo, curGenericInfo, classResult, version);
                    classResult.generics.Add(genericComparison);
                }
            }

            // An enum becoming a non-enum, or the reverse, is a break. Between two enums, only a
            // removed value is a break; added values are allowed.
            if (prevClassInfo.isEnum || curClassInfo.isEnum)
            {
                if (prevClassInfo.isEnum && curClassInfo.isEnum)
                {
                    foreach (var val in prevClassInfo.enumValues)
                    {
                        if (!curClassInfo.enumValues.Contains(val))
                        {
                            classResult.removedEnumValues.Add(val);
                            classResult.SetMismatch();
                        }
                    }
                }
                else
                {
                    classResult.SetMismatch();
                }
            }


            // check all old fields against all new fields for errors
            foreach (var pair in prevClassInfo.fields)
            {
                string prevFieldName = pair.Key;
                SerializedClassInfo prevFieldInfo = pair.Value;
                
                
                if (!curClassInfo.fields.ContainsKey(prevFieldName))
                {
                    classResult.SetMismatch();
                    classResult.removedFields.Add(prevFieldName);
                }
                else
                {
                    SerializedClassInfo curFieldInfo = curClassInfo.fields[prevFieldName];
                    bool isTypeChange = false;
                    
                    // if there are no generics or fields, this is considered a basic type
                    // i.e. int, string, float, etc.
                    if (IsBasicType(prevFieldInfo) || IsBasicType(curFieldInfo))
                    {
                        // both types are basic, so compare the typenames
                        if (IsBasicType(prevFieldInfo) && IsBasicType(curFieldInfo))
                        {
                            // just compare the typename
                            if (prevFieldInfo.typeName != curFieldInfo.typeName)
                            {
                                isTypeChange = true;
                            }
                        }
                        else
                        {
                            // if one is a basic type, and the other isn't
                            isTypeChange = true;
                        }
                    }
                    else
                    {
                        // both types are complex, so compare them recursively
                        classResult.fields.Add(prevFieldName,
                            CheckForSoBreaks(path + "." + prevFieldName, prevFieldInfo, curFieldInfo, classResult, version));

                        // now do a post check on the recursive call to check if the result was a mismatch, but it
                        // also had a type change.
                        if (classResult.fields[prevFieldName].result == ComparisonResult.MISMATCH &&
                            prevFieldInfo.typeName != curFieldInfo.typeName)
                        {
                            isTypeChange = true;
                        }
                    }

                    // we need to handle the type changes here, so that they are consistent across both basic and complex types
                    if (isTypeChange)
                    {
                        // set the class result to the mismatch set.
                        classResult.SetMismatch();
                        ChangedField changedField = new ChangedField();
                        changedField.fieldName = prevFieldName;
                        changedField.curFieldType = curFieldInfo.typeName;
                        changedField.prevFieldType = prevFieldInfo.typeName;
                        classResult.changedFields.Add(changedField);
                    }
                }
            }

            /*
             * Now go through all the new fields to find new fields, so we can count the new added fields
             */
            foreach (var o in curClassInfo.fields)
            {
                var fieldName = o.Key;
                var curFieldInfo = o.Value;
                
                if (!prevClassInfo.fields.ContainsKey(fieldName))
                {
                    classResult.newFields.Add(fieldName);
                    // load the new fields into the comparison data

                    classResult.fields.Add(fieldName, 
                        CheckForSoBreaks(path + "." + fieldName, 
                            null, curFieldInfo, classResult, version));
                }
            }

            return classResult;
        }

        /// <summary>
        /// Enums and types with fields or generic arguments are treated as complex. Everything else
        /// is compared by name only.
        /// </summary>
        private static bool IsBasicType(SerializedClassInfo info)
        {
            return info.generics.Count == 0 && info.fields.Count == 0 && !info.isEnum;
        }
    }
}
