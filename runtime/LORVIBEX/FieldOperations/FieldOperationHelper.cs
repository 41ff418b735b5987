/*
 * Equality that tolerates null, shared by the comparison operations.
 */
using System;

namespace LORVIBEX.FieldOperations
{
    public static class FieldOperationHelper
    {
        public static bool Equals<T>(T currentValue, T expectedValue)
        {
            // currentValue.Equals(expectedValue) alone cannot be used because calling Equals on null throws.
            if (currentValue == null && expectedValue == null)
            {
                return true;
            }
            else if ((currentValue == null && expectedValue != null) || (currentValue != null && expectedValue == null))
            {
                return false;
            }
            else
            {
                // Both values are non-null here, so the current value's Equals decides. For a
                // reference type without an override, that means reference identity.
                return currentValue.Equals(expectedValue);
            }
        }
    }
}
