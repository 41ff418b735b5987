using System;
using System.Collections.Generic;
using System.Reflection;
using LORVIBEX.Data;

namespace App.Caching
{
    /// <summary>
    /// Holds listeners and links. The batching state is static, so it is shared by every bus.
    /// </summary>
    internal class EventBus
    {
        /// <summary>
        /// During a batch each bus keeps only its latest message. For example, three publishes in
        /// one batch deliver only the third. The list records the order of each bus's most recent
        /// publish.
        /// </summary>
        private static Dictionary<EventBus, Message> s_Pending = new Dictionary<EventBus, Message>();
        private static LinkedList<EventBus> s_PendingOrder = new LinkedList<EventBus>();
        private static int s_BatchDepth = 0;
        private static bool s_Flushing = false;
        private readonly List<IBindingSource> m_Listeners = new List<IBindingSource>();
        private readonly List<BusLink> m_Links = new List<BusLink>();

        /// <summary>
        /// Retrieves the number of listeners we have.
        /// </summary>
        /// <returns>The number of listeners.</returns>
        public int Count()
        {
            return m_Listeners.Count;
        }

        /// <summary>
        /// Determines if we have neither listeners nor links.
        /// </summary>
        /// <returns>True if there are no listeners and no links.</returns>
        public bool IsEmpty()
        {
            return this.m_Listeners.Count == 0 && this.m_Links.Count == 0;
        }
        /// <summary>
        /// Adds a listener to our set of listeners.
        /// </summary>
        /// <param name="listener">The listener we are adding.</param>
        public void AddListener(IBindingSource listener)
        {
            this.m_Listeners.Add(listener);
        }

