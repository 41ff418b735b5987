using System.Collections.Generic;
using System.Reflection;

namespace App.Caching
{
    /// <summary>
    /// Source of a binding, addressed by a dotted path; Callback is the method invoked on a match.
    /// </summary>
    internal interface IBindingSource
    {
        bool IsActive { get; }

        void Attach(BindingRequest request);

        bool Matches(object value);

        DottedPath Source { get; }

        Binding Owner { get; set; }

        HashSet<Binding.Mark> Entries { get; set; }

        object State { get; }

        MethodInfo Callback { get; }
    }
}
