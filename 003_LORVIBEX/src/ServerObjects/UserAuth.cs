using LORVIBEX.Networking;
using MsgPack.Serialization;
using Newtonsoft.Json;

namespace LORVIBEX.ServerObjects;

/// <summary>
/// Identity and group list carried for an authenticated user.
/// </summary>
public class UserAuth
{
    public string UniqueId;
    public System.Collections.Generic.List<string> Groups;
}
