/*
 * Keeps a tree of named nodes, where each node holds values, child nodes and links, each keyed by
 * one path segment, and resolves paths against that tree. ResolveNode and ResolveChild walk a path
 * one segment at a time, and GetLocalValue then looks up the last segment in the values of the
 * node reached; at every step a link stored under a segment wins over a child or value and sends
 * resolution on to another node and path. A binding is owned by the node it was added at, but it
 * is registered on the binding set of the value it resolves to, or on the first link crossed at
 * the final segment, and it records the (node, key) entries its path passed through. AddLink and
 * RemoveLink use those entries to detach the bindings whose resolution changes, alter the link and
 * reattach them. The removal methods prune nodes left with no values, children or links, cascading
 * toward the root.
 */
using System;
using System.Collections;
using System.Text;
using System.Collections.Generic;
using System.Reflection;
using App.Text;
using PathSegment = App.Caching.TextSpan;
using DataStoreValue = App.Caching.Message;
using BindingSet = App.Caching.EventBus;
using NodeLink = App.Caching.BusLink;

namespace App.Caching
{
    /// <summary>
    /// A key's value does not live on the node of the same name: the value for key k sits in the
    /// parent's values under k, while a child node under k holds k's tags and any deeper entries,
    /// so one key can have both.
    /// </summary>
    internal class TreeNode
    {
        private string name;

        public string Name
        {
            get { return name; }
            private set { name = value; }
        }

        /// <summary>
        /// Builds a segment that spans the whole name, so it matches the key the parent stores this
        /// node under (ResolveChild names new nodes after that segment).
        /// </summary>
        public PathSegment Key
        {
            get { return new PathSegment(this.Name, 0, this.Name.Length); }
        }

        private TreeNode parent;

        public TreeNode Parent
        {
            get { return parent; }
            private set { parent = value; }
        }

        private Dictionary<PathSegment, TreeNode> children = new Dictionary<PathSegment, TreeNode>();

        private Dictionary<PathSegment, DataStoreValue> values = new Dictionary<PathSegment, DataStoreValue>();

        /// <summary>
        /// Links take precedence over a child or value with the same key in both ResolveChild and
        /// GetLocalValue, and AddLink removes a value with the same key when it installs a link.
        /// </summary>
        private Dictionary<PathSegment, NodeLink> links = new Dictionary<PathSegment, NodeLink>();

        /// <summary>
        /// Bindings added at this node; the list only records ownership, while the registration
        /// that delivers notifications lives in a value's or link's binding set.
        /// </summary>
        private List<IBindingSource> bindings = new List<IBindingSource>();

        /// <summary>
        /// SetValue assigns the caller's list object itself here, so later changes to that list
        /// show up in these tags.
        /// </summary>
        private List<string> tags = new List<string>();

        public TreeNode(string name, TreeNode parent)
        {
            this.Name = name;
            this.Parent = parent;
        }

        /// <summary>
        /// Walks the first count segments from this node, following links and creating missing
        /// children when create is set, and returns null as soon as a step fails. When entries is
        /// given it records a (node, segment) pair before each step and one more for the segment at
        /// index count; for segments a, b, c with count 2 it records (this, a), (node a, b) and
        /// (node b, c). Because of that last pair, count must be below the segment count whenever
        /// entries is passed, and a failed walk still leaves the pairs it tried.
        /// </summary>
        public TreeNode ResolveNode(DottedPath path, int count, bool create, List<NodeLink> visitedLinks, HashSet<NodeEntry> entries)
        {
            TreeNode node = this;
            for (int i = 0; i < count; i++)
            {
                PathSegment segment = path.GetSegment(i);
                TreeNode child;
                if (entries != null)
                {
                    NodeEntry entry = new NodeEntry(node, segment.ToString());
                    entries.Add(entry);
                }
                child = node.ResolveChild(segment, create, visitedLinks);
                if (child == null)
                {
                    return null;
                }
                node = child;
            }
            if (entries != null)
            {
                NodeEntry lastEntry = new NodeEntry(node, path.GetSegment(count).ToString());
                entries.Add(lastEntry);
            }
            return node;
        }

