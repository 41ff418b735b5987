/*
 * Compares the element count of a collection field with a fixed expected number.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using LORVIBEX.FieldOperations;

namespace LORVIBEX.FieldOperations
{
    public class WithCount : IFieldOperation
    {
        private int _expectedCount;

        public WithCount(int expectedCount)
        {
            _expectedCount = expectedCount;
        }

        public bool Satisfied(object value, System.Type type)
        {
            // The declared type must implement the non-generic ICollection, as List<T> and arrays
            // do. A type that implements only ICollection<T> throws here.
            if (type.GetInterface(nameof(ICollection)) == null)
            {
                throw new InvalidCastException("This operation only support lists.");
            }

            return (value as ICollection).Count == _expectedCount;
        }

        public override string ToString()
        {
            return $"Count == {_expectedCount}";
        }
    }
}
