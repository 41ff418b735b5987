namespace LORVIBEX.ServerObjects;

/// <summary>
/// Result of the access check made before authentication; errorMessage defaults to empty.
/// </summary>
public class PreAccessResult
{
    public bool noAuthRequired;
    public bool requiresOwner;
    public string errorMessage = "";
}