        /// <summary>
        /// Walks plain children only, never following links or creating nodes, from segment
        /// CurrentIndex + 1 up to but not including end, and returns null at the first missing
        /// child.
        /// </summary>
        public TreeNode FindNode(DottedPath path, int start, int end)
        {
            TreeNode node = this;
            for (int i = path.CurrentIndex + 1; i < end; i++)
            {
                if (node.children.ContainsKey(path.GetSegment(i)))
                {
                    node = node.children[path.GetSegment(i)];
                }
                else
                {
                    return null;
                }
            }
            return node;
        }

        /// <summary>
        /// Resolves one segment: a link under it is followed by resolving the link's whole stored
        /// path from the link's node; otherwise an existing child is returned, or a new one is
        /// created when create is set.
        /// </summary>
        private TreeNode ResolveChild(PathSegment segment, bool create, List<NodeLink> visitedLinks)
        {
            if (links.ContainsKey(segment))
            {
                NodeLink link = links[segment];
                // IsResolving marks a link that is being followed right now, so meeting it again
                // means the links form a cycle; this is reported as an exception rather than
                // recursing without end.
                if (link.IsResolving)
                {
                    throw new StackOverflowException(StringTable.GetString227());
                }
                link.IsResolving = true;
                // The finally block clears the mark even when resolution throws, so a later lookup
                // through this link is not taken for a cycle.
                try
                {
                    // Entries are not recorded inside the link's target, and visitedLinks is not
                    // extended here; only GetLocalValue adds links, at a final segment.
                    TreeNode target = link.Node.ResolveNode(link.Path, link.Path.SegmentCount, create, visitedLinks, null);
                    return target;
                }
                finally
                {
                    link.IsResolving = false;
                }
            }
            if (children.ContainsKey(segment))
            {
                return children[segment];
            }
            if (create)
            {
                children.Add(segment, new TreeNode(segment.ToString(), this));
                return children[segment];
            }
            return null;
        }

        /// <summary>
        /// Resolves all but the last segment to a node, then asks that node for the last segment;
        /// for segments a, b, c the value is read from node b's values under c.
        /// </summary>
        public DataStoreValue GetValue(DottedPath path, bool create, List<NodeLink> visitedLinks = null, HashSet<TreeNode.NodeEntry> entries = null)
        {
            TreeNode node = this.ResolveNode(path, path.SegmentCount - 1, create, visitedLinks, entries);
            if (node == null)
            {
                // A DataStoreValue that is not stored anywhere, so changes made to it are not kept
                // in the tree.
                return new DataStoreValue();
            }
            PathSegment last = path.GetSegment(path.SegmentCount - 1);
            return node.GetLocalValue(last, create, visitedLinks);
        }

        /// <summary>
        /// Same lookup order as ResolveChild, but for values: a link under the segment first, then
        /// a stored value, then a new stored value when create is set.
        /// </summary>
        private DataStoreValue GetLocalValue(PathSegment segment, bool create, List<NodeLink> visitedLinks)
        {
            if (links.ContainsKey(segment))
            {
                NodeLink link = links[segment];
                if (link.IsResolving)
                {
                    throw new StackOverflowException(StringTable.GetString227());
                }
                link.IsResolving = true;
                if (visitedLinks != null)
                {
                    // visitedLinks collects the links crossed at final segments in the order they
                    // are followed, so index 0 is the outermost link under the requested key;
                    // AttachBinding, DetachBinding, Unbind and AddLink use that link's binding set
                    // rather than the target value's.
                    visitedLinks.Add(link);
                }
                try
                {
                    // The link's target is resolved with the same create flag, so creating through
                    // a link creates the nodes and value at the target.
                    DataStoreValue linked = link.Node.GetValue(link.Path, create, visitedLinks);
                    return linked;
                }
                finally
                {
                    link.IsResolving = false;
                }
            }
            if (values.ContainsKey(segment))
            {
                return values[segment];
            }
            if (create)
            {
                DataStoreValue created = new DataStoreValue();
                values.Add(segment, created);
                return created;
            }
            return new DataStoreValue();
        }

        public DataStoreValue ReadValue(DottedPath path)
        {
            return this.GetValue(path, false);
        }

