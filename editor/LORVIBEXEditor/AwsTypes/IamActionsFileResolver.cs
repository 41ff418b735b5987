namespace LORVIBEXEditor.AwsTypes
{
    using System.IO;
    using UnityEditor;

    /// <summary>
    /// Locates and reads the IAM actions index file in the project.
    /// </summary>
    public static class IamActionsFileResolver
    {
        private static string GetIamActionsFilePath()
        {
            // FindAssets matches by search term, so results can include other names; only a path
            // ending in the exact file name is accepted, and the first such match wins.
            foreach (var guid in AssetDatabase.FindAssets("IamActionsIndex t:TextAsset"))
            {
                var path = AssetDatabase.GUIDToAssetPath(guid);
                if (path.EndsWith("IamActionsIndex.txt", System.StringComparison.OrdinalIgnoreCase))
                {
                    return path;
                }
            }

            // Reaching here means no match, so callers get FileNotFoundException rather than a
            // null path.
            throw new FileNotFoundException("Unable to find resource for IamActions - did you delete it?");
        }

        /// <summary>
        /// Reads the IAM action file in to text
        /// </summary>
        /// <returns>IAM actions contents as Json file.</returns>
        /// <exception cref="IOException">Failed to open or read the IAM actions file.</exception>
        public static string ReadJson()
        {
            string path = GetIamActionsFilePath();
            try
            {
                return File.ReadAllText(path);
            }
            catch (System.Exception ex)
            {
                // Any read failure is rewrapped as IOException, keeping the path and the inner
                // exception.
                throw new IOException("Failed to read data from file at: " + path + " -> " + ex.Message, ex);
            }
        }
    }
}
