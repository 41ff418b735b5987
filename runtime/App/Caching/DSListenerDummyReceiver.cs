using System;
using System.Collections.Generic;
using System.Reflection;
using LORVIBEX;
using App.Text;

namespace App.Caching
{
    /// <summary>
    /// A listener that wraps an object's method that will be invoked when
    /// a message is dispatched.
    /// </summary>
    internal class DSListenerDummyReceiver<T0> : IBindingSource
    {
        /// <summary>
        /// Exactly one of these three delegates is set, chosen by the constructor that was used.
        /// Deliver, Matches, Target and Callback test them in the same order.
        /// </summary>
        private readonly System.Action m_Listener;
        private readonly System.Action<T0> m_ListenerArg;
        private readonly System.Action<T0, T0> m_ListenerOldNew;
        /// <summary>
        /// Captured once so IsDead can inspect every target of a multicast delegate.
        /// </summary>
        private readonly System.Delegate[] m_InvocationList;
        private readonly DottedPath m_Source;
        private TreeNode m_Owner;
        private HashSet<TreeNode.NodeEntry> m_Entries;

        /// <summary>
        /// Gets the path attached to this method.
        /// </summary>
        /// <returns>The path.</returns>
        public DottedPath Source()
        {
            return this.m_Source;
        }
        /// <summary>
        /// Retrives the owner for this listener.
        /// </summary>
        /// <returns>The listener's owner.</returns>
        public TreeNode Owner()
        {
            return this.m_Owner;
        }

        /// <summary>
        /// Sets the owner for this listener.
        /// </summary>
        /// <param name="owner">The owner.</param>
        public void Owner(TreeNode owner)
        {
            this.m_Owner = owner;
        }
        /// <summary>
        /// Retrieves the entries.
        /// </summary>
        /// <returns>The entries.</returns>
        public HashSet<TreeNode.NodeEntry> Entries()
        {
            return this.m_Entries;
        }

        /// <summary>
        /// Sets the entries.
        /// </summary>
        /// <param name="entries">The entries.</param>
        public void Entries(HashSet<TreeNode.NodeEntry> entries)
        {
            this.m_Entries = entries;
        }

        DottedPath IBindingSource.Source { get { return this.Source(); } }
        TreeNode IBindingSource.Owner { get { return this.Owner(); } set { this.Owner(value); } }
        HashSet<TreeNode.NodeEntry> IBindingSource.Entries { get { return this.Entries(); } set { this.Entries(value); } }
        /// <summary>
        /// Method without parameters.
        /// </summary>
        /// <param name="listener">The void method we are wrapping.</param>
        /// <param name="path">The path tied to this listener.</param>
        public DSListenerDummyReceiver(Action listener, DottedPath path)
        {
            m_Listener = listener;
            m_Source = path;
            Entries(new HashSet<TreeNode.NodeEntry>());
            // The wrapped delegate must not be null, or GetInvocationList throws here.
            m_InvocationList = m_Listener.GetInvocationList();

        }

        /// <summary>
        /// Method with one parameter.
        /// </summary>
        /// <param name="listener">The method with one parameter we are wrapping.</param>
        /// <param name="path">The path tied to this listener.</param>
        public DSListenerDummyReceiver(Action<T0> listener, DottedPath path)
        {
            m_ListenerArg = listener;
            m_Source = path;
            Entries(new HashSet<TreeNode.NodeEntry>());
            m_InvocationList = m_ListenerArg.GetInvocationList();

        }