        /// <summary>
        /// Creates the value if needed, then handles tags on the node at the full path. A child
        /// node is created only when newTags has items, null clears any existing tags, and any
        /// non-null list, even an empty one, replaces them. The value is set last.
        /// </summary>
        public void SetValue(DottedPath path, object value, List<string> newTags)
        {
            DataStoreValue request = this.GetValue(path, true);
            bool hasTags = newTags != null ? newTags.Count > 0 : false;
            TreeNode node = this.ResolveNode(path, path.SegmentCount, hasTags, null, null);
            if (node != null && newTags == null)
            {
                node.tags.Clear();
            }
            else if (node != null)
            {
                node.tags = newTags;
            }
            request.SetValue(value);
        }

        /// <summary>
        /// The owner is the node reached by the segments up to CurrentIndex + 1, created if
        /// missing. Owner must be set before AttachBinding, which resolves binding.Source from
        /// binding.Owner.
        /// </summary>
        public void AddBinding(DottedPath path, IBindingSource binding, bool notify)
        {
            TreeNode node = this.ResolveNode(path, path.CurrentIndex + 1, true, null, null);
            node.bindings.Add(binding);
            binding.Owner = node;
            this.AttachBinding(binding, notify);
        }

        /// <summary>
        /// Looks only at the Bindings of the value GetValue returns; binding sets held by links are
        /// not consulted.
        /// </summary>
        public bool HasBinding(DottedPath path, object value)
        {
            return this.GetValue(path, false).Bindings.Contains(value);
        }

        /// <summary>
        /// Looks for the binding matching target in the set AttachBinding would have used (the
        /// first crossed link, otherwise the value), removes it from that set and from its owner's
        /// list, then tidies every node the lookup passed through.
        /// </summary>
        public void Unbind(DottedPath path, object target)
        {
            List<NodeLink> visitedLinks = new List<NodeLink>();
            HashSet<NodeEntry> entries = new HashSet<NodeEntry>();
            DataStoreValue request = this.GetValue(path, false, visitedLinks, entries);
            IBindingSource binding;
            if (visitedLinks.Count > 0)
            {
                binding = visitedLinks[0].Bindings.Find(target);
            }
            else
            {
                binding = request.Bindings.Find(target);
            }
            if (binding != null)
            {
                this.DetachBinding(binding);
                binding.Owner.bindings.Remove(binding);
            }
            // Emptiness is checked for every visited node first and the nodes are unhooked
            // afterwards; RemoveChild also removes ancestors that become empty, so removal can
            // reach past the recorded entries.
            List<TreeNode> emptyNodes = new List<TreeNode>();
            foreach (NodeEntry entry in entries)
            {
                TreeNode node = entry.Node;
                // PruneEmpty only drops empty values and empty direct children, one level deep,
                // and that can leave the node itself empty.
                node.PruneEmpty();
                if (node.Parent != null && node.IsEmpty)
                {
                    emptyNodes.Add(node);
                }
            }
            foreach (TreeNode emptyNode in emptyNodes)
            {
                emptyNode.Parent.RemoveChild(emptyNode.Key);
            }
        }

        /// <summary>
        /// Nothing is created; for a missing path the notification goes to a value that is not
        /// stored anywhere.
        /// </summary>
        public void NotifyAt(DottedPath path)
        {
            this.GetValue(path, false).Notify();
        }

        /// <summary>
        /// Finds the node in two steps: ResolveNode, following links, up to CurrentIndex + 1, then
        /// FindNode through plain children down to the parent of the last segment. Under the last
        /// key it clears a stored value, a link is removed with notification and pruning, and a
        /// child node only has its tags cleared and stays in place.
        /// </summary>
        public void RemoveValue(DottedPath path)
        {
            TreeNode node = this.ResolveNode(path, path.CurrentIndex + 1, false, null, null)?.FindNode(path, path.CurrentIndex + 1, path.SegmentCount - 1);
            if (node == null)
            {
                return;
            }
            PathSegment last = path.Last;
            if (node.values.ContainsKey(last))
            {
                DataStoreValue request = node.values[last];
                request.Clear();
                // If IsEmpty is still false after Clear, the value stays stored and nothing is
                // pruned.
                if (request.IsEmpty)
                {
                    node.values.Remove(last);
                    node.PruneEmpty();
                    if (node.Parent != null && node.IsEmpty)
                    {
                        node.Parent.RemoveChild(node.Key);
                    }
                }
            }
            if (node.links.ContainsKey(last))
            {
                NodeLink link = node.links[last];
                // RemoveLink resolves link.LinkPath starting from this node, not from the node
                // that holds the link.
                this.RemoveLink(link.LinkPath, true, true);
            }
            if (node.children.ContainsKey(last))
            {
                node.children[last].tags.Clear();
            }
        }

