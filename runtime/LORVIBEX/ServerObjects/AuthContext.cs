/*
 * Bundles the logger and server environment handed to an auth server. Both are set in the
 * constructor and have private setters, so outside code cannot replace them.
 */
namespace LORVIBEX.ServerObjects
{
    public class AuthContext
    {
        private IGPFLogger _logger;
        private ServerEnv _env;

        public IGPFLogger Logger { get => _logger; private set => _logger = value; }
        public ServerEnv Env { get => _env; private set => _env = value; }

        public AuthContext(IGPFLogger logger, ServerEnv env)
        {
            Logger = logger;
            Env = env;
        }
    }
}
