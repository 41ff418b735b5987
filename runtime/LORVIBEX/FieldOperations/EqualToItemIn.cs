/*
 * Checks whether a field value equals any item of a stored collection, after requiring the field's
 * declared type to be exactly T.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using LORVIBEX.FieldOperations;

namespace LORVIBEX.FieldOperations
{
    public class EqualToItemIn<T> : IFieldOperation
    {
        private ICollection<T> _values;

        public EqualToItemIn(ICollection<T> values)
        {
            _values = values;
        }

        public bool Satisfied(object value, System.Type type)
        {
            Type argumentType = typeof(T);
            if (argumentType != type)
            {
                throw new InvalidCastException("The type of this operation does not match the type of the field, '" + argumentType + "' supplied, '" + type + "' expected.");
            }

            T fieldValue = (T)value;
            // The scan stops at the first match. An empty collection always gives false, and a
            // null field matches a null item.
            foreach (var item in _values)
            {
                if (FieldOperationHelper.Equals<T>(fieldValue, item))
                {
                    return true;
                }
            }

            return false;
        }

        public override string ToString()
        {
            // Items are joined with ';', so the values 1 and 2 give "In (1;2)".
            return "In (" + string.Join(";", _values) + ")";
        }
    }
}