        /// <summary>
        /// Uses the same two-step lookup as RemoveValue but to the full segment count, so it
        /// reaches the node for the last segment itself, then clears that node's whole subtree.
        /// </summary>
        public void PruneAt(DottedPath path)
        {
            TreeNode node = this.ResolveNode(path, path.CurrentIndex + 1, false, null, null)?.FindNode(path, path.CurrentIndex + 1, path.SegmentCount);
            if (node == null)
            {
                return;
            }
            node.Prune();
        }

        /// <summary>
        /// Clears this subtree depth first without recursion. It steps into the first child not yet
        /// visited; at a node with no such child it clears values, removes links, detaches the node
        /// if empty, marks it visited and climbs back to the parent. Tags are cleared only on this
        /// node, not on its descendants.
        /// </summary>
        public void Prune()
        {
            tags.Clear();
            TreeNode node = this;
            HashSet<TreeNode> visited = new HashSet<TreeNode>();
            // Example: with this → a → b, the loop steps to a, then to b; b is cleared and
            // detached, then a, whose children are now gone, is cleared and detached; back at
            // this, nothing is left to enter and the loop ends. The visited set stops non-empty
            // children, which stay attached, from being entered again.
            while (true)
            {
                bool descended = false;
                // The foreach is left with break before any dictionary changes, so the removals
                // below never disturb this enumeration.
                foreach (KeyValuePair<PathSegment, TreeNode> child in node.children)
                {
                    if (!visited.Contains(child.Value))
                    {
                        node = child.Value;
                        descended = true;
                        break;
                    }
                }
                if (!descended)
                {
                    // Keys are gathered first because a dictionary cannot be changed while it is
                    // being enumerated; a value is dropped only if it reports IsEmpty after Clear.
                    List<PathSegment> emptyKeys = new List<PathSegment>();
                    foreach (KeyValuePair<PathSegment, DataStoreValue> entry in node.values)
                    {
                        entry.Value.Clear();
                        if (entry.Value.IsEmpty)
                        {
                            emptyKeys.Add(entry.Key);
                        }
                    }
                    foreach (PathSegment key in emptyKeys)
                    {
                        node.values.Remove(key);
                    }
                    // Links are copied out first because RemoveLink deletes from node.links.
                    // RemoveLink runs with notify on and prune off, and a link that still carries
                    // bindings leaves a new value under its key, so the node may not end up empty.
                    List<NodeLink> nodeLinks = new List<NodeLink>();
                    foreach (KeyValuePair<PathSegment, NodeLink> entry in node.links)
                    {
                        nodeLinks.Add(entry.Value);
                    }
                    foreach (NodeLink link in nodeLinks)
                    {
                        this.RemoveLink(link.LinkPath, true, false);
                    }
                    // The starting node is never detached inside the loop; the check after the
                    // loop handles it, so RemoveChild can cascade to its ancestors.
                    if (node == this)
                    {
                        break;
                    }
                    TreeNode up = node.Parent;
                    if (node.IsEmpty)
                    {
                        // A descendant is detached directly rather than through RemoveChild, so no
                        // upward cascade runs from inside the subtree.
                        node.Parent.children.Remove(node.Key);
                        node.Parent = null;
                    }
                    visited.Add(node);
                    node = up;
                    if (node == null)
                    {
                        break;
                    }
                }
            }
            if (this.Parent != null && this.IsEmpty)
            {
                this.Parent.RemoveChild(this.Key);
            }
        }

