namespace LORVIBEX.ServerObjects;
/// <summary>
/// Storage addressed by string paths; aliases made by Link are removed with Unlink.
/// </summary>
public interface IDataStore
{
    T Get<T>(string path);
    void Set(string path, object value);
    void Link(string source, string alias);
    void Unlink(string alias);
    void Delete(string path);
    void DeleteTree(string path);
    /// <summary>
    /// maxDepth defaults to -1.
    /// </summary>
    void SetAndExpand(string root, object value, bool recursiveCollection = false, int maxDepth = -1);
}
