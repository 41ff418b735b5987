using System;
using App.Text;

namespace LORVIBEX.Networking
{
    /// <summary>
    /// Utility methods to get objects for exception names and to throw exceptions.
    /// Client has to use and share the same exceptions as the server, or else a new class name has to be added to the client side
    /// as well, or there will be no exception throwing.
    /// </summary>
    public class Utility
    {
        /// <summary>
        /// The name is prefixed with the exceptions namespace before the type is looked up.
        /// </summary>
        /// <param name="typeName">The class name of the Exception.</param>
        /// <returns></returns>
        public static Exception GetExceptionByType(string typeName)
        {
            // Type.GetType returns null when the prefixed name is not found, and
            // Activator.CreateInstance then throws ArgumentNullException. The class also needs a
            // public parameterless constructor.
            return (Exception)Activator.CreateInstance(Type.GetType(StringTable.GetString105() + typeName));
        }

        /// <summary>
        /// Useful for lookup of a Exception class by name.
        /// </summary>
        /// <param name="exceptionName"></param>
        public static void ThrowExceptionsByName(string exceptionName)
        {
            // Only names declared in AllowedExceptions are thrown. The match is exact and
            // case-sensitive, and an unmatched or null name returns without throwing.
            foreach (string name in Enum.GetNames(typeof(AllowedExceptions)))
            {
                if (name.Equals(exceptionName))
                    throw Utility.GetExceptionByType(name);
            }
        }
    }
}