        /// <summary>
        /// Installs at linkPath a link that resolves to target. The owner node (all but the last
        /// segment) is created, any link already under the key is removed first without
        /// notification, and the new link keeps the node reached by the segments up to CurrentIndex
        /// + 1 together with the rest of target as its path.
        /// </summary>
        public void AddLink(DottedPath target, DottedPath linkPath)
        {
            HashSet<NodeEntry> entries = new HashSet<NodeEntry>();
            TreeNode owner = this.ResolveNode(linkPath, linkPath.SegmentCount - 1, true, null, entries);
            PathSegment key = linkPath.GetSegment(linkPath.SegmentCount - 1);
            if (owner.links.ContainsKey(key))
            {
                this.RemoveLink(linkPath, false, false);
            }
            TreeNode targetNode = this.ResolveNode(target, target.CurrentIndex + 1, true, null, null);
            DottedPath remainder = target.Remainder();
            NodeLink link = new NodeLink(targetNode, remainder, linkPath);
            List<NodeLink> visitedLinks = new List<NodeLink>();
            // Creating the target value makes sure it exists; the new link is registered on the
            // first link crossed at the target's last segment, or else on the value itself, the
            // same place AttachBinding registers bindings.
            DataStoreValue targetRequest = this.GetValue(target, true, visitedLinks);
            if (visitedLinks.Count > 0)
            {
                visitedLinks[0].Bindings.AddLink(link);
            }
            else
            {
                targetRequest.Bindings.AddLink(link);
            }
            // Bindings on the nodes along linkPath whose recorded entries include this (owner,
            // key) pair resolved through the slot the link now takes over.
            NodeEntry linkEntry = new NodeEntry(owner, key.ToString());
            List<IBindingSource> affected = new List<IBindingSource>();
            foreach (NodeEntry entry in entries)
            {
                foreach (IBindingSource binding in entry.Node.bindings)
                {
                    if (binding.Entries.Contains(linkEntry))
                    {
                        affected.Add(binding);
                    }
                }
            }
            // They are detached before the link is added, because DetachBinding resolves each
            // Source again and would otherwise follow the new link and miss the set the binding
            // sits in.
            foreach (IBindingSource binding in affected)
            {
                this.DetachBinding(binding);
            }
            owner.links.Add(key, link);
            // A value already under the key is replaced by the link, and its bindings move onto
            // the link's set so they are not lost.
            if (owner.values.ContainsKey(key))
            {
                DataStoreValue previous = owner.values[key];
                link.Bindings.Merge(previous.Bindings);
                owner.values.Remove(key);
            }
            // Reattaching resolves each Source again, now through the link, records fresh entries
            // and notifies.
            foreach (IBindingSource binding in affected)
            {
                this.AttachBinding(binding, true);
            }
            link.Bindings.Apply(targetRequest);
        }

        /// <summary>
        /// Reverses AddLink and returns without any change when the owner node or the link under
        /// the last key does not exist.
        /// </summary>
        public void RemoveLink(DottedPath linkPath, bool notify = true, bool prune = true)
        {
            List<NodeLink> visitedLinks = new List<NodeLink>();
            DataStoreValue request = this.GetValue(linkPath, false, visitedLinks);
            HashSet<NodeEntry> entries = new HashSet<NodeEntry>();
            TreeNode owner = this.ResolveNode(linkPath, linkPath.SegmentCount - 1, false, null, entries);
            PathSegment key = linkPath.GetSegment(linkPath.SegmentCount - 1);
            if (owner == null || !owner.links.ContainsKey(key))
            {
                return;
            }
            NodeLink link = owner.links[key];
            NodeEntry linkEntry = new NodeEntry(owner, key.ToString());
            entries.Add(linkEntry);
            // visitedLinks[0] is the link being removed, because its key is the last segment of
            // linkPath; a second entry means the target was itself reached through a link, and the
            // removed link is registered on that link's set.
            if (visitedLinks.Count > 1)
            {
                visitedLinks[1].Bindings.RemoveLink(link);
            }
            else
            {
                request.Bindings.RemoveLink(link);
            }
            List<IBindingSource> affected = new List<IBindingSource>();
            foreach (NodeEntry entry in entries)
            {
                foreach (IBindingSource binding in entry.Node.bindings)
                {
                    if (binding.Entries.Contains(linkEntry))
                    {
                        affected.Add(binding);
                    }
                }
            }
            foreach (IBindingSource binding in affected)
            {
                this.DetachBinding(binding);
            }
            owner.RemoveLinkEntry(key);
            // Bindings still on the link move to a newly created plain value under the same key,
            // so listeners on this path survive the link's removal.
            if (!link.Bindings.IsEmpty())
            {
                DataStoreValue restored = owner.GetValue(new DottedPath(key), true);
                restored.Bindings.Merge(link.Bindings);
                if (notify)
                {
                    restored.Notify();
                }
            }
            // Reattached once the link is gone, these bindings now resolve to the plain value or
            // child under the key.
            foreach (IBindingSource binding in affected)
            {
                this.AttachBinding(binding, notify);
            }
            // With prune set, an owner left empty is unhooked, and RemoveChild cascades upward;
            // Prune passes false because it detaches nodes itself.
            if (prune && owner.Parent != null && owner.IsEmpty)
            {
                owner.Parent.RemoveChild(owner.Key);
            }
        }

