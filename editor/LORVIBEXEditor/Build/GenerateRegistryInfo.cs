/*
 * Builds a generated partial class that lists every server object type of the build as a full-name
 * string. The file is written under the generated-code namespace, in the given folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LORVIBEX.ServerObjects;

namespace LORVIBEXEditor.Build
{
    /// <summary>
    /// Writes GeneratedServerObjectInfo.cs: the partial class LORVIBEX.Generated.GeneratedServerObjectInfo
    /// with the server objects of the build (their message order is added by GenerateMessageList).
    /// </summary>
    public static class GenerateRegistryInfo
    {
        public static void Generate(string path, Dictionary<Type, string> types)
        {
            var body = new StringBuilder();
            body.Append("    public static partial class ").Append(Registry.pregeneratedMapsClassName).Append("\n    {\n");
            body.Append("        public static List<string> serverObjectTypes = new List<string>\n        {\n");
            // Only the dictionary keys are used. They are sorted ordinally by FullName, so the
            // emitted list is the same from build to build whatever the dictionary's enumeration
            // order, and culture settings cannot reorder it.
            foreach (var t in types.Keys.OrderBy(t => t.FullName, StringComparer.Ordinal))
            {
                body.Append("            \"").Append(t.FullName).Append("\",\n");
            }
            body.Append("        };\n    }\n");
            // The file name is fixed by ServerObjectsBuild.generateSOInfoFilename, so path names
            // only the target folder.
            ServerObjectBuildUtil.WriteGeneratedFile(Path.Combine(path, ServerObjectsBuild.generateSOInfoFilename),
                Registry.generatedCodeNamespace, body.ToString());
        }
    }
}