        /// <summary>
        /// Determine if a given listener is in our set of listeners.
        /// </summary>
        /// <param name="callback">The listener we are checking.</param>
        /// <returns>True if the listener is in our set, false otherwise.</returns>
        public bool HasListener(object callback)
        {
            for (int i = 0; i < this.m_Listeners.Count; ++i)
            {
                if (this.m_Listeners[i].Matches(callback) == true)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Retrieves the listener if it exists.
        /// </summary>
        /// <param name="callback">The listener to retrieve.</param>
        /// <returns>The listener if it exists, null otherwise.</returns>
        public IBindingSource FindListener(object callback)
        {
            for (int i = 0; i < this.m_Listeners.Count; ++i)
            {
                if (this.m_Listeners[i].Matches(callback) == true)
                {
                    return this.m_Listeners[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Removes a listener from our set of listeners.
        /// </summary>
        /// <param name="listener">The listener we are removing from our set.</param>
        public void RemoveListener(IBindingSource listener)
        {
            this.m_Listeners.Remove(listener);
        }

        /// <summary>
        /// Prunes the listener list of all listeners that report they should
        /// be removed.
        /// </summary>
        public void RemoveDead()
        {
            // Removes a listener when IsDead returns true.
            for(int i = 0; i < this.m_Listeners.Count; ++i)
            {
                //remove listeners whose targets are gone
                if(this.m_Listeners[i].IsDead() == true)
                {
                    this.m_Listeners.RemoveAt(i);
                    // Steps back so the element that shifted into slot i is also checked.
                    --i;
                }
            }
        }

        /// <summary>
        /// Notifies all listeners in this container that they need to process
        /// a new value.
        /// </summary>
        /// <param name="value">The new value.</param>
        public void Publish(Message value)
        {
            //notify the linked buses
            for (int i = 0; i < this.m_Links.Count; ++i)
            {
                // Linked buses are published first and make their own batching decision, so they
                // may deliver before this bus does.
                this.m_Links[i].GetBus().Publish(value);
            }
            // A bus that is still pending also defers when the depth is zero. This stops a flush
            // from delivering an older message after a newer one.
            if (s_BatchDepth > 0 || s_Pending.ContainsKey(this))
            {
                if (s_Pending.ContainsKey(this))
                {
                    // Re-adding moves the bus to the end of the flush order. LinkedList.Remove by
                    // value is linear in the queue length.
                    s_PendingOrder.Remove(this);
                }
                s_PendingOrder.AddLast(this);
                s_Pending[this] = value;
                return;
            }
            {
                RemoveDead();
                //let the listeners know that we have been notified of a new value.
                for (int i = 0; i < this.m_Listeners.Count; ++i)
                {
                    try
                    {
                        // An exception from one listener is logged, and the remaining listeners
                        // are still notified.
                        this.m_Listeners[i].Deliver(value);
                    }
                    catch (Exception e)
                    {
                        LORVIBEX.Platform.Instance.logger.Exception(e);
                    }
                }
            }
        }
        /// <summary>
        /// Delivers to one listener only if it is still registered after pruning. This ignores
        /// batching and linked buses.
        /// </summary>
        public void PublishTo(Message value, IBindingSource listener)
        {
            RemoveDead();
            if (this.m_Listeners.Contains(listener)) {
                try
                {
                    listener.Deliver(value);
                }
                catch (Exception e)
                {
                    LORVIBEX.Platform.Instance.logger.Exception(e);
                }
            }
        }
        private void NotifyListeners(Message value)
        {
            //prune our list since one or more of the listeners may be
            //pointing to something that was destroyed
            RemoveDead();
            for (int i = 0; i < this.m_Listeners.Count; ++i)
            {
                try
                {
                    this.m_Listeners[i].Deliver(value);
                }
                catch (Exception e)
                {
                    LORVIBEX.Platform.Instance.logger.Exception(e);
                }
            }
        }

        /// <summary>
        /// Merges the listeners in one container to another container.
        /// </summary>
        /// <param name="other">The container whose listeners and links we add.</param>
        public void Merge(EventBus other)
        {
            // Appends without removing duplicates, so a listener present in both buses is notified
            // twice.
            for (int i = 0; i < other.m_Listeners.Count; ++i)
            {
                this.AddListener(other.m_Listeners[i]);
            }
            for (int i = 0; i < other.m_Links.Count; ++i)
            {
                this.AddLink(other.m_Links[i]);
            }
        }

        /// <summary>
        /// Adds a link whose bus is notified along with this one.
        /// </summary>
        /// <param name="link">The link.</param>
        public void AddLink(BusLink link)
        {
            this.m_Links.Add(link);
        }

        /// <summary>
        /// Removes the link.
        /// </summary>
        /// <param name="link">The link.</param>
        public void RemoveLink(BusLink link)
        {
            this.m_Links.Remove(link);
        }

        /// <summary>
        /// Clears all listeners and links from this container.
        /// </summary>
        public void Clear()
        {
            // A message already queued for this bus in a batch is not removed.
            this.m_Listeners.Clear();
            this.m_Links.Clear();
        }
        /// <summary>
        /// Calls must be paired with EndBatch. Nested batches flush only when the outermost one
        /// ends.
        /// </summary>
        public static void BeginBatch()
        {
            ++s_BatchDepth;
        }
        public static void EndBatch()
        {
            --s_BatchDepth;
            if (s_BatchDepth > 0)
            {
                return;
            }
            // An EndBatch called from a listener during a flush returns at once. The running loop
            // delivers anything that was queued meanwhile.
            if (s_Flushing == true)
            {
                return;
            }
            s_Flushing = true;
            try
            {
                // The count is re-read on each pass, so buses queued by listeners during the flush
                // are delivered in the same flush.
                while (s_PendingOrder.Count > 0)
                {
                    EventBus endPoint = s_PendingOrder.First.Value;
                    s_PendingOrder.RemoveFirst();
                    Message value = s_Pending[endPoint];
                    // The bus leaves the map before it is notified. A publish on it from its own
                    // listeners is then delivered immediately instead of queued.
                    s_Pending.Remove(endPoint);
                    // Delivery happens after SetPayload has returned. Listeners therefore see
                    // IsAssigning false and the payload as it reads now.
                    endPoint.NotifyListeners(value);
                }
            }
            finally
            {
                s_Flushing = false;
            }

        }
        /// <summary>
        /// Returns the list of listeners for the editor.
        /// </summary>
        /// <returns>List of listeners for the editor.</returns>
        public List<Tuple<object, MethodInfo>> GetListeners()
        {
            // Links are followed recursively here and in Publish, so links must not form a cycle.
            List<Tuple<object, MethodInfo>> results
                = new List<Tuple<object, MethodInfo>>();
            foreach (var listener in this.m_Listeners)
            {
                results.Add(new Tuple<object, MethodInfo>(listener.Target(),
                    listener.Callback()));
            }
            foreach (var listenerNode in this.m_Links)
            {
                List<Tuple<object, MethodInfo>> nextListeners
                    = listenerNode.GetBus().GetListeners();
                results.AddRange(nextListeners);
            }
            return results;
        }

        public void Add(IBindingSource listener) { this.AddListener(listener); }
        public void Remove(IBindingSource listener) { this.RemoveListener(listener); }
        public IBindingSource Find(object callback) { return this.FindListener(callback); }
        public bool Contains(object callback) { return this.HasListener(callback); }
        public void Notify(Message value, IBindingSource listener) { this.PublishTo(value, listener); }
        public void Apply(Message value) { this.Publish(value); }
        public List<Tuple<object, MethodInfo>> GetHandlers() { return this.GetListeners(); }
        public static void PauseNotifications() { BeginBatch(); }
        public static void ResumeNotifications() { EndBatch(); }
    }
}
