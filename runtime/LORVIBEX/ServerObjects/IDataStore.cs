using System.Linq;

namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// Path-keyed store; Link makes an alias path refer to a source path until Unlink removes the
    /// alias.
    /// </summary>
    public interface IDataStore
    {
        /// <summary>
        /// Gets a value from a path.
        /// If the path is a number or a string we hope we can cast it to prop (T).
        /// If the path ends in a : in this mode T = Complex, so we return a complex prop.
        /// </summary>
        T Get<T>(string path);

        void Set(string path, object value);

        void Link(string source, string alias);

        void Unlink(string alias);

        void Delete(string path);
        /// <summary>
        /// DeleteTree also covers the entries below the path, whereas Delete addresses the one
        /// path.
        /// </summary>
        void DeleteTree(string path);

        /// <summary>
        /// A maxDepth of -1 means no depth limit; collections are expanded only when
        /// recursiveCollection is true.
        /// </summary>
        void SetAndExpand(string root, object value, bool recursiveCollection = false, int maxDepth = -1);
    }
}
