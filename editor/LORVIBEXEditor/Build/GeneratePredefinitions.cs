using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LORVIBEX.ServerObjects;

namespace LORVIBEXEditor.Build
{
    /// <summary>
    /// Writes Predefinitions.cs into a player build's generated code: a reference to every server
    /// object type, so that code stripping keeps the types Registry creates by reflection.
    /// </summary>
    public static class GeneratePredefinitions
    {
        public const string predefinitionsFileName = "Predefinitions.cs";

        public static void Generate(Dictionary<Type, string> types)
        {
            var body = new StringBuilder();
            body.Append("    public static class Predefinitions\n    {\n");
            body.Append("        public static Type[] serverObjectTypes = new Type[]\n        {\n");
            foreach (var t in types.Keys.Where(t => t.IsVisible).OrderBy(t => t.FullName, StringComparer.Ordinal))
            {
                body.Append("            typeof(").Append(ServerObjectBuildUtil.CSharpName(t)).Append("),\n");
            }
            body.Append("        };\n    }\n");
            ServerObjectBuildUtil.WriteGeneratedFile(Path.Combine(ServerObjectBuildUtil.GeneratedCodeProjectPath, predefinitionsFileName),
                Registry.generatedCodeNamespace, body.ToString());
        }
    }
}
