using System;
using App.Text;

namespace App.Caching
{
    /// <summary>
    /// A value that notifies its event bus when it changes.
    /// </summary>
    internal class Message
    {
        private object m_Payload;
        private object m_PreviousPayload;
        /// <summary>
        /// A new message starts cleared. With an empty bus it counts as exhausted.
        /// </summary>
        private bool m_IsCleared = true;
        private readonly EventBus m_Bus = new EventBus();
        private bool m_IsDispatching = false;
        private bool m_IsAssigning = false;

        /// <summary>
        /// Retrieves the event bus.
        /// </summary>
        /// <returns>The event bus.</returns>
        public EventBus GetBus()
        {
            return this.m_Bus;
        }

        /// <summary>
        /// The raw datum.
        /// </summary>
        /// <returns>The raw datum.</returns>
        public object GetPayload()
        {
            // A DelegateInvoker payload is invoked on every read rather than stored, so two reads
            // can differ.
            if (this.m_Payload is DelegateInvoker)
            {
                return ((DelegateInvoker)this.m_Payload).Invoke();
            }
            return this.m_Payload;
        }

        /// <summary>
        /// Sets the raw datum.
        /// </summary>
        /// <param name="value">The raw datum.</param>
        public void SetPayload(object value)
        {
            // The old payload is readable only during this dispatch. It is saved before the swap
            // and dropped right after Dispatch.
            this.SetIsAssigning(true);
            this.m_PreviousPayload = this.m_Payload;
            this.m_Payload = value;
            m_IsCleared = false;
            this.Dispatch();
            this.m_PreviousPayload = null;
            this.SetIsAssigning(false);
        }

        /// <summary>
        /// Retrieves the old raw datum.
        /// </summary>
        /// <returns>The old raw datum.</returns>
        public object GetPreviousPayload()
        {
            if (this.m_PreviousPayload is DelegateInvoker)
            {
                return ((DelegateInvoker)this.m_PreviousPayload).Invoke();
            }
            return this.m_PreviousPayload;
        }

        /// <summary>
        /// Determines if a new payload is being assigned. Only then is the
        /// previous payload valid.
        /// </summary>
        /// <returns>True while a payload is being assigned, false otherwise.</returns>
        public bool IsAssigning()
        {
            return this.m_IsAssigning;
        }

        /// <summary>
        /// Sets if a payload is being assigned.
        /// </summary>
        /// <param name="value">True while a payload is being assigned, false otherwise.</param>
        private void SetIsAssigning(bool value)
        {
            this.m_IsAssigning = value;
        }

        /// <summary>
        /// Notifies the event bus that there is a new value.
        /// </summary>
        public void Dispatch()
        {
            // A listener that dispatches this message again during its own dispatch gets this
            // exception. The bus logs it per listener, and the outer dispatch continues.
            if (this.m_IsDispatching == true)
            {
                throw new System.StackOverflowException(StringTable.GetString226());
            }
            // With no listeners and no links, nothing is published.
            if (!GetBus().IsEmpty())
            {
                this.m_IsDispatching = true;
                try
                {
                    // Inside a batch Publish only queues. The flag is then reset before listeners
                    // run, so this check does not cover deferred delivery.
                    this.GetBus().Publish(this);
                }
                catch (Exception e)
                {
                    LORVIBEX.Platform.Instance.logger.Exception(e);
                }
                finally
                {
                    this.m_IsDispatching = false;
                }
            }
        }
        /// <summary>
        /// Gets the raw data converted to the expected type.
        /// </summary>
        /// <typeparam name="T">The expected type.</typeparam>
        /// <returns>The expected raw data.</returns>
        public T GetPayloadAs<T>()
        {
            return ValueConverter.ConvertTo<T>(this.GetPayload());
        }
        public void Clear()
        {
            this.m_IsCleared = true;
            this.m_Payload = null;
            // Dispatches with IsAssigning false, so listeners get null as both old and new value.
            this.Dispatch();
        }
        public bool IsExhausted()
        {
            // Exhausted only after Clear, and only once the bus has no listeners or links.
            // SetPayload with null still counts as not cleared.
            return this.GetBus().IsEmpty() && this.m_IsCleared;
        }

        public EventBus Bindings { get { return this.GetBus(); } }
        public object Value { get { return this.GetPayload(); } }
        public T As<T>() { return this.GetPayloadAs<T>(); }
        public void SetValue(object value) { this.SetPayload(value); }
        public void Notify() { this.Dispatch(); }
        public bool IsEmpty { get { return this.IsExhausted(); } }
    }
}
