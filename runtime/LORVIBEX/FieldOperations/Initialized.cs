/*
 * A field counts as initialized when it holds something other than its empty or default value.
 */
using System;

namespace LORVIBEX.FieldOperations
{
    /// <summary>
    ///     Operation used to tell if a field is initialized or not.
    /// </summary>
    public class Initialized : IFieldOperation
    {
        public bool Satisfied(object value, Type type)
        {

            // A string is set only when it is non-empty, so both "" and null fail.
            if (type == typeof(string))
            {
                return !string.IsNullOrEmpty((string)value);
            }
            else if (!type.IsValueType || value == null)
            {
                return value != null;
            }
            else
            {
                // For a value type this is its default, such as 0 for int, so an int field holding
                // 0 reports false.
                object defaultValue = Activator.CreateInstance(type);
                return !value.Equals(defaultValue);
            }
        }

        public override string ToString()
        {
            return "Has been initialized.";
        }
    }
}
