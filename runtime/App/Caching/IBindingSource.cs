/*
 * Declares a binding from a DottedPath source to a target object and callback MethodInfo, tracking
 * its owning TreeNode, its entries and whether it is dead.
 */
using System.Collections.Generic;
using System.Reflection;
using DataStoreValue = App.Caching.Message;

namespace App.Caching
{
    internal interface IBindingSource
    {
        bool IsDead();

        void Deliver(DataStoreValue value);

        bool Matches(object value);

        DottedPath Source { get; }

        TreeNode Owner { get; set; }

        HashSet<TreeNode.NodeEntry> Entries { get; set; }

        object Target();

        MethodInfo Callback();
    }
}
