using System;
using System.Net.Http;
using System.Threading.Tasks;
using LORVIBEX.ServerObjects;
using Newtonsoft.Json;
using UnityEngine;

using LORVIBEX.Networking;

namespace LORVIBEX
{
	/// <summary>
	/// Serialized as part of the settings file, so field names and enum values are what stored
	/// settings bind to.
	/// </summary>
	[Serializable]
	public class DeployEnvSettings
	{
        public BACKEND_TYPE backendType;
        public string CustomURI = String.Empty;
        public LorvibexSslPinning SslPinning = new LorvibexSslPinning(); 

        public bool IsSimulated => backendType == BACKEND_TYPE.SIMULATED;
        /// <summary>
        /// Local server and local Docker are both reached through a URL, so they count as custom
        /// URL here.
        /// </summary>
        public bool IsCustomURL => backendType == BACKEND_TYPE.CUSTOM_URL || backendType == BACKEND_TYPE.LOCAL_SERVER || backendType == BACKEND_TYPE.LOCAL_DOCKER;
        public bool IsFargateTemplate => backendType == BACKEND_TYPE.AWS_FARGATE;

        /// <summary>
        /// Values are explicit and not contiguous; renumbering one changes what existing settings
        /// files load as.
        /// </summary>
        public enum BACKEND_TYPE
        {
            SIMULATED = 0, // Using simulation, nothing to host
            AWS_FARGATE = 4, // Using an AWS Container Task
            CUSTOM_URL = 2, // Using a custom URL present on the settings file

            LOCAL_SERVER = 100, // Using a server on the local machine
            LOCAL_DOCKER = 101 // Using a docker container on the local machine
        }
	}
}
