/*
 * Adapts a typed four-argument callback to the untyped IRecordEditor interface. UpdateField casts
 * the target and both values to the callback's types and forwards them, and Matches compares the
 * stored delegate with another object.
 */
using System;
using LORVIBEX.ServerObjects;

namespace App.Caching
{
    class ActionObserver<TObject, TField> : IRecordEditor where TObject : ServerObject
    {
        private Action<TObject, string, TField, TField> callback;

        public ActionObserver(Action<TObject, string, TField, TField> callback)
        {
            this.callback = callback;
        }

        public void UpdateField(object target, string fieldName, object oldValue, object newValue)
        {
            // These casts throw if the target or either value is not of the declared type.
            callback((TObject)target, fieldName, (TField)oldValue, (TField)newValue);
        }

        public bool Matches(object other)
        {
            // Delegate equality with the caller's callback, as DSListenerDummyReceiver.Matches does.
            return callback != null && callback.Equals(other);
        }
    }
}
