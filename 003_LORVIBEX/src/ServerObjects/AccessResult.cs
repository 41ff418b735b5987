namespace LORVIBEX.ServerObjects;

/// <summary>
/// Result of the full access check; errorMessage defaults to empty, never null.
/// </summary>
public class AccessResult
{
    public bool success;
    public bool takeServerObject;
    public string errorMessage = "";
}
