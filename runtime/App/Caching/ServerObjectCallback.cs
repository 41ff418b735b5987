/*
 * Wraps either a typed Action<T0> or a plain Action as a value sink. Accept runs whichever
 * delegate is set, and Matches lets a caller find the wrapper again by the delegate it was built
 * from.
 */
using System;

namespace App.Caching
{
    internal class ServerObjectCallback<T0> : IValueSink where T0 : LORVIBEX.ServerObjects.ServerObject
    {
        private Action action;
        private Action<T0> typedAction;
        public ServerObjectCallback(Action<T0> callback)
        {
            typedAction = callback;
        }
        public ServerObjectCallback(Action callback)
        {
            action = callback;
        }
        public void Accept(object value)
        {
            // Each delegate runs in its own try block, so an exception from one is logged and the
            // other still runs. Because the cast to T0 is inside the try, a value of the wrong
            // type is also logged rather than thrown.
            try
            {
                typedAction?.Invoke((T0)value);
            }
            catch (Exception ex)
            {
                LORVIBEX.Platform.Instance.logger.Exception(ex);
            }
            try
            {
                action?.Invoke();
            }
            catch (Exception ex)
            {
                LORVIBEX.Platform.Instance.logger.Exception(ex);
            }
        }
        public bool Matches(object value)
        {
            if(value == null)
            {
                // A null value matches only a wrapper holding neither delegate.
                return typedAction == null && action == null;
            }
            if (IsSameAction(value))
            {
                return true;
            }
            // Assignability is required in both directions, so variant Action types over a
            // different T are rejected.
            if(!value.GetType().IsAssignableFrom(typeof(Action<T0>)))
            {
                return false;
            }
            if(!typeof(Action<T0>).IsAssignableFrom(value.GetType()))
            {
                return false;
            }
            Action<T0> other = (Action<T0>)value;
            return typedAction == other;
        }
        private bool IsSameAction(object value)
        {
            if (!value.GetType().IsAssignableFrom(typeof(Action)))
            {
                return false;
            }
            if (!typeof(Action).IsAssignableFrom(value.GetType()))
            {
                return false;
            }
            Action other = (Action)value;
            return action == other;
        }
    }
}
