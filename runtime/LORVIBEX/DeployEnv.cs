using LORVIBEX.ServerObjects;
using System;

namespace LORVIBEX
{
    /// <summary>
    /// Data structure used to hold data about a deploy environment.
    /// Used by LORVIBEX to store deploy environments configurations
    /// </summary>
    [Serializable]
    public class DeployEnv
    {
        /// <summary>
        /// Endpoint addresses for this environment.
        /// </summary>
        public string[] URIs;        
        public bool IsSimulated;
        public bool VerifyDeterminismInSimulation;
        public ServerObjectsVersion Versions = new ServerObjectsVersion();
        public Networking.LorvibexSslPinning SslPinning = new Networking.LorvibexSslPinning();
    }
}
