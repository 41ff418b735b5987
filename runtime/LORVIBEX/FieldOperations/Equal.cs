/*
 * Checks a field value against one stored value of type T. The field's declared type must be
 * exactly T, and equality goes through FieldOperationHelper.Equals, so null matches only null.
 */
using System;
using LORVIBEX.FieldOperations;

namespace LORVIBEX.FieldOperations
{
    public class Equal<T> : IFieldOperation
    {
        private T _value;

        public Equal(T value)
        {
            _value = value;
        }

        public bool Satisfied(object value, System.Type type)
        {
            Type argumentType = typeof(T);
            // The match must be exact, so a field declared as int? does not match Equal<int>.
            if (argumentType != type)
            {
                throw new InvalidCastException($"The type of this operation does not match the type of the field. '{argumentType}' supplied when expecting '{type}'.");
            }

            return FieldOperationHelper.Equals<T>((T)value, _value);
        }

        public override string ToString()
        {
            if (_value == null)
            {
                return "Is Null";
            }

            return "== " + _value.ToString();
        }
    }
}
