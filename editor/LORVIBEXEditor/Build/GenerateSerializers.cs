using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LORVIBEX.ServerObjects;

namespace LORVIBEXEditor.Build
{
    /// <summary>
    /// Writes MessagePackRegisterSerializers.cs: the class Registry.DoWarm calls
    /// (LORVIBEX.Generated.MessagePackRegistration), which makes the serializer of every server object
    /// and every message in their contexts ahead of use.
    /// </summary>
    public static class GenerateSerializers
    {
        /// <summary>
        /// The environment the library is built for: the output folder under net8.0/ and the Storage of
        /// the version.
        /// </summary>
        public const string deployEnv = "server";

        public static string Generate(string path, Dictionary<Type, string> types)
        {
            var body = new StringBuilder();
            body.Append("    public static class ").Append(Registry.registerSerializersClassName).Append("\n    {\n");
            AppendMethod(body, Registry.registerServerObjectSerializersMethodName, types.Keys);
            body.Append("\n");
            AppendMethod(body, Registry.registerSoMessageSerializersMethodName, MessageContextExtensions.orderedMessageTypeList);
            body.Append("    }\n");
            ServerObjectBuildUtil.WriteGeneratedFile(Path.Combine(path, ServerObjectsBuild.messagePackRegisterSerializersFileName),
                Registry.generatedCodeNamespace, body.ToString());
            return deployEnv;
        }

        static void AppendMethod(StringBuilder body, string name, IEnumerable<Type> types)
        {
            body.Append("        public static void ").Append(name).Append("(global::MsgPack.Serialization.SerializationContext context)\n        {\n");
            foreach (var t in types.Where(t => t.IsVisible).OrderBy(t => t.FullName, StringComparer.Ordinal))
            {
                body.Append("            global::MsgPack.Serialization.MessagePackSerializer.Get(typeof(")
                    .Append(ServerObjectBuildUtil.CSharpName(t)).Append("), context);\n");
            }
            body.Append("        }\n");
        }
    }
}
