using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Jose;

namespace LORVIBEX.ServerObjects
{
    /// <summary>Handles all authentication and security for the Server.</summary>
    public class Auth
    {
        /// <summary>Reads from an Assembly and extracts the Auth Server IDs, as defined by 
        /// the IAuthServer class instances.</summary>
        /// <param name="a">Assembly</param>
        /// <returns>Authentication Server IDs</returns>
        public static List<string> ListAllAuthServerIds(Assembly a)
        {
            var returnList = new List<string>();
            var types = a.GetTypes();
            foreach(var type in types)
            {
                if (!type.IsAbstract && !type.IsInterface)
                {
                    var ifaces = new HashSet<Type>(type.GetInterfaces());
                    if (ifaces.Contains(typeof(IAuthServer)))
                    {
                        var instance = Activator.CreateInstance(type) as IAuthServer;
                        returnList.Add(instance.Id);
                    }
                }
            }
            return returnList;
        }

        /// <summary>Reads from an Assembly and registers the allowed Auth Servers by
        /// each of their audiences.</summary>
        /// <param name="a">Assembly</param>
        /// <param name="authServerConfigs">Configuration with the allowed Auth Server IDs.</param>
        /// <param name="logger">Logger handed to the Auth Servers.</param>
        public static void Initialize(Assembly a, AuthServerConfigs authServerConfigs, IGPFLogger logger)
        {
            if (authServerConfigs == null)
                return;
            var types = a.GetTypes();
            foreach (var type in types)
            {
                if (!type.IsAbstract && !type.IsInterface)
                {
                    var ifaces = new HashSet<Type>(type.GetInterfaces());
                    if (ifaces.Contains(typeof(IAuthServer)))
                    {
                        var instance = Activator.CreateInstance(type) as IAuthServer;
                        if (authServerConfigs.allowedAuthServerIds.Contains(instance.Id) && !authServers.Contains(instance))
                        {
                            var context = new AuthContext(logger, new ServerEnv());
                            instance.Context = context;
                            authServers.Add(instance);
                            var audiences = instance.GetAudiences();
                            foreach (var audience in audiences)
                            {
                                authServerIdVsInstance[audience] = instance;
                            }
                        }
                    }
                }
            }
        }

        private static List<IAuthServer> authServers = new List<IAuthServer>();
        private static Dictionary<string, IAuthServer> authServerIdVsInstance = new Dictionary<string, IAuthServer>();

        /// <summary>Default constructor for Auth. This is a static class and any outside instances
        /// will have no impact on the static class.</summary>
        public Auth()
        {
        }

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
        public class JsonWebToken
        {
            //   iss   Issuer: This claim identifies the entity that issued the JWT.
            //   sub   Subject: This claim identifies the principal (in this case, the user) that the token is about. 
            //         The sub claim is unique only within the domain of the issuer (iss) claim.
            //   aud   Audience: This claim identifies the recipient or recipients that the token is intended for.
            //   exp   Expiration time: The expiration time after which the token must not be accepted for processing. 
            //         Represented in seconds since the Unix epoch (January 1, 1970, 00:00:00 UTC).
            //   nbf   Not before: The time before which the token must not be accepted for processing.
            //   iat   Issued at: The time at which the JWT was issued, represented in seconds since the Unix epoch.
            //   jti   JWT ID: A unique identifier for the JWT. Can be used to prevent token reuse or to provide additional 
            //         information about the token.

            public string iss;
            public string sub;
            public string aud;
            public long? exp;
            public long? nbf;
            public long? iat;
            public string jti;
        }

        public static async Task<UserAuth> Verify(string token, DateTime now, IGPFLogger logger)
        {
            Auth.JoseHeader header;
            string audience;
            try
            {
                header = Jose.JWT.Headers<Auth.JoseHeader>(token);
                var payload = Jose.JWT.Payload<Auth.JsonWebToken>(token);
                audience = payload.aud;
            }
            catch
            {
                return null;
            }
            if (audience == null || !authServerIdVsInstance.ContainsKey(audience))
                return null;
            var authServer = authServerIdVsInstance[audience];

            try
            {
                await authServer.Refresh();
            }
            catch
            {
                return null;
            }

            var kid = header.kid;
            var keyToken = authServer.GetKey(kid);

            var decodedToken = Jose.JWT.Decode<Auth.JsonWebToken>(token, keyToken);

            // Verify time (not expired)
            CheckExpired(decodedToken, now);

            var moreInfo = Jose.JWT.Payload<Dictionary<string, object>>(token);

            return new UserAuth
            {
                UniqueId = authServer.GetUniqueId(token),
                Groups = authServer.GetGroups(token)
            };
        }

        public void VerifyRSAToken()
        {
            var payload = new byte[] { 1, 2, 3, 0, 255 };
            var key = Convert.FromBase64String(ServerObject.RSA_B64);

            var encoded = Jose.JWT.EncodeBytes(payload, key, JwsAlgorithm.HS256);
            var decoded = Jose.JWT.DecodeBytes(encoded, key);
            var encodedPayload = Jose.JWT.PayloadBytes(encoded);
        }

        private static void CheckExpired(Auth.JsonWebToken token, DateTime now)
        {
            CheckExp(token, now);
            CheckNbf(token, now);
        }

