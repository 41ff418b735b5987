using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jose;
using System.Security.Cryptography;
using System.Reflection;
using App.Text;

namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// UniqueId is matched against a server object id suffix and its current owner. Groups is
    /// searched with Contains.
    /// </summary>
    public class UserAuth
    {
        public string UniqueId;
        public List<string> Groups;
    }

    /// <summary>
    /// Used when registering server objects to get a list of allowed auth servers.
    /// </summary>
    public class AuthServerConfigs
    {
        // Id must be the same as from IAuthServer.Id
        public List<string> allowedAuthServerIds = new List<string>();
    }

    /// <summary>
    /// PreAccess sets at most one of these flags. Both stay false for the other auth types.
    /// </summary>
    public class PreAccessResult
    {
        /// <summary>
        /// If an authentication is not needed to access the particular server object id this is set to true.
        /// </summary>
        public bool noAuthRequired;
        /// <summary>
        /// If this is set to true, the UserAuth can be excluded meaning that the user is not authenticated and it will
        /// still have access to the server object id. The user id will be set to to the suffix in the server object id.
        /// </summary>
        public bool requiresOwner;
        public string errorMessage = "";
    }

    /// <summary>
    /// Defaults to failure with an empty message. HasAccess sets success only after every
    /// applicable check passes.
    /// </summary>
    public class AccessResult
    {
        /// <summary>
        ///  Boolean used by the caller of HasAccess to tell if the user have access or not.
        /// </summary>
        public bool success;
        /// <summary>
        /// Boolean used by the caller of HasAccess to tell if they should take the server object.
        /// This currently happens when a server object has auth type `DELAYED_OWN` or `OWN` and the server object's
        /// owner is not yet set.
        /// </summary>
        public bool takeServerObject;
        /// <summary>
        /// A string used by the caller of HasAccess to see what error occurred if the success is false.
        /// </summary>
        public string errorMessage = "";
    }

    /// <summary>
    /// The auth server tables are static, so Initialize affects every later Verify in the process.
    /// </summary>
    public class Auth
    {
        /// <summary>
        /// Used to describe what the JWT token header is like.
        /// </summary>
        public class JoseHeader
        {
            public string alg;
            public string jku;
            public string jwk;
            public string kid;
            public string x5u;
            public string[] x5c;
            public string x5t;
            public string typ;
            public string cty;
            public string[] crit;
        }

        /// <summary>
        /// Used to describe what the JWT token claims section is like.
        /// This is not all claims, a lot have been omitted.
        /// </summary>
        public class JsonWebToken
        {
            public string iss;
            public string sub;
            public string aud;
            public long? exp;
            public long? nbf;
            public long? iat;
            public string jti;
        }

        /// <summary>
        /// Lists all the ids of the implemented auth servers by searching for types implementing IAuthServer in the given assembly.
        /// Creates an instance of each auth server to retrieve the id.
        /// </summary>
        public static List<string> ListAllAuthServerIds(Assembly assembly)
        {
            // Every concrete IAuthServer needs a public parameterless constructor, because
            // Activator throws otherwise.
            List<string> ids = new List<string>();
            foreach (var type in assembly.GetTypes())
            {
                if (type.IsAbstract || type.IsInterface)
                {
                    continue;
                }
                HashSet<Type> interfaces = new HashSet<Type>(type.GetInterfaces());
                if (!interfaces.Contains(typeof(IAuthServer)))
                {
                    continue;
                }

                var authServer = Activator.CreateInstance(type) as IAuthServer;
                // Ids are not deduplicated, so two types reporting the same Id both appear.
                ids.Add(authServer.Id);
            }

            return ids;
        }

        private static List<IAuthServer> _authServers = new List<IAuthServer>();
        // Audience is used for the connection id to decide which auth server to use, and it's also used
        // to decide what access token from the front to use.
        private static Dictionary<string, IAuthServer> _authServerByAudience = new Dictionary<string, IAuthServer>();

        /// <summary>
        /// A null config registers nothing, and then Verify returns null for every token. Only
        /// servers whose Id is listed in allowedAuthServerIds are registered.
        /// </summary>
        public static void Initialize(Assembly assembly, AuthServerConfigs authServerConfigs, IGPFLogger logger)
        {
            if (authServerConfigs == null)
            {
                return;
            }

            foreach (var type in assembly.GetTypes())
            {
                if (type.IsAbstract || type.IsInterface)
                {
                    continue;
                }
                HashSet<Type> interfaces = new HashSet<Type>(type.GetInterfaces());
                if (!interfaces.Contains(typeof(IAuthServer)))
                {
                    continue;
                }

                var authServer = Activator.CreateInstance(type) as IAuthServer;
                if (authServerConfigs.allowedAuthServerIds.Contains(authServer.Id) && !_authServers.Contains(authServer))
                {
                    // Each registered server gets its own context holding the given logger and a
                    // new ServerEnv.
                    authServer.Context = new AuthContext(logger, new ServerEnv());

                    _authServers.Add(authServer);
                    foreach (var audience in authServer.GetAudiences())
                    {
                        // The last server registered for an audience wins if two servers share
                        // one.
                        _authServerByAudience[audience] = authServer;
                    }
                }
            }
        }

        /// <summary>
        /// Verifies a JWT token by first fetching the correct public key and the correct auth server implementation.
        /// </summary>
        public static async Task<UserAuth> Verify(string token, DateTime now, IGPFLogger logger)
        {
            JoseHeader header;
            string aud;
            try
            {
                // Header and payload are read here without checking the signature, only to choose
                // the auth server. A malformed token returns null.
                header = JWT.Headers<JoseHeader>(token);
                aud = JWT.Payload<JsonWebToken>(token).aud;
            }
            catch (Exception e)
            {
                return null;
            }

            // Get correct instance of IAuthServer.
            if (!_authServerByAudience.ContainsKey(aud))
            {
                // A token whose audience maps to no registered server returns null.
                return null;
            }

            IAuthServer currentAuthServer = _authServerByAudience[aud];
            try
            {
                // A failing refresh returns null, the same as an unknown token.
                await currentAuthServer.Refresh();
            }
            catch (Exception e)
            {
                return null;
            }

            // Get correct key
            string keyId = header.kid;

            // The key is chosen by the header's kid, so the auth server must know every kid it
            // issues.
            object key = currentAuthServer.GetKey(keyId);

            // Decode checks the signature with this key. Exceptions from Decode and from the claim
            // checks are not caught, so they reach the caller instead of becoming null.
            JsonWebToken obj = JWT.Decode<JsonWebToken>(token, key);
            Verify(obj, now);

            var json = JWT.Payload<Dictionary<string, object>>(token);

            var userResult = new UserAuth();
            // The id and groups come from the auth server's own reading of the token, not from the
            // JsonWebToken fields.
            userResult.UniqueId = currentAuthServer.GetUniqueId(token);
            userResult.Groups = currentAuthServer.GetGroups(token);
            return userResult;
        }

        /// <summary>
        /// Encodes a test payload with HS256, decodes it again and reads back its payload.
        /// </summary>
        public void VerifyRSAToken()
        {
            byte[] securePayload = new byte[] { 1, 2, 3, 0, 255 };
            byte[] key = Convert.FromBase64String("UExBQ0VIT0xERVJfS0VZ");
            String securedString = JWT.EncodeBytes(securePayload, key, JwsAlgorithm.HS256);

            JWT.DecodeBytes(securedString, key);

            byte[] payloadBytes = JWT.PayloadBytes(securedString, true);
        }


        /// <summary>
        /// Verifies the nbf and exp claims.
        /// </summary>
        private static void Verify(JsonWebToken body, DateTime now)
        {
            // Exp is checked first. A token with no exp throws before nbf is looked at.
            VerifyExp(body, now);
            VerifyNbf(body, now);
        }

        /// <summary>
        /// Verifies the exp claim.
        /// </summary>
        private static void VerifyExp(JsonWebToken body, DateTime now)
        {
            if (body.exp == null)
            {
                throw new ArgumentNullException("Exp. System time can not be compared if exp is null.");
            }

            // For example, exp = 100 with now at 101 seconds after the Unix epoch throws. An exp
            // equal to now still passes because the comparison is strict.
            DateTime exp = DateTimeOffset.FromUnixTimeSeconds((long)Convert.ChangeType(body.exp, typeof(long))).DateTime;
            // ToUniversalTime treats a DateTime of Unspecified kind as local time, so callers
            // should pass UTC or local time, not unspecified times.
            var utcNow = now.ToUniversalTime();
            if (exp < utcNow)
            {
                throw new TimeoutException(StringTable.GetString114());
            }
        }

        /// <summary>
        /// Verifies the nbf claim.
        /// </summary>
        private static void VerifyNbf(JsonWebToken body, DateTime now)
        {
            // With no nbf the token has no lower time bound. An nbf equal to now passes.
            if (body.nbf != null)
            {
                var tmp = DateTimeOffset.FromUnixTimeSeconds((long)Convert.ChangeType(body.nbf, typeof(long)));
                var nbf = tmp.DateTime;
                var utcNow = now.ToUniversalTime();
                if (nbf > utcNow)
                {
                    throw new TimeoutException($"Token is not valid yet. utcNow={utcNow}. nbf:{nbf}");
                }
            }
        }


        /// <summary>
        /// This is the first thing always called by the gateway. This method is used to see if the server object that doesn't
        /// require auth stipulated by `PreAccess` should still be accessed with user access from `HasAccess`.
        /// </summary>
        public static PreAccessResult PreAccess(SOID soID)
        {
            // Any auth type other than OWN, DELAYED_OWN or NONE leaves both flags false, so user
            // access is decided by HasAccess.
            PreAccessResult result = new PreAccessResult();
            // Get auth group for soid id
            SOAuth auth = Registry.GetInfo(soID).AuthType;
            // If the soid is an owner auth group, we will not fail the access if the user id doesn't match the given suffix.
            if (auth == SOAuth.OWN || auth == SOAuth.DELAYED_OWN)
            {
                result.requiresOwner = true;
            }
            else if (auth == SOAuth.NONE)
            {
                result.noAuthRequired = true;
            }

            return result;
        }

        /// <summary>
        /// This is the main method that should be used to see if the $auth has access to soid. Takes 'takeServerObject' designed for DELAYED_OWN
        /// registration that takes the server object id if the server object id has not yet been taken by owner.
        /// </summary>
        public static AccessResult HasAccess(UserAuth auth, SOID soID, string currentOwner)
        {
            // The order of the checks matters. NONE returns first, then a missing user, then
            // groups, then the ownership rules. Later branches rely on the earlier ones having
            // rejected a null user.
            AccessResult result = new AccessResult();
            ServerObjInfo info = Registry.GetInfo(soID);
            // Get auth groups for soid id
            SOAuth soAuthType = info.AuthType;

            // If no auth it's anyone who access to this server object.
            if (soAuthType == SOAuth.NONE)
            {
                result.success = true;
                return result;
            }

            // If auth is null aka no access, and we are not doing a delayed auth, return failure and an empty message.
            if (soAuthType != SOAuth.DELAYED_OWN && auth == null)
            {
                // Past this point auth is null only for DELAYED_OWN, so the OWN and ID_IS_GROUP
                // branches can read auth safely.
                result.errorMessage = $"No access to {soID}";
                return result;
            }

            // If the soid requires groups, the user must be part of every one of them.
            var soidGroups = info.AuthGroups;
            // A null group list skips the group check, and an empty list always passes it.
            if (soidGroups != null)
            {
                if (auth == null)
                {
                    // This is only possible as a delayed owner server object without a current owner.
                    string soidGroupsString = string.Join(";", soidGroups);
                    result.errorMessage = $"User does not have access, expected one of groups: '{soidGroupsString}' for {soID}";
                    return result;
                }
                else
                {
                    // Every missing group is collected so the error names all of them, not only
                    // the first.
                    List<string> missingGroups = new List<string>();
                    foreach (var soidGroup in soidGroups)
                    {
                        if (!auth.Groups.Contains(soidGroup))
                        {
                            missingGroups.Add(soidGroup);
                        }
                    }

                    if (missingGroups.Count > 0)
                    {
                        string missingGroupsString = string.Join(";", missingGroups);
                        result.errorMessage = string.Format(StringTable.GetString118(), missingGroupsString, soID);
                        return result;
                    }
                }
            }

            // If the provided id only have the right to access instances with the same id, and both parts
            // have not been given, it will always be true here.
            if (soAuthType == SOAuth.UNIQUE)
            {
                // The id suffix must equal the user id. For example, suffix "42" requires UniqueId
                // "42".
                if (soID.Suffix.ToString() != auth.UniqueId)
                {
                    result.errorMessage = $"User does not own  {soID}.";
                    return result;
                }
            }

            // Usually meaning server instances, the auth already match
            if (soAuthType == SOAuth.ID_IS_GROUP)
            {
                // For ID_IS_GROUP the suffix itself must be one of the user's groups.
                if (!auth.Groups.Contains(soID.Suffix.ToString()))
                {
                    result.errorMessage = $"User is not in the group '{soID}'.";
                    return result;
                }
            }

            if (soAuthType == SOAuth.OWN)
            {
                // An empty or whitespace owner lets the caller take the object. Any other owner
                // different from this user is rejected.
                if (currentOwner != auth.UniqueId)
                {
                    // get or set owner
                    if (string.IsNullOrWhiteSpace(currentOwner))
                    {
                        result.takeServerObject = true;
                    }
                    else
                    {
                        result.errorMessage = $"Server object '{soID}' is already owned by someone else.";
                        return result;
                    }
                }
            }

            // Unowned with a user means take the object. Unowned without a user succeeds without
            // taking it. Owned means the user must be the owner.
            if (soAuthType == SOAuth.DELAYED_OWN)
            {
                // Not owned
                if (string.IsNullOrWhiteSpace(currentOwner) && auth != null)
                {
                    result.takeServerObject = true;
                }
                // Owned
                else if (!string.IsNullOrWhiteSpace(currentOwner))
                {
                    // Something wrong when it cam to either the auth or the current owner
                    if (auth == null || auth.UniqueId != currentOwner)
                    {
                        result.errorMessage = $"Server object '{soID}' is already owned by someone else.";
                        return result;
                    }
                }
            }

            // The caller may still need to take the object when takeServerObject is set.
            result.success = true;
            return result;
        }
    }
}