        /// <summary>
        /// Tags on the node at the full path come first. Otherwise a stored enumerable value, a
        /// string included since string implements IEnumerable, is converted to a string array
        /// through As, and anything else gives an empty array.
        /// </summary>
        public string[] GetTags(DottedPath path)
        {
            TreeNode node = this.ResolveNode(path, path.SegmentCount, false, null, null);
            if (node != null && node.tags.Count != 0)
            {
                return node.tags.ToArray();
            }
            DataStoreValue request = this.GetValue(path, false);
            if (request.Value is IEnumerable)
            {
                return request.As<string[]>();
            }
            return new string[0];
        }

        /// <summary>
        /// Lists each key found in children, links or values once, even when it appears in more
        /// than one of them.
        /// </summary>
        public LORVIBEX.Data.NodeInfo[] DescribeChildren()
        {
            HashSet<PathSegment> keys = new HashSet<PathSegment>();
            foreach (KeyValuePair<PathSegment, TreeNode> entry in children)
            {
                if (!keys.Contains(entry.Key))
                {
                    keys.Add(entry.Key);
                }
            }
            foreach (KeyValuePair<PathSegment, NodeLink> entry in links)
            {
                if (!keys.Contains(entry.Key))
                {
                    keys.Add(entry.Key);
                }
            }
            foreach (KeyValuePair<PathSegment, DataStoreValue> entry in values)
            {
                if (!keys.Contains(entry.Key))
                {
                    keys.Add(entry.Key);
                }
            }
            LORVIBEX.Data.NodeInfo[] result = new LORVIBEX.Data.NodeInfo[keys.Count];
            int index = 0;
            // The prefix is built by prepending each ancestor's name and the GetString0 string
            // while walking up; the root, which has no parent, adds no name, unlike Path, which
            // includes it.
            string prefix = StringTable.GetString38();
            TreeNode node = this;
            while (node.Parent != null)
            {
                prefix = node.Name + StringTable.GetString0() + prefix;
                node = node.Parent;
            }
            foreach (PathSegment key in keys)
            {
                result[index++] = this.DescribeEntry(key, prefix + key.ToString());
            }
            return result;
        }

        /// <summary>
        /// Resolves all but the last segment and lists the entries of the node reached; the last
        /// segment is not used.
        /// </summary>
        public LORVIBEX.Data.NodeInfo[] DescribeChildrenAt(DottedPath path)
        {
            TreeNode node = this.ResolveNode(path, path.SegmentCount - 1, false, null, null);
            if (node != null)
            {
                return node.DescribeChildren();
            }
            return new LORVIBEX.Data.NodeInfo[0];
        }

        /// <summary>
        /// Returns null when the parent node is missing; otherwise it describes the last segment's
        /// entry there and uses the path's own text as the full path.
        /// </summary>
        public LORVIBEX.Data.NodeInfo DescribeNode(DottedPath path)
        {
            TreeNode node = this.ResolveNode(path, path.SegmentCount - 1, false, null, null);
            if (node != null)
            {
                return node.DescribeEntry(path.GetSegment(path.SegmentCount - 1), path.ToString());
            }
            return null;
        }

        /// <summary>
        /// Combines what exists under key at this node: the value (through links, without
        /// creating), a child node's tag count and a link's target path. For a link, hasChildren
        /// reports whether the link's target resolves to a node, not whether a local child exists.
        /// </summary>
        private LORVIBEX.Data.NodeInfo DescribeEntry(PathSegment key, string fullPath)
        {
            DataStoreValue request = this.GetValue(new DottedPath(key), false);
            bool hasValue = request.Value != null;
            string text = request.As<string>();
            Type valueType = hasValue ? request.Value.GetType() : null;
            bool isLink = false;
            string linkTarget = null;
            bool hasChildren = false;
            int tagCount = 0;
            if (children.ContainsKey(key))
            {
                hasChildren = true;
                tagCount = children[key].tags.Count;
            }
            if (links.ContainsKey(key))
            {
                isLink = true;
                linkTarget = links[key].Path.ToString();
                hasChildren = this.ResolveNode(new DottedPath(key), 1, false, null, null) != null;
            }
            List<Tuple<object, MethodInfo>> handlers = request.Bindings.GetHandlers();
            return new LORVIBEX.Data.NodeInfo(isLink, hasValue, hasChildren, key.ToString(), fullPath, text, linkTarget, tagCount, valueType, handlers);
        }

