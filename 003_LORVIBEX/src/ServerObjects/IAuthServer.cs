using System.Collections.Generic;
using System.Threading.Tasks;

namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// Contract for one token issuer: signing keys by key id, accepted audiences and identity
    /// lookups from a token.
    /// </summary>
    public interface IAuthServer
    {
        string Id { get; }
        AuthContext Context { set; }
        Task Refresh();
        ICollection<string> GetKeyIds();
        object GetKey(string keyId);
        ICollection<string> GetAudiences();
        bool Default { get; }
        string GetUniqueId(string token);
        List<string> GetGroups(string token);
    }
}
