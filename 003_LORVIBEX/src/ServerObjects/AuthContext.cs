using System;

namespace LORVIBEX.ServerObjects
{
    public class AuthContext
    {
        /// <summary> Logger to use on this request context
        /// </summary>
        public IGPFLogger Logger { get; private set; }

        /// <summary> Environment variables
        /// </summary>
        public ServerEnv Env { get; private set; }

        public AuthContext(IGPFLogger logger,  ServerEnv env)
        {
            Logger = logger;
            Env = env;
        }
    }
}
