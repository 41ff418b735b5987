using System.Collections.Generic;
using System.Threading.Tasks;

namespace LORVIBEX
{
    /// <summary>
    /// Interface to implement Client side Authentication logic (acquiring, refreshing tokens, error handling, etc.)
    /// </summary>
    public interface IAuthClient
    {
        /// <summary>
        /// Returns AuthToken which will be passed to Authentication method during Session start.
        /// </summary>
        Task<string> GetAuthToken();

        /// <summary>
        /// Will be called if there was an error during SignInToLORVIBEX, error message passed.
        /// </summary>
        void OnError(string error);

        /// <returns>
        /// Returns JWT's UniqueId - "sub" or string.Empty = no UniqueId available.
        /// </returns>
        string GetUniqueId();

        /// <summary>
        /// Called when there is Error within Authentication on LORVIBEX, user will probably want to implement signing user
        /// out of their 3rd party of signing back in.
        /// </summary>
        event System.Action signOut;

        /// <returns>
        /// Returns groups associated with the auth object.
        /// </returns>
        List<string> GetGroups();
    }
}
