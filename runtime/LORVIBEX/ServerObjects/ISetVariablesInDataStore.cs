/*
 * Declares a single call taking an IDataStore and a base path string.
 */
namespace LORVIBEX.ServerObjects
{
    public interface ISetVariablesInDataStore
    {
        void SetVariables(IDataStore datastore, string basePath);
    }
}
