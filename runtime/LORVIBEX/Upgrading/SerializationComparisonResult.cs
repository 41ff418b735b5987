/*
 * Holds the result of comparing two serialization records as a tree that runs from the whole
 * comparison down to each prefix, each version, and each nested class, generic and field. Compare
 * in CompareSoSerialization builds the tree and passes each node its parent. A mismatch found at
 * any class is pushed upward through SetMismatch, so the version, the prefix entry and the
 * top-level broken set all record it. Readers use HasProblem and HasError for a verdict, and use
 * ToString and GetBrokenMessage for readable text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORVIBEX.ServerObjects;

namespace LORVIBEX.Upgrading
{
    public class SerializationComparisonResult
    {
        /// <summary>
        /// This is true for any broken prefix and also for any detected prefix renumbering, so a
        /// pure renumbering with no field changes still counts as a problem.
        /// </summary>
        public bool HasProblem => brokenPrefixes.Count != 0 || prefixChanges.Count != 0;


        // this checks for actual errors (no problem with new version numbers, these are not errors)
        public bool HasError
        {
            // A broken prefix counts only when its own comparison has an error; an upgrade that
            // was already missing before is a problem, not an error.
            get
            {
                foreach (IdPrefix brokenPrefix in brokenPrefixes)
                {
                    // Each broken prefix can be looked up here because Compare adds every prefix
                    // to registry right after checking it.
                    SerializedInfoComparison comparison = registry[brokenPrefix];
                    if (comparison.HasError)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// This is reached from SerializedInfoComparison.SetMismatch whenever a class under the
        /// prefix mismatches. Compare also adds prefixes whose Problem is true, which covers
        /// missing upgrades that have no class mismatch.
        /// </summary>
        public void SetMismatch(IdPrefix prefix)
        {
            if (!brokenPrefixes.Contains(prefix))
            {
                brokenPrefixes.Add(prefix);
            }
        }

        public override string ToString()
        {
            // This branch runs when every compared prefix is new, for example on a first run
            // against an empty previous record. Two empty sets (0 == 0) also take this branch.
            if (newPrefixes.Count == registry.Count)
            {
                // it's a new file
                if (HasProblem)
                {
                    return $"SerializationComparisonResult for {registry.Count} prefixes. Compared existing prefixes and found issues. Broken Prefixes: {string.Join(", ", brokenPrefixes)}";
                }
                else
                {
                    return $"SerializationComparisonResult for {registry.Count} prefixes. Compared existing prefixes and found no issues.";
                }
            }
            else
            {
                return $"SerializationComparisonResult for {registry.Count} prefixes. {newPrefixes.Count} new prefixes, {removedPrefixes.Count} removed prefixes, {brokenPrefixes.Count} broken prefixes.";
            }
        }

        /// <summary>
        /// There is one entry per prefix in the current record. Prefixes found only in the previous
        /// record go to removedPrefixes and not here.
        /// </summary>
        public Dictionary<IdPrefix, SerializedInfoComparison> registry = new Dictionary<IdPrefix, SerializedInfoComparison>();

        public HashSet<IdPrefix> newPrefixes = new HashSet<IdPrefix>();
        public HashSet<IdPrefix> removedPrefixes = new HashSet<IdPrefix>();
        public HashSet<IdPrefix> brokenPrefixes = new HashSet<IdPrefix>();
        /// <summary>
        /// Maps a removed prefix to a new prefix whose latest class name matches. Compare fills it
        /// with Dictionary.Add, so one removed prefix matching two new prefixes throws
        /// ArgumentException.
        /// </summary>
        public Dictionary<IdPrefix, IdPrefix> prefixChanges = new Dictionary<IdPrefix, IdPrefix>();
    }

    /// <summary>
    /// Compares one prefix across the two records and holds a version comparison for each current
    /// version, plus the sets of new, removed and broken version numbers.
    /// </summary>
    public class SerializedInfoComparison
    {
        public SerializationComparisonResult mainResult;

        public IdPrefix prefix;

        #region Error Checks
        
        /// <summary>
        /// Problem counts any version that is not upgradable now, while HasError counts only
        /// versions that lost upgradability. For example, a new v3 with no migration path
        /// (previouslyUpgradable false) is a Problem but not an error, whereas v1 going from true
        /// to false is both.
        /// </summary>
        public bool Problem => SerializationBreaks || MissingUpgrades() || DecreasingVersionNumber;
        public bool HasError => SerializationBreaks || MissingUpgradeRegressions() || DecreasingVersionNumber;

        public bool SerializationBreaks => brokenVersions.Count != 0;

        public int latestVersion;
        public int prevLatestVersion;
        /// <summary>
        /// For a new prefix, prevLatestVersion stays at its default of 0, so this is false unless
        /// latestVersion is negative. Example: a previous latest of 4 and a current latest of 3
        /// gives true.
        /// </summary>
        public bool DecreasingVersionNumber => latestVersion < prevLatestVersion;

        public bool MissingUpgrades()
        {
            foreach (var pair in versions)
            {
                if (pair.Value.currentlyUpgradable == false)
                {
                    return true;
                }
            }

            return false;
        }

        public bool MissingUpgradeRegressions()
        {
            foreach (var pair in versions)
            {
                if (pair.Value.currentlyUpgradable == false && pair.Value.previouslyUpgradable == true)
                {
                    return true;
                }
            }

            return false;
        }

        public bool UpgradeRegressions()
        {
            foreach (var pair in versions)
            {
                if (pair.Value.currentlyUpgradable == false && pair.Value.previouslyUpgradable == true)
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

        public Dictionary<int, SerializedVersionComparison> versions = new Dictionary<int, SerializedVersionComparison>();

        public HashSet<int> newVersions = new HashSet<int>();

        public HashSet<int> removedVersions = new HashSet<int>();

        /// <summary>
        /// Version numbers with at least one class mismatch, filled by SetMismatch. A version
        /// appears once however many of its classes break.
        /// </summary>
        public HashSet<int> brokenVersions = new HashSet<int>();

        public SerializedInfoComparison(SerializationComparisonResult mainResult)
        {
            this.mainResult = mainResult;
        }

        /// <summary>
        /// Records the version and forwards the prefix to the overall result, so one class mismatch
        /// marks both levels at once.
        /// </summary>
        public void SetMismatch(int version)
        {
            if (!brokenVersions.Contains(version))
            {
                brokenVersions.Add(version);
            }

            mainResult.SetMismatch(prefix);
        }

        public override string ToString()
        {
            List<string> strInfo = new List<string>();
            strInfo.Add(prefix.ToString());

            string versionStr;
            // Requires versions to contain latestVersion; otherwise the dictionary lookup throws
            // KeyNotFoundException.
            string latestClass = versions[latestVersion].classComparison.curClassInfo.typeName;
            // Example: previous 4 and current 3 print with a bar, previous 2 and current 3 print
            // with an arrow, and equal numbers print only the latest.
            if (DecreasingVersionNumber)
            {
                versionStr = $"Prev Latest {prevLatestVersion} | Latest: {latestVersion} ({latestClass})";
            }
            else if (latestVersion != prevLatestVersion)
            {
                versionStr = $"Prev Latest {prevLatestVersion} -> Latest: {latestVersion} ({latestClass})";
            }
            else
            {
                versionStr = $"Latest: {latestVersion} ({latestClass})";
            }

            strInfo.Add(versionStr);


            if (MissingUpgrades())
            {
                string upInfoStr;
                string probType = "New upgrading issues";

                // The heading switches to regressions when at least one version lost
                // upgradability, but the list below still names every version that is not
                // upgradable now.
                if (MissingUpgradeRegressions())
                {
                    probType = "Missing upgrading regressions";
                }

                upInfoStr = probType + ": ";


                List<string> missingUpgrades = new List<string>();
                foreach (var pair in versions)
                {
                    int version = pair.Key;
                    SerializedVersionComparison versionComparison = pair.Value;
                    if (versionComparison.currentlyUpgradable == false)
                    {
                        missingUpgrades.Add($"    Missing upgrade for v{version} {versionComparison.classComparison.curClassInfo.typeName} (Was upgradable: {versionComparison.previouslyUpgradable})");
                    }
                }

                upInfoStr += string.Join("; ", missingUpgrades);
                
                strInfo.Add(upInfoStr);
            }

            if (SerializationBreaks)
            {
                List<string> breaks = new List<string>();

                // A class is added to incompatibleClasses on every SetMismatch call, so a class
                // with several removed fields yields its message once per call.
                foreach (var breakVersion in brokenVersions)
                {
                    SerializedVersionComparison versionComp = versions[breakVersion];
                    foreach (var incompatibleClass in versionComp.incompatibleClasses)
                    {
                        breaks.Add(incompatibleClass.GetBrokenMessage());
                    }
                }

                strInfo.Add("Comparison Issues:\n" + string.Join("; ", breaks));
            }

            return string.Join("\n", strInfo);
        }
    }

    public class SerializedVersionComparison
    {
        public SerializedInfoComparison parent;
        public IdPrefix prefix;
        public int version;
        public ComparisonResult result;
        public SerializedClassComparison classComparison;
        public List<SerializedClassComparison> incompatibleClasses = new List<SerializedClassComparison>();
        public bool currentlyUpgradable;
        /// <summary>
        /// Defaults to false so that a new version without upgrades reads as a new issue rather than
        /// a regression.
        /// </summary>
        public bool previouslyUpgradable = false;

        public SerializedVersionComparison(SerializedInfoComparison parent)
        {
            this.parent = parent;
        }

        public void SetMismatch(SerializedClassComparison problemClass)
        {
            result = ComparisonResult.MISMATCH;
            incompatibleClasses.Add(problemClass);

            // this is used for looking at an entire set of a prefix's versions; so there is an overarching error
            parent.SetMismatch(version);
        }

        public override string ToString()
        {
            return $"SerializedVersionComparison {prefix} v{version} Result {result}";
        }
    }

    /// <summary>
    /// One node of the class comparison tree. Its result is NEW when there was no previous form;
    /// otherwise it is EQUAL until SetMismatch sets MISMATCH.
    /// </summary>
    public class SerializedClassComparison
    {
        public SerializedVersionComparison version;


        /// <summary>
        /// Null for the top-level class of a version. Nested field and generic comparisons point to
        /// the class that contains them.
        /// </summary>
        public SerializedClassComparison parent;

        /// <summary>
        /// A dotted route from the top-level type name: a field named count under Foo gives
        /// "Foo.count", and an int generic argument gives "Foo.System.Int32&gt;".
        /// </summary>
        public string path;
        public ComparisonResult result;
        public SerializedClassInfo curClassInfo;
        public List<SerializedClassComparison> generics = new List<SerializedClassComparison>();
        public Dictionary<string, SerializedClassComparison> fields = new Dictionary<string, SerializedClassComparison>();
        public List<string> newFields = new List<string>();
        public List<string> removedFields = new List<string>();
        public List<ChangedField> changedFields = new List<ChangedField>();

        public List<string> removedEnumValues = new List<string>();

        public SerializedClassComparison(SerializedClassComparison parent, SerializedVersionComparison version)
        {
            this.parent = parent;
            this.version = version;
        }

        /// <summary>
        /// Only this node's own result changes; ancestor class nodes keep theirs, while the
        /// version, prefix and overall result are all marked.
        /// </summary>
        public void SetMismatch()
        {
            result = ComparisonResult.MISMATCH;
            version.SetMismatch(this);
        }

        // this is designed to give a general message and provide conclusion.
        public override string ToString()
        {
            return $"SerializedClassComparison {curClassInfo.typeName} ({result}) with {generics.Count} generics and {fields.Count} fields.";
        }

        /// <summary>
        /// This is for creating complex, but easy to read error messages for devs
        /// </summary>
        /// <returns></returns>
        public string GetBrokenMessage()
        {
            // Picks one message by priority: removed and changed fields together, then removed
            // fields, then changed fields, then removed enum values.
            string output;

            List<string> changedStr = new List<string>();
            foreach (var changedField in changedFields)
            {
                changedStr.Add(changedField.fieldName + ": " + changedField.prevFieldType + " -> " + changedField.curFieldType);
            }
            
            if (removedFields.Count > 0 && changedFields.Count > 0)
            {
                output = path + " Removed: " + string.Join("; ", removedFields) + " Changed: " + string.Join("; ", changedStr);
            }
            else if (removedFields.Count > 0)
            {
                output = path + " Removed: " + string.Join("; ", removedFields);
            }
            else if (changedFields.Count > 0)
            {
                output = path + " Changed: " + string.Join("; ", changedStr);
            }
            else if (removedEnumValues.Count > 0)
            {
                output = path + " Removed Enum Values: " + string.Join("; ", removedEnumValues);
            }
            else
            {
                // This is reached by mismatches that have no named detail, such as a changed
                // generic count or a switch between an enum and a non-enum type.
                output = path + " Unknown";
            }

            return output;
        }
    }

    // Some helper classes to provide better detail and a developer for looking through debugging
    public class ChangedField
    {
        /// <summary>
        /// The field key as recorded, which is the member name or, for types that use MessagePack
        /// ids, the id as text. The two type fields hold Type.ToString names.
        /// </summary>
        public string fieldName;
        public string prevFieldType;
        public string curFieldType;

        public override string ToString()
        {
            return fieldName + ": " + prevFieldType + " -> " + curFieldType;
        }
    }
}
