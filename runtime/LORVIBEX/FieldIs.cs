/*
 * Factory helpers for IFieldOperation conditions; each method only constructs the matching
 * operation type with its arguments.
 */
using LORVIBEX.FieldOperations;
using System.Collections.Generic;

namespace LORVIBEX
{
	public static class FieldIs
    {
        public static IFieldOperation Initialized()
        {
            return new Initialized();
        }

        public static IFieldOperation Equal<T>(T value)
        {
            return new Equal<T>(value);
        }

        public static IFieldOperation NotEqual<T>(T value)
        {
            return new NotEqual<T>(value);
        }

        public static IFieldOperation WithCount(int value)
        {
            return new WithCount(value);
        }

        public static IFieldOperation EqualToItemIn<T>(ICollection<T> values)
        {
            return new EqualToItemIn<T>(values);
        }
        /// <summary>
        /// The two- and three-item overloads wrap their arguments in an array and pass it to
        /// EqualToItemIn&lt;T&gt;.
        /// </summary>
        public static IFieldOperation EqualToItemIn<T>(T item1, T item2)
        {
            return new EqualToItemIn<T>(new[] { item1, item2 });
        }
        public static IFieldOperation EqualToItemIn<T>(T item1, T item2, T item3)
        {
            return new EqualToItemIn<T>(new[] { item1, item2, item3 });
        }
    }
}
