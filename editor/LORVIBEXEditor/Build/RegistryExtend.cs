namespace LORVIBEXEditor.Build
{
    /// <summary>
    /// The editor's side of Registry: the server-objects folder (under Assets) of the build in progress.
    /// </summary>
    public static class RegistryExtend
    {
        public static string serverObjectsFolder;
    }
}
