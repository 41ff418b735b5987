using System.Collections.Generic;
using LORVIBEX.Networking;

namespace LORVIBEX.ServerObjects;

/// <summary>
/// List of auth server ids; starts empty rather than null.
/// </summary>
public class AuthServerConfigs
{
    public List<string> allowedAuthServerIds = new List<string>();
}
