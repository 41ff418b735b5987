using LORVIBEX.Settings;
using UnityEngine;
using UnityEngine.Networking;

namespace LORVIBEX
{
    public class SyncerConfigs
    {
        /// <summary>
        /// The data store to use for the Syncer.
        /// </summary>
        public DataStore DataStore { get; set; }
        public bool SimulateBackend { get; set; }
        /// <summary>
        /// Supplies the backend addresses; RuntimeSettings.GetUriProvider builds one from the
        /// active DeployEnv.
        /// </summary>
        public IUriProvider UriProvider { get; set; }
    }
}
