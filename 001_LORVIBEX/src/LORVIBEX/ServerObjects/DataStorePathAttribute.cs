using System;
using System.IO;

namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// Used to bind an instance variable in a server object to the data store.
    /// </summary>
    public class DataStorePathAttribute : Attribute
    {
        private string path;

        public DataStorePathAttribute(string path)
        {
            this.path = path;
        }

        public string GetPath(string id)
        {
            // For example, path "saves", id "p1" and variable "hp" give "saves/p1/hp" where the
            // separator is '/'.
            return this.path + Path.DirectorySeparatorChar + id;
        }

        public string GetPath(string id, string variable)
        {
            return this.path + Path.DirectorySeparatorChar + id + Path.DirectorySeparatorChar + variable;
        }
    }
}
