using System.IO;

namespace LORVIBEXEditor.Build
{
    /// <summary>
    /// The generated server-objects project (Temp/LORVIBEXCustomerLib/LORVIBEXServerObjects.csproj):
    /// the tokens of its template and the layout of the copy made without Unity (skipDotNetBuild).
    /// </summary>
    public static class SoModelChecker
    {
        public const string RelativeProjRelativeAssetsDirToken = "$(LorvibexAssetsDir)";
        public const string RelativeProjTargetDirToken = "$(LorvibexTargetDir)";
        public const string RelativeProjCompileItemPathToken = "$(LorvibexServerObjectsSources)";
        public const string RelativeUnitySOCompilationItemPathToken = "$(LorvibexGeneratedSources)";
        public const string RelativeProjSharedCoreLibPathToken = "$(LorvibexSharedCore)";

        /// <summary>
        /// An MSBuild error line; its presence fails the build even when dotnet exits with 0.
        /// </summary>
        public const string MsBuildErrorToken = ": error ";

        public static string ProjectPath => Path.Combine(ServerObjectsBuild.workingDirectory, ServerObjectsBuild.projectFileName);

        /// <summary>
        /// The Assets folder as seen from the project's folder.
        /// </summary>
        public const string RelativeProjRelativeAssetsDir = "../../Assets";

        /// <summary>
        /// The output folder under net8.0/ (see GenerateSerializers.deployEnv).
        /// </summary>
        public const string OutputSubfolder = GenerateSerializers.deployEnv;

        // The copy made without Unity, inside the working directory; paths in the project are relative to it.
        public const string ServerObjectsSrcPattern = "src/*.cs";
        public const string SharedCoreLibFileName = ServerObjectsBuild.lorvibexCoreLib + ".dll";
        public static string WorkingDirectoryPrefix => ServerObjectsBuild.workingDirectory + "/";
        public static string ServerObjectsSrcPath => Path.Combine(ServerObjectsBuild.workingDirectory, "src");
        public static string GeneratedWithoutUnitySourcesPath => Path.Combine(ServerObjectsSrcPath, ServerObjectBuildUtil.GeneratedFolderName);
        public const string GeneratedWithoutUnityServerObjectsPattern = "src/" + ServerObjectBuildUtil.GeneratedFolderName + "/*.cs";
    }
}