        private static void CheckExp(Auth.JsonWebToken token, DateTime now)
        {
            if (!token.exp.HasValue)
                throw new ArgumentNullException(Constants.TOKEN_MISSING_EXPIRY);
            long seconds = (long)Convert.ChangeType(token.exp, typeof(long));
            var seconds_offset = DateTimeOffset.FromUnixTimeSeconds(seconds);
            var seconds_time = seconds_offset.DateTime;

            var current_time = now.ToUniversalTime();
            if (seconds_time < current_time) throw new TimeoutException(Constants.TOKEN_EXPIRED);
        }

        private static void CheckNbf(Auth.JsonWebToken token, DateTime now)
        {
            if (token.nbf.HasValue)
            {
                long seconds = (long)Convert.ChangeType(token.nbf, typeof(long));
                var seconds_offset = DateTimeOffset.FromUnixTimeSeconds(seconds);
                var seconds_time = seconds_offset.DateTime;

                var current_time = now.ToUniversalTime();
                if (seconds_time > current_time)
                    throw new TimeoutException(Constants.TOKEN_CANNOT_BE_USED + current_time + ", nbf=" + seconds_time);
            }
        }

        public static PreAccessResult PreAccess(SOID soID)
        {
            PreAccessResult returnValue = new PreAccessResult();
            var info = Registry.GetInfo(soID);
            var auth = info.AuthType;
            if (auth == SOAuth.OWN || auth == SOAuth.DELAYED_OWN)
            {
                returnValue.requiresOwner = true;
            }
            else if (auth == SOAuth.NONE)
            {
                returnValue.noAuthRequired = true;
            }
            return returnValue;
        }

        // Checks if a token has access to the server object.
        // @param {UserAuth} auth The user token. (May be null)
        // @param {SOID} soID The SOID of the SO to verify access to.
        // @returns {AccessResult} Access result. Possibility that client needs to take the SO for some access
        // depending on the type of authentication that was required.
        public static AccessResult HasAccess(UserAuth auth, SOID soID, string currentOwner)
        {
            var returnValue = new AccessResult();
            var info = Registry.GetInfo(soID);
            var auth_type = info.AuthType;
            if (auth_type == SOAuth.NONE)
            {
                // SO has no authentication, nothing to verify
                returnValue.success = true;
            }
            else if (auth_type != SOAuth.DELAYED_OWN && auth == null)
            {
                // If the auth is null and auth is needed, declare failure.
                returnValue.errorMessage = "The SO " + soID + " needs authentication and no token is present.";
                return returnValue;
            }
            else
            {
                // The SO has authentication and has been presented with a token. Verify if
                // token is good. Start by verifying groups.
                var requiredGroups = info.AuthGroups;
                if (requiredGroups != null)
                {
                    if (auth == null)
                    {
                        // Special case. This SO requires group authentication and there is no token at all
                        var groupsJoined = String.Join(", ", requiredGroups);
                        returnValue.errorMessage = "The token is not present but the following groups are required: [" +
                            groupsJoined + "] required by the SO " + soID;
                        return returnValue;
                    }
                    var failedGroups = new List<string>();
                    for (var i = 0; i < requiredGroups.Length; i++)
                    {
                        var group = requiredGroups[i];
                        if (!auth.Groups.Contains(group))
                            failedGroups.Add(group);
                    }
                    if (failedGroups.Count > 0)
                    {
                        var failedGroupsJointed = String.Join(", ", failedGroups);
                        returnValue.errorMessage = "The token is missing membership to the following groups: [" +
                            failedGroupsJointed + "] required by the SO " + soID;
                        return returnValue;
                    }
                }

                if (auth_type == SOAuth.ID)
                {
                    // This SO is an ID. I.E Its suffix is constantly assigned to one user.
                    if (soID.Suffix.ToString() != auth.UniqueId)
                    {
                        // Suffix and caller's token are not the same
                        returnValue.errorMessage = "Only one user ID may access the SO " + soID;
                        return returnValue;
                    }

                    returnValue.success = true;
                    return returnValue;
                }

                if (auth_type == SOAuth.ID_IS_GROUP)
                {
                    // This SO is a GROUP type. I.E Its suffix is constantly assigned to one group.
                    if (!auth.Groups.Contains(soID.Suffix.ToString()))
                    {
                        // Suffix and groups are not compatible
                        returnValue.errorMessage = "Only one group ID may access the SO " + soID;
                        return returnValue;
                    }

                    returnValue.success = true;
                    return returnValue;
                }

                if (auth_type == SOAuth.OWN)
                {
                    // Is the current owner the same as the one in the token?
                    if (currentOwner != auth.UniqueId)
                    {
                        // No. But does it have an owner at all?
                        if (string.IsNullOrWhiteSpace(currentOwner))
                        {
                            // It does not! Lets tell the client to take it. Other requirements are met!
                            returnValue.takeServerObject = true;
                        }
                        else
                        {
                            returnValue.errorMessage = "Only the owner may access the SO " + soID;
                            return returnValue;
                        }
                    }
                }

                if (auth_type == SOAuth.DELAYED_OWN)
                {
                    // Is the current owner the same as the one in the token?
                    if (string.IsNullOrWhiteSpace(currentOwner) && (auth != null))
                    {
                        // It does not! Lets tell the client to take it. Other requirements are met!
                        returnValue.takeServerObject = true;
                    }
                    else if (!string.IsNullOrWhiteSpace(currentOwner))
                    {
                        // There is an owner. Is it the same as the one in the token?
                        if ((auth == null) || (auth.UniqueId != currentOwner))
                        {
                            // No. Bail out
                            returnValue.errorMessage = "Only the owner may access the SO " + soID;
                            return returnValue;
                        }
                    }
                }
            }
            returnValue.success = true;
            return returnValue;
        }
    }
}
