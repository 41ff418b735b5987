using System.Threading.Tasks;

namespace LORVIBEX
{
    /// <summary>
    /// Interface is used during LORVIBEX startup to retrieve connection information required to interact with LORVIBEX.
    /// Since most games won't know the host ahead of time (as it's based on Session type) this is required to determine the
    /// needed information to connect properly.
    /// </summary>
    public interface IUriProvider
    {
        /// <summary>
        /// Called during LORVIBEX startup to determine connection information using a specific method.
        /// If a user doesn't want to use the recommended SessionInfoProvider this function will need to be overridden to retrieve the needed information.
        /// 
        /// The function must evaluate the connection information using local instance parameters and throw an error on any failure.
        /// LORVIBEX will add a callback to receive a result of Task of ConnectionInfo when called.
        /// </summary>
        Task<ConnectionInfo> GetConnectionInfo();
    }
}
