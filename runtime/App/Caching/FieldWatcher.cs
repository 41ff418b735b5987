/*
 * Watches one public field or property of a ServerObject type for changes. The constructor
 * resolves the member by name, checks that its type is exactly TField and records the starting
 * value. Each Assign call rereads the value from a target. When the value differs from the last
 * one, it passes the old and new values to every registered IRecordEditor, then stores the new
 * value. Observers are added with Register and are found or removed by matching against a
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using App.Text;
using LORVIBEX.ServerObjects;

namespace App.Caching
{
    class FieldWatcher<TObject, TField> : IValueBinding where TObject : ServerObject
    {
        private TField lastValue;
        private FieldInfo field;
        private PropertyInfo property;
        private Type memberType;
        private string fieldName;

        public bool HasNoObservers
        {
            // With no observers left, the watcher can be dropped.
            get { return observers.Count == 0; }
        }

        private List<IRecordEditor> observers = new List<IRecordEditor>();

        /// <summary>
        /// Looks up a field first and falls back to a property. Throws ArgumentException when
        /// neither exists or the member type is not exactly TField; a derived type does not match.
        /// </summary>
        public FieldWatcher(object target, string fieldName)
        {
            this.fieldName = fieldName;
            Type type = typeof(TObject);
            field = type.GetField(fieldName);
            if (field == null)
            {
                property = type.GetProperty(fieldName);
                if (property == null)
                {
                    throw new ArgumentException(string.Format(StringTable.GetString362(), fieldName, type));
                }
                memberType = property.PropertyType;
            }
            else
            {
                memberType = field.FieldType;
            }
            if (memberType != typeof(TField))
            {
                throw new ArgumentException(string.Format(StringTable.GetString363(), type, fieldName, memberType, typeof(TField)));
            }
            lastValue = ReadValue(target);
        }

        public void Assign(object target)
        {
            TField value = ReadValue(target);
            // Two nulls count as unchanged and one null counts as a change; otherwise Equals
            // decides. Example: lastValue 3 and value 5 notify observers with (3, 5).
            bool bothNull = value == null && lastValue == null;
            bool oneNull = (value != null && lastValue == null) || (value == null && lastValue != null);
            if (!bothNull)
            {
                if (oneNull || !value.Equals(lastValue))
                {
                    foreach (IRecordEditor observer in observers)
                    {
                        observer.UpdateField(target, fieldName, lastValue, value);
                    }
                }
            }
            // Stored even when nothing changed, so the next Assign compares against the latest
            // read.
            lastValue = value;
        }

        private TField ReadValue(object target)
        {
            if (field != null)
            {
                return (TField)field.GetValue(target);
            }
            return (TField)property.GetValue(target);
        }

        public void Register(IRecordEditor observer)
        {
            observers.Add(observer);
        }

        public bool HasObserver(object callback)
        {
            for (int i = 0; i < observers.Count; i++)
            {
                if (observers[i].Matches(callback))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes only the first matching observer, and throws ArgumentException when none
        /// matches.
        /// </summary>
        public void Remove(object callback)
        {
            for (int i = 0; i < observers.Count; i++)
            {
                if (observers[i].Matches(callback))
                {
                    observers.RemoveAt(i);
                    return;
                }
            }
            throw new ArgumentException(StringTable.GetString220());
        }

        /// <summary>
        /// Returns the value from the last read rather than reading the target again.
        /// </summary>
        public object Current()
        {
            return lastValue;
        }
    }
}
