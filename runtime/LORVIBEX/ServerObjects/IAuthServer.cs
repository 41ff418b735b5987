using System.Collections.Generic;
using System.Threading.Tasks;

namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// Authentication interface for games so that they can pass auth between LORVIBEX, Mods and 3rd party.
    /// Assumes a basic model of RSA keypairs and audience claims and allows simple keyList lookup function.
    /// </summary>
    public interface IAuthServer
    {
        /// <summary>
        /// Identifies this auth server among several; Default marks the one used when none is
        /// chosen.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Write-only, so the server receives its context but never hands it back out.
        /// </summary>
        AuthContext Context { set; }

        /// <summary>
        /// Refreshes key material, so key ids and keys may change after it completes.
        /// </summary>
        Task Refresh();

        ICollection<string> GetKeyIds();

        /// <summary>
        /// The key is returned as object, so callers must cast it to the type their token
        /// validation expects.
        /// </summary>
        object GetKey(string keyId);

        /// <summary>
        /// Called during Authentication to enforce audience claims.
        /// The list should be filled with domains of Companies and Mod that utilize JWT and are authorized to use
        /// Server Objects registered under this Key.
        /// </summary>
        ICollection<string> GetAudiences();

        bool Default { get; }

        /// <summary>
        /// Returns JWT's UniqueID - "sub" or string.Empty = no UniqueId available.
        /// </summary>
        string GetUniqueId(string token);

        /// <summary>
        /// Returns groups associated with the auth object.
        /// </summary>
        List<string> GetGroups(string token);
    }
}
