/*
 * Declares a query-to-path resolver for props, exposing a path complexity, prop maps and symbols,
 * with plain, replaced and two debug path forms.
 */
using System.Collections.Generic;

namespace LORVIBEX.UI
{
    public interface IPropAutoComplete
    {
        PropProvider.Complexity PathType { get; }

        string Simple { get; }

        PropProvider.PropMap[] Propmap { get; }

        ICollection<string> Symbols { get; }

        string GetPath(string query);

        string GetReplacedPath(string query);

        string GetSimpleDebugPath(string query);

        string GetFullDebugPath(string query);
    }
}
