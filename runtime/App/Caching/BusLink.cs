using App.Text;

namespace App.Caching
{
    /// <summary>
    /// A link from a tree node to another path, with its own event bus.
    /// </summary>
    class BusLink
    {   
        /// <summary>
        /// Each link owns its own bus. An EventBus that holds this link forwards every message to
        /// this bus before it delivers to its own listeners.
        /// </summary>
        private readonly EventBus m_Bus = new EventBus();

        /// <summary>
        /// The node this link points to.
        /// </summary>
        private TreeNode m_TargetNode;
        /// <summary>
        /// The path under the target node that this link points to.
        /// </summary>
        private DottedPath m_TargetPath;
        /// <summary>
        /// The path where this link itself lives.
        /// </summary>
        private DottedPath m_LinkPath;
        /// <summary>
        /// Set while the link is being resolved, to detect a cycle.
        /// </summary>
        private bool m_IsResolving;

        /// <summary>
        /// Retrieves the target node.
        /// </summary>
        /// <returns>The target node.</returns>
        public TreeNode GetTargetNode()
        {
            return this.m_TargetNode;
        }

        /// <summary>
        /// Sets the target node.
        /// </summary>
        /// <param name="value">The target node.</param>
        private void SetTargetNode(TreeNode value)
        {
            this.m_TargetNode = value;
        }
        
        /// <summary>
        /// Retrieves the target path.
        /// </summary>
        /// <returns>The target path.</returns>
        public DottedPath GetTargetPath()
        {
            return this.m_TargetPath;
        }

        /// <summary>
        /// Sets the target path.
        /// </summary>
        /// <param name="value">The target path.</param>
        private void SetTargetPath(DottedPath value)
        {
            this.m_TargetPath = value;
        }

        /// <summary>
        /// Retrieves the link path.
        /// </summary>
        /// <returns>The link path.</returns>
        public DottedPath GetLinkPath()
        {
            return this.m_LinkPath;
        }

        /// <summary>
        /// Sets the link path.
        /// </summary>
        /// <param name="value">The link path.</param>
        private void SetLinkPath(DottedPath value)
        {
            this.m_LinkPath = value;
        }

        /// <summary>
        /// Retrieves the resolving flag.
        /// </summary>
        /// <returns>The resolving flag.</returns>
        public bool GetIsResolving()
        {
            return this.m_IsResolving;
        }

        /// <summary>
        /// Sets the resolving flag.
        /// </summary>
        /// <param name="value">The resolving flag.</param>
        public void SetIsResolving(bool value)
        {
            this.m_IsResolving = value;
        }

        /// <summary>
        /// Constructs a link.
        /// </summary>
        /// <param name="targetNode">The target node.</param>
        /// <param name="targetPath">The target path under the target node.</param>
        /// <param name="linkPath">The path of the link itself.</param>
        public BusLink(TreeNode targetNode, DottedPath targetPath, DottedPath linkPath)
        {
            // The setters are private, so the target node, target path and link path are fixed at
            // construction. Only the resolving flag can change afterwards.
            SetTargetNode(targetNode);
            SetTargetPath(targetPath);
            SetLinkPath(linkPath);
        }

        /// <summary>
        /// Retrieves the event bus for this link.
        /// </summary>
        /// <returns>The event bus for this link.</returns>
        public EventBus GetBus()
        {
            return this.m_Bus;
        }

        public TreeNode Node { get { return this.GetTargetNode(); } }
        public DottedPath Path { get { return this.GetTargetPath(); } }
        public DottedPath LinkPath { get { return this.GetLinkPath(); } }
        public bool IsResolving { get { return this.GetIsResolving(); } set { this.SetIsResolving(value); } }
        public EventBus Bindings { get { return this.GetBus(); } }

        /// <summary>
        /// Gets the paths of this link.
        /// </summary>
        /// <returns>The paths as a string.</returns>
        public override string ToString()
        {
            // The link path comes first, then a separator from the string table, then the
            // target path. Both paths must be non-null, because neither is checked when the link
            // is built.
            return this.GetLinkPath().ToString() + StringTable.GetString39()
                + this.GetTargetPath().ToString();
        }

    }
}
