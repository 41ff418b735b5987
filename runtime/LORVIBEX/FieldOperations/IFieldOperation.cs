using System;

namespace LORVIBEX.FieldOperations
{
    /// <summary>
    /// Defines operator comparison for relationals between expected value and actual value for server object properties.
    /// </summary>
    public interface IFieldOperation
    {
        /// <summary>
        /// Returns true or false depending if actual value is consistent with relational property value provided by parameter.
        /// </summary>
        /// <param name="value">Actual value of a property being compared to relational property value.</param>
        /// <param name="type">Type of the object to convert both values to.</param>
        /// <returns>
        /// True or false depending if operator comparison has been satisfied.
        /// </returns>
        bool Satisfied(object value, Type type);
    }
}