        private void RemoveLinkEntry(PathSegment key)
        {
            links.Remove(key);
        }

        /// <summary>
        /// Resolves the binding's Source from its owner, creating the value if needed, and stores
        /// the (node, key) pairs passed on the way in binding.Entries; AddLink and RemoveLink later
        /// search these sets for their link slot.
        /// </summary>
        private void AttachBinding(IBindingSource binding, bool notify)
        {
            DottedPath path = binding.Source;
            TreeNode owner = binding.Owner;
            List<NodeLink> visitedLinks = new List<NodeLink>();
            HashSet<NodeEntry> entries = new HashSet<NodeEntry>();
            DataStoreValue request = owner.GetValue(path, true, visitedLinks, entries);
            binding.Entries = entries;
            BindingSet set;
            if (visitedLinks.Count > 0)
            {
                set = visitedLinks[0].Bindings;
            }
            else
            {
                set = request.Bindings;
            }
            // A binding on a linked key goes into the outermost link's set, not into the target
            // value's set.
            set.Add(binding);
            if (notify)
            {
                // With notify set, the binding is notified at once with the current value.
                set.Notify(request, binding);
            }
        }

        /// <summary>
        /// Has to find the same set AttachBinding chose, so it resolves Source the same way but
        /// without creating; if the path no longer resolves, the removal runs against a value that
        /// is not stored.
        /// </summary>
        private void DetachBinding(IBindingSource binding)
        {
            DottedPath path = binding.Source;
            TreeNode owner = binding.Owner;
            binding.Entries = new HashSet<NodeEntry>();
            List<NodeLink> visitedLinks = new List<NodeLink>();
            DataStoreValue request = owner.GetValue(path, false, visitedLinks);
            if (visitedLinks.Count > 0)
            {
                visitedLinks[0].Bindings.Remove(binding);
                return;
            }
            request.Bindings.Remove(binding);
        }

        /// <summary>
        /// Joins the names from the root down to this node with the GetString0 string, the root's
        /// name included.
        /// </summary>
        public string Path
        {
            get
            {
                List<string> names = new List<string>();
                for (TreeNode node = this; node != null; node = node.Parent)
                {
                    names.Add(node.Name);
                }
                names.Reverse();
                return String.Join(StringTable.GetString0(), names.ToArray());
            }
        }

        public override string ToString()
        {
            return this.Path;
        }

