/*
 * Picks one string at random from an array and returns it as an absolute Uri. It returns null when
 * the array is null or empty or when the picked string is not a well-formed absolute URI.
 */
using System;

namespace LORVIBEX.Settings
{
    public static class UriSelectionUtils
    {
        public static Uri GetRandomUri(string[] uris)
        {
            if (uris == null || uris.Length == 0)
                return null;

            string uriString = GetRandomString(uris);
            if (Uri.IsWellFormedUriString(uriString, UriKind.Absolute))
            {
                return new Uri(uriString);
            }
            else
            {
                return null;
            }
        }

        static string GetRandomString(string[] array)
        {
            Random random = new Random();
            int index = random.Next(array.Length);
            return array[index];
        }
    }
}
