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
        /// The source node of this link.
        /// </summary>
        private TreeNode m_Source;
        /// <summary>
        /// The destination path of this link.
        /// </summary>
        private DottedPath m_Destination;
        /// <summary>
        /// The fallback path of this link.
        /// </summary>
        private DottedPath m_Fallback;
        /// <summary>
        /// The active flag of this link.
        /// </summary>
        private bool m_IsActive;

        /// <summary>
        /// Retrieves the source node.
        /// </summary>
        /// <returns>The source node.</returns>
        public TreeNode GetSource()
        {
            return this.m_Source;
        }

        /// <summary>
        /// Sets the source node.
        /// </summary>
        /// <param name="t">The source node.</param>
        private void SetSource(TreeNode t)
        {
            this.m_Source = t;
        }
        
        /// <summary>
        /// Retrieves the destination path.
        /// </summary>
        /// <returns>The destination path.</returns>
        public DottedPath GetDestination()
        {
            return this.m_Destination;
        }

        /// <summary>
        /// Sets the destination path.
        /// </summary>
        /// <param name="t">The destination path.</param>
        private void SetDestination(DottedPath t)
        {
            this.m_Destination = t;
        }

        /// <summary>
        /// Retrieves the fallback path.
        /// </summary>
        /// <returns>The fallback path.</returns>
        public DottedPath GetFallback()
        {
            return this.m_Fallback;
        }

        /// <summary>
        /// Sets the fallback path.
        /// </summary>
        /// <param name="t">The fallback path.</param>
        private void SetFallback(DottedPath t)
        {
            this.m_Fallback = t;
        }

        /// <summary>
        /// Retrieves the active flag.
        /// </summary>
        /// <returns>The active flag.</returns>
        public bool GetIsActive()
        {
            return this.m_IsActive;
        }

        /// <summary>
        /// Sets the active flag.
        /// </summary>
        /// <param name="t">The active flag.</param>
        public void SetIsActive(bool t)
        {
            this.m_IsActive = t;
        }

        /// <summary>
        /// Constructs a link.
        /// </summary>
        /// <param name="t">The source node.</param>
        /// <param name="u">The destination path.</param>
        /// <param name="v">The fallback path.</param>
        public BusLink(TreeNode t, DottedPath u, DottedPath v)
        {
            // The setters are private, so source, destination and fallback are fixed at
            // construction. Only the active flag can change afterwards.
            SetSource(t);
            SetDestination(u);
            SetFallback(v);
        }

        /// <summary>
        /// Retrieves the event bus for this link.
        /// </summary>
        /// <returns>The event bus for this link.</returns>
        public EventBus GetBus()
        {
            return this.m_Bus;
        }

        public TreeNode Node { get { return this.GetSource(); } }
        public DottedPath Path { get { return this.GetDestination(); } }
        public DottedPath LinkPath { get { return this.GetFallback(); } }
        public bool IsResolving { get { return this.GetIsActive(); } set { this.SetIsActive(value); } }
        public EventBus Bindings { get { return this.GetBus(); } }

        /// <summary>
        /// Gets the paths of this link.
        /// </summary>
        /// <returns>The paths as a string.</returns>
        public override string ToString()
        {
            // The fallback comes first, then a separator from the string table, then the
            // destination. Both paths must be non-null, because neither is checked when the link
            // is built.
            return this.GetFallback().ToString() + StringTable.GetString39()
                + this.GetDestination().ToString();
        }

    }
}