        /// <summary>
        /// Produces a recursive text listing of this subtree: values by full path and text, then
        /// each child's own dump, then links with their target node path and stored path.
        /// </summary>
        public string Dump()
        {
            StringBuilder builder = new StringBuilder();
            string path = this.Path;
            builder.Append(path);
            foreach (KeyValuePair<PathSegment, DataStoreValue> entry in values)
            {
                builder.Append(StringTable.GetString182());
                string fullPath = path + StringTable.GetString0() + entry.Key.ToString();
                builder.Append(fullPath + StringTable.GetString228() + entry.Value.As<string>() + StringTable.GetString229());
            }
            foreach (KeyValuePair<PathSegment, TreeNode> entry in children)
            {
                builder.Append(StringTable.GetString182());
                builder.Append(entry.Value.Dump());
            }
            foreach (KeyValuePair<PathSegment, NodeLink> entry in links)
            {
                builder.Append(StringTable.GetString182());
                string fullPath = path + StringTable.GetString0() + entry.Key.ToString();
                string target = entry.Value.Node.Path + StringTable.GetString0() + entry.Value.Path.ToString();
                builder.Append(fullPath + StringTable.GetString39() + target);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Unhooks the child, then repeats upward while each ancestor becomes empty, so a chain of
        /// single-child nodes is removed in one call. The key must be present, since the dictionary
        /// indexer throws otherwise.
        /// </summary>
        private void RemoveChild(PathSegment key)
        {
            children[key].Parent = null;
            children.Remove(key);
            if (children.Count == 0 && this.IsEmpty && this.Parent != null)
            {
                this.Parent.RemoveChild(this.Key);
            }
        }

        /// <summary>
        /// Tags and bindings are not counted, so a node holding only those is treated as empty and
        /// can be pruned away.
        /// </summary>
        public bool IsEmpty
        {
            get { return values.Count == 0 && children.Count == 0 && links.Count == 0; }
        }

        /// <summary>
        /// Works one level deep only: it removes values that report IsEmpty and direct children
        /// that are IsEmpty, and it does not recurse into grandchildren.
        /// </summary>
        public void PruneEmpty()
        {
            List<PathSegment> emptyValues = new List<PathSegment>();
            foreach (KeyValuePair<PathSegment, DataStoreValue> entry in values)
            {
                if (entry.Value.IsEmpty)
                {
                    emptyValues.Add(entry.Key);
                }
            }
            foreach (PathSegment key in emptyValues)
            {
                values.Remove(key);
            }
            List<PathSegment> emptyChildren = new List<PathSegment>();
            foreach (KeyValuePair<PathSegment, TreeNode> entry in children)
            {
                if (entry.Value.IsEmpty)
                {
                    emptyChildren.Add(entry.Key);
                }
            }
            foreach (PathSegment key in emptyChildren)
            {
                children[key].Parent = null;
                children.Remove(key);
            }
        }

        /// <summary>
        /// These forward one-to-one to the methods above; CreateValue goes through ReadValue, which
        /// passes create as false, so it never creates.
        /// </summary>
        public DataStoreValue CreateValue(DottedPath path) { return this.ReadValue(path); }
        public void Set(DottedPath path, object value, List<string> newTags) { this.SetValue(path, value, newTags); }
        public void AddListener(DottedPath path, IBindingSource binding, bool notify) { this.AddBinding(path, binding, notify); }
        public bool HasListener(DottedPath path, object value) { return this.HasBinding(path, value); }
        public void RemoveListener(DottedPath path, object target) { this.Unbind(path, target); }
        public void Notify(DottedPath path) { this.NotifyAt(path); }
        public void Delete(DottedPath path) { this.RemoveValue(path); }
        public void DeleteTree(DottedPath path) { this.PruneAt(path); }
        public void Clear() { this.Prune(); }
        public void Link(DottedPath target, DottedPath linkPath) { this.AddLink(target, linkPath); }
        public void Unlink(DottedPath linkPath, bool notify, bool prune) { this.RemoveLink(linkPath, notify, prune); }
        public LORVIBEX.Data.NodeInfo[] ListNodes() { return this.DescribeChildren(); }
        public LORVIBEX.Data.NodeInfo[] ListNodes(DottedPath path) { return this.DescribeChildrenAt(path); }
        public LORVIBEX.Data.NodeInfo GetInfo(DottedPath path) { return this.DescribeNode(path); }
        public string[] GetElementIds(DottedPath path) { return this.GetTags(path); }

        /// <summary>
        /// A (node, key) pair naming one lookup slot, kept in HashSets such as binding.Entries.
        /// Equal pairs hash equally because the hash combines both parts as node hash * 31 + key
        /// hash.
        /// </summary>
        public class NodeEntry
        {
            private TreeNode node;

            public TreeNode Node
            {
                get { return node; }
                private set { node = value; }
            }

            private string key;

            public string Key
            {
                get { return key; }
                private set { key = value; }
            }

            public NodeEntry(TreeNode node, string key)
            {
                this.Node = node;
                this.Key = key;
            }

            public override int GetHashCode()
            {
                return this.Node.GetHashCode() * 31 + this.Key.GetHashCode();
            }

            /// <summary>
            /// Node is compared with ==, which is reference equality because TreeNode defines no
            /// operator; Key is compared as string contents.
            /// </summary>
            public override bool Equals(object obj)
            {
                TreeNode.NodeEntry other = obj as TreeNode.NodeEntry;
                if (other == null)
                {
                    return false;
                }
                return this.Node == other.Node && this.Key == other.Key;
            }

            public override string ToString()
            {
                return String.Format(StringTable.GetString366(), this.Node, this.Key);
            }
        }
    }
}
