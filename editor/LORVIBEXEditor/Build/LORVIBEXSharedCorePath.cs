using LORVIBEX.ServerObjects;

namespace LORVIBEXEditor.Build
{
    public static class LORVIBEXSharedCorePath
    {
        /// <summary>
        /// The server-objects library has the name Registry loads.
        /// </summary>
        public const string SO_LIB_ASSEMBLY_NAME = Registry.customerLibName;
    }
}
