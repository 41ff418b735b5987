/*
 * Turns an exception name into a thrown instance, but only if the name is an AllowedExceptions
 * member.
 */
using System;

namespace LORVIBEX.Networking;

public class Utility
{
    public static Exception GetExceptionByType(string typeName)
    {
        var exceptionType = Type.GetType("LORVIBEX.ServerObjects.Exceptions." + typeName);
        return (Exception)Activator.CreateInstance(exceptionType);
    }

    public static void ThrowExceptionsByName(string exceptionName)
    {
        foreach (string name in Enum.GetNames(typeof(AllowedExceptions)))
        {
            // The match is exact and case-sensitive; an unknown name returns without throwing.
            if (name.Equals(exceptionName))
                throw GetExceptionByType(name);
        }
    }
}
