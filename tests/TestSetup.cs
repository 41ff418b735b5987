// The runtime keeps process-wide state (Registry, DataStore.Instance, syncers, the engine's frame loop): tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LORVIBEX.Tests
{
    /// <summary>The files the tests start from.</summary>
    static class TestFiles
    {
        /// <summary>The repository, found from this source file's path as compiled.</summary>
        public static string RepoRoot([System.Runtime.CompilerServices.CallerFilePath] string thisFile = "") =>
            System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(thisFile));

        public static void CopyTree(string from, string to)
        {
            foreach (var file in System.IO.Directory.GetFiles(from, "*", System.IO.SearchOption.AllDirectories))
            {
                var target = System.IO.Path.Combine(to, file.Substring(from.Length + 1));
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                System.IO.File.Copy(file, target, true);
            }
        }
    }
}
