/*
 * Answers the runtime's token questions for the game's single auth server: one key id and
 * symmetric key, one audience, and the user's id and groups read from token fields through
 * Registry.GetField.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LORVIBEX.ServerObjects;

// The game's auth server: one symmetric key; the token's "sub" is the user's id, its "groups" the user's groups.
public class ExampleAuthServer : IAuthServer
{
    public string Id => "example";
    public bool Default => true;
    public AuthContext Context { set { } }
    public Task Refresh() { return Task.CompletedTask; }
    public ICollection<string> GetKeyIds() { return new List<string> { "key1" }; }
    public object GetKey(string keyId) { return System.Text.Encoding.UTF8.GetBytes("example-secret-key-of-32-bytes!!"); }
    public ICollection<string> GetAudiences() { return new List<string> { "example" }; }
    public string GetUniqueId(string token) { return Registry.GetField<string>(token, "sub") ?? string.Empty; }
    public List<string> GetGroups(string token)
    {
        var groups = Registry.GetField<object>(token, "groups");
        // A string is checked first because it is also IEnumerable and would split into
        // characters: "vip" gives [vip], a list [vip, beta] gives both, and a missing or other
        // value gives no groups.
        if (groups is string group) return new List<string> { group };
        return groups is IEnumerable list ? list.Cast<object>().Select(g => g.ToString()).ToList() : new List<string>();
    }
}
