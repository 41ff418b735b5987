/*
 * Emits C# source text for the message order in two shapes: a partial class in the generated
 * namespace holding each type's full name as a string, and a class in the global namespace holding
 * typeof expressions. Both loops keep the order of the given list unchanged, because that order is
 * what the readers rebuild as the message order. The finished text goes to
 * ServerObjectBuildUtil.WriteGeneratedFile.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LORVIBEX.ServerObjects;

namespace LORVIBEXEditor.Build
{
    /// <summary>
    /// Writes the message order (MessageList.cs), in the form its reader in Registry expects.
    /// </summary>
    public static class GenerateMessageList
    {
        /// <summary>
        /// GeneratedServerObjectInfo.orderedMessageTypes: full type names (Registry.DoDynamicReadMessageOrder).
        /// </summary>
        public static void GenerateOrderedNameList(List<Type> orderedTypes, string fileName)
        {
            var body = new StringBuilder();
            body.Append("    public static partial class ").Append(Registry.pregeneratedMapsClassName).Append("\n    {\n");
            body.Append("        public static List<string> ").Append(Registry.ORDERED_MESSAGE_TYPES_NAME).Append(" = new List<string>\n        {\n");
            // Each type becomes one quoted line with a trailing comma, so a type named
            // Game.Msgs.Move yields "Game.Msgs.Move",. C# accepts the trailing comma after the
            // last initializer item, so no special case is needed for the end of the list.
            foreach (var t in orderedTypes)
            {
                body.Append("            \"").Append(t.FullName).Append("\",\n");
            }
            body.Append("        };\n    }\n");
            ServerObjectBuildUtil.WriteGeneratedFile(fileName, Registry.generatedCodeNamespace, body.ToString());
        }

        /// <summary>
        /// ServerObjectMessageMap.orderedMessageTypes (no namespace): the types (Registry.DoReadMessageOrder).
        /// </summary>
        public static void GenerateOrderedTypeList(List<Type> orderedTypes, string fileName)
        {
            var body = new StringBuilder();
            body.Append("public static class ").Append(Registry.serverObjectMessageMapClassname).Append("\n{\n");
            body.Append("    public static List<Type> ").Append(Registry.ORDERED_MESSAGE_TYPES_NAME).Append(" = new List<Type>\n    {\n");
            foreach (var t in orderedTypes)
            {
                // The name must compile as a typeof operand. FullName's '+' form for nested types
                // and its backtick form for generic types would not compile there, so the source
                // spelling comes from ServerObjectBuildUtil.CSharpName.
                body.Append("        typeof(").Append(ServerObjectBuildUtil.CSharpName(t)).Append("),\n");
            }
            body.Append("    };\n}\n");
            // A null namespace is passed, so this class is written without a namespace, unlike the
            // name list above.
            ServerObjectBuildUtil.WriteGeneratedFile(fileName, null, body.ToString());
        }
    }
}
