/*
 * Holds the base data-store path declared on a server object and builds per-object paths from it
 * by joining with "/", so a path "players" gives "players/7" for id "7" and "players/7/score" when
 * "score" is added as the variable.
 */
using System;

namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// Declare the path for the ServerObject to load and save for its persistent data.
    /// </summary>
    public class DataStorePathAttribute : Attribute
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="path">Path for the data store of this Server Object.</param>
        public DataStorePathAttribute(string path)
        {
            m_path = path;
        }

        /// <summary>
        /// Returns a ready path that has been concatenated with the id (SOID suffix) of the
        /// requested Server Object.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public string GetPath(string id)
        {
            // No separator is trimmed, so a base path ending in "/" yields a doubled slash.
            return m_path + "/" + id;
        }

        /// <summary>
        /// Returns a ready path that has been concatenated with the id (SOID suffix) of the
        /// requested Server Object plus another variable.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public string GetPath(string id, string variable)
        {
            return m_path + "/" + id + "/" + variable;
        }

        /// <summary>
        /// Set once by the constructor and only read afterward.
        /// </summary>
        private string m_path;
    }
}
