namespace LORVIBEXEditor.AwsTypes
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Text.RegularExpressions;
    using System.Xml;
    using UnityEditor;
    using UnityEngine;

    /// <summary>
    /// Script to transfer from one project to another. This will look at all assets of a specific kind and get the name.
    ///  Then it will save the guid and local identifier in a file. This can be used to map assets by names in the user project.
    /// </summary>
    public static class TransferScripts
    {
        /// <summary>
        /// Information about assets from a project to understand what asset names map to which guid and assets.
        /// </summary>
        [System.Serializable]
        public class ProjectTransferInfo
        {
            public Dictionary<string, AssetTransferInfo> namesToGuids = new Dictionary<string, AssetTransferInfo>();

            public Dictionary<string, string> guidToNames = new Dictionary<string, string>();
        }

        /// <summary>
        /// Transfer information for a single unity asset.
        /// </summary>
        [System.Serializable]
        public class AssetTransferInfo
        {
            /// <summary>
            /// The local id in the serialized file for this asset.
            /// </summary>
            public long fileId;

            /// <summary>
            /// The guid for the asset.
            /// </summary>
            public string guid;

            /// <summary>
            /// The name property of the asset.
            /// </summary>
            public string name;
        }

        /// <summary>
        /// Iterates over all the scripts in the project and records the guid and local file id of each by name.
        /// </summary>
        /// <returns>The asset transfer information for each script in the project.</returns>
        public static ProjectTransferInfo GatherAssetTransferInfo()
        {
            ProjectTransferInfo transferInfo = new ProjectTransferInfo();
            string[] allAssetPaths = AssetDatabase.GetAllAssetPaths();

            foreach (var asset in allAssetPaths)
            {
                var assetType = AssetDatabase.GetMainAssetTypeAtPath(asset);
                // Scenes are skipped before loading, so their contents are never loaded here.
                if (assetType == typeof(SceneAsset))
                {
                    continue;
                }

                // Only project and package assets are kept; other paths from GetAllAssetPaths are
                // ignored.
                if (!asset.StartsWith("Assets/") && !asset.StartsWith("Packages/"))
                {
                    continue;
                }

                // Loads every sub-asset at the path, so scripts that are not the main asset are
                // also seen.
                var allAssets = AssetDatabase.LoadAllAssetsAtPath(asset);
                foreach (var a in allAssets)
                {
                    // Skip anything that is not a script.
                    if (a as MonoScript == null)
                    {
                        continue;
                    }

                    // https://docs.unity3d.com/ScriptReference/AssetDatabase.TryGetGUIDAndLocalFileIdentifier.html
                    string guid;
                    long localId;
                    if (!AssetDatabase.TryGetGUIDAndLocalFileIdentifier(a, out guid, out localId))
                    {
                        // Only main assets should give us these values, so skip if we fail..
                        continue;
                    }

                    // See if we already have an asset with this name.
                    if (!transferInfo.namesToGuids.ContainsKey(a.name))
                    {
                        transferInfo.namesToGuids[a.name] = new AssetTransferInfo() { guid = guid, fileId = localId, name = a.name };
                    }
                    else
                    {
                        // Make sure this is not a duplicate, and not name clash (guid should be different).
                        if (transferInfo.namesToGuids[a.name].guid != guid)
                        {
                            Debug.LogError($"Duplicate asset names in project: {a.name} in {asset}");
                        }
                    }

                    // Written for every script, including name clashes, so several guids can map
                    // to the same name.
                    transferInfo.guidToNames[guid] = a.name;
                }
            }

            return transferInfo;
        }

        /// <summary>
        /// Converts a unity file to have new guid/fileId's based on the passed in transfer info.
        /// </summary>
        /// <param name="filename">The file to convert.</param>
        /// <param name="originalTransferInfo">Transfer information for the original file.</param>
        /// <param name="destinationTransferInfo">Transfer information for the project doing the actual conversion.</param>
        public static void ConvertFile(string filename, ProjectTransferInfo originalTransferInfo, ProjectTransferInfo destinationTransferInfo)
        {
            // Read the lines.
            List<string> lines = new List<string>();
            var objectLines = File.ReadAllLines(filename);

            // Matches Unity YAML references such as {fileID: 11500000, guid: abc123, type: 3};
            // fileID may be negative, and type must be a single digit.
            Regex exp = new Regex(@"\{fileID: (-?\d+), guid: ([a-f0-9]+), type: [0-9]\}", RegexOptions.Compiled);

            foreach (var line in objectLines)
            {
                string modifiedLine = line;

                // Unmatched references and guids unknown to either project are left as they are.
                foreach (Match match in exp.Matches(line))
                {
                    var groups = match.Groups;
                    var fileID = groups[1].Value;
                    var guid = groups[2].Value;

                    // See if we have an asset with this guid.
                    if (originalTransferInfo.guidToNames.ContainsKey(guid))
                    {
                        var name = originalTransferInfo.guidToNames[guid];

                        // See if we have this asset name in the destination project.
                        if (destinationTransferInfo.namesToGuids.ContainsKey(name))
                        {
                            var replacementAssetInfo = destinationTransferInfo.namesToGuids[name];
                            var replacementGuid = replacementAssetInfo.guid;
                            var replacementLocalId = replacementAssetInfo.fileId;

                            Debug.Log($"Found asset from replacement file: {guid}={fileID} -> {replacementGuid}={replacementLocalId}");

                            // Now replace these values with the destination transfer information.
                            // Only this reference is rewritten, so the same digits elsewhere in the line stay.
                            modifiedLine = modifiedLine.Replace(match.Value, match.Value.Replace("guid: " + guid, "guid: " + replacementGuid).Replace("fileID: " + fileID + ",", "fileID: " + replacementLocalId + ","));
                        }
                    }
                }

                lines.Add(modifiedLine);
            }

            // The file is overwritten in place with no backup. If reading or any earlier step
            // throws, the file is left untouched.
            File.WriteAllLines(filename, lines);
        }

        /// <summary>
        /// Saves transfer info to a physical file.
        /// </summary>
        /// <param name="filename">The name of the file to save the transfer info to.</param>
        /// <param name="transferInfo">The transfer information to save.</param>
        public static void SaveTransferInfoFile(string filename, ProjectTransferInfo transferInfo)
        {
            // FileMode.Create truncates an existing file. The stream is not in a using block, so
            // an exception while writing skips Close.
            var outputFile = new FileStream(filename, FileMode.Create);

            DataContractSerializer serializer = new DataContractSerializer(typeof(ProjectTransferInfo));
            serializer.WriteObject(outputFile, transferInfo);

            outputFile.Close();
        }

        /// <summary>
        /// Reads the serialized transfer information from a physical file.
        /// </summary>
        /// <param name="filename">The filename of the serialized transfer info to load.</param>
        /// <returns>The project transfer information stored in the file.</returns>
        public static ProjectTransferInfo ReadTransferInfoFile(string filename)
        {
            ProjectTransferInfo transferInfo = null;

            using (FileStream fs = new FileStream(filename, FileMode.Open))
            {
                // Default quotas limit string and array sizes, so very large transfer files may
                // fail to read.
                using (XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(fs, new XmlDictionaryReaderQuotas()))
                {
                    DataContractSerializer serializer = new DataContractSerializer(typeof(ProjectTransferInfo));
                    // verifyObjectName is true, so the root element must match ProjectTransferInfo
                    // or reading throws.
                    transferInfo = (ProjectTransferInfo)serializer.ReadObject(reader, true);
                }
            }

            return transferInfo;
        }
    }
}
