/*
 * Serializable pair of version strings, for storage and for the library.
 */
using System;

namespace LORVIBEX.ServerObjects
{
    [Serializable]
    public class ServerObjectsVersion
    {
        public string Storage;
        public string Library;
    }
}
