/*
 * The negation of the Equal check, with the same exact-type requirement: true when the field value
 * differs from the stored value.
 */
using System;
using LORVIBEX.FieldOperations;

namespace LORVIBEX.FieldOperations
{
    public class NotEqual<T> : IFieldOperation
    {
        private T _value;

        public NotEqual(T value)
        {
            _value = value;
        }

        public bool Satisfied(object value, System.Type type)
        {
            Type argumentType = typeof(T);
            if (argumentType != type)
            {
                throw new InvalidCastException("The type of this operation does not match the type of the field, '" + argumentType + "' supplied, '" + type + "' expected.");
            }

            // The helper treats two nulls as equal, so NotEqual<string>(null) is false for a null
            // field and true for any other value.
            return FieldOperationHelper.Equals<T>((T)value, _value) == false;
        }

        public override string ToString()
        {
            return "!= " + (_value == null ? "null" : _value.ToString());
        }
    }
}
