namespace LORVIBEX.ServerObjects;
/// <summary>
/// Lets an object write its own values into a data store below basePath.
/// </summary>
public interface ISetVariablesInDataStore
{
    void SetVariables(IDataStore datastore, string basePath);
}
