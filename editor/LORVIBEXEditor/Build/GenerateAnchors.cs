using System.IO;

namespace LORVIBEXEditor.Build
{
    /// <summary>
    /// Writes ServerObjectAssemblyAnchor.cs: a type that names the server-objects assembly.
    /// </summary>
    public static class GenerateAnchors
    {
        public static void Generate(string path)
        {
            ServerObjectBuildUtil.WriteGeneratedFile(Path.Combine(path, ServerObjectsBuild.anchorFilename),
                LORVIBEX.ServerObjects.Registry.generatedCodeNamespace,
                "    public static class ServerObjectAssemblyAnchor\n    {\n    }\n");
        }
    }
}