        /// <summary>
        /// Method with the old and the new value as parameters.
        /// </summary>
        /// <param name="listener">The method with two parameters we are wrapping.</param>
        /// <param name="path">The path tied to this listener.</param>
        public DSListenerDummyReceiver(Action<T0, T0> listener, DottedPath path)
        {
            m_ListenerOldNew = listener;
            m_Source = path;
            Entries(new HashSet<TreeNode.NodeEntry>());
            m_InvocationList = m_ListenerOldNew.GetInvocationList();

        }
        /// <summary>
        /// Invokes the listener with the message's payload.
        /// </summary>
        /// <param name="value">The message.</param>
        public void Deliver(Message value)
        {
            //if it is the void version we can call it right away.
            if (m_Listener != null)
            {
                m_Listener();
                return;
            }
            //Otherwise, we are dealing with a generic parameter, so we must
            //decode appropriately.
            if (typeof(T0) == typeof(object))
            {
                //object parameters are the least amount of work
                if (m_ListenerArg != null)
                {
                    // When T0 is object, the payload is cast and not converted.
                    m_ListenerArg((T0)value.GetPayload());
                    return;
                }
                // The previous payload is passed whether or not an assignment is in progress. It
                // is non-null only during SetPayload's own dispatch.
                m_ListenerOldNew((T0)value.GetPreviousPayload(), (T0)value.GetPayload());
                return;
            }
            T0 newValue;
            try
            {
                // A failed conversion logs a warning that names T0 and skips this listener. Other
                // listeners on the bus still run.
                newValue = ValueConverter.ConvertTo<T0>(value.GetPayload());
            }
            catch
            {
                LORVIBEX.Platform.Instance.logger.Warning(StringTable.GetString364()
                    + typeof(T0).Name
                    + StringTable.GetString365());
                return;
            }
            if (m_ListenerArg != null)
            {
                m_ListenerArg(newValue);
                return;
            }
            else if (value.IsAssigning() == true)
            {
                // This conversion is outside the try, so a failure here reaches the bus, which
                // logs it.
                T0 oldValue = ValueConverter.ConvertTo<T0>(value.GetPreviousPayload());
                m_ListenerOldNew(oldValue, newValue);
                return;
            }
            // When no assignment is in progress, the new value is passed as both old and new. This
            // covers Clear, a direct Dispatch, and batched delivery that happens after SetPayload
            // returned.
            m_ListenerOldNew(newValue, newValue);
        }

        /// <summary>
        /// Determines if this method has the same backing object or method as
        /// compared to another.
        /// </summary>
        /// <param name="callback">The other method.</param>
        /// <returns>True if they are the equal, false otherwise.</returns>
        public bool Matches(object callback)
        {
            // Compares the caller's delegate with the wrapped one using delegate equality, not
            // with another listener object.
            if (m_Listener != null && m_Listener.Equals(callback))
            {
                return true;
            }
            if (m_ListenerArg != null && m_ListenerArg.Equals(callback))
            {
                return true;
            }
            if (m_ListenerOldNew != null && m_ListenerOldNew.Equals(callback))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determines if this method listener should be removed, which is the
        /// case when every target it calls is a destroyed Unity component.
        /// </summary>
        /// <returns>True if the listener should be removed.</returns>
        public bool IsDead()
        {
            // Returns true only when every target is a destroyed Unity component.
            // EventBus.RemoveDead removes a listener when this is true.
            bool wouldRemove = true;
            for (int i = 0; i < m_InvocationList.Length; ++i)
            {
                //Unity can destroy a gameobject, which would clear its components
                object target = m_InvocationList[i].Target;
                // Unity's overloaded == makes a destroyed Component compare equal to null. A
                // static method has a null Target, which is not a Component, so it keeps the
                // listener.
                if (!(target is UnityEngine.Component)
                    || ((target as UnityEngine.Component) != null))
                {
                    //a target that is not a destroyed component keeps the
                    //listener alive.
                    wouldRemove = false;
                    break;
                }
            }
            return wouldRemove;
        }

        /// <summary>
        /// Retrieves the associated object for this method listener.
        /// </summary>
        /// <returns>The object.</returns>
        public object Target()
        {
            if (m_Listener != null)
            {
                // Null for a static method.
                return m_Listener.Target;
            }
            if (m_ListenerArg != null)
            {
                return m_ListenerArg.Target;
            }
            if (m_ListenerOldNew != null)
            {
                return m_ListenerOldNew.Target;
            }
            return null;
        }

        /// <summary>
        /// Retrieves the method info for this method listener.
        /// </summary>
        /// <returns>The method info.</returns>
        public MethodInfo Callback()
        {
            if (m_Listener != null)
            {
                return m_Listener.Method;
            }
            if (m_ListenerArg != null)
            {
                return m_ListenerArg.Method;
            }
            if (m_ListenerOldNew != null)
            {
                return m_ListenerOldNew.Method;
            }
            return null;
        }
    }
}
