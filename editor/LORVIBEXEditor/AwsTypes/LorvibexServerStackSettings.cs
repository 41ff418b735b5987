/*
 * Holds the editor's settings for one server stack: its identifier, state flags, storage and
 * service identifiers, DNS, resource sizes, backup, secrets and logging options. Most values are
 * public fields, and the rest are public properties over private fields, so the Json.NET round
 * trip in Copy carries them all except SoSerialization, which Copy shares by reference. GetUri
 * builds an https address from the domain or the public IP, depending on UseDNS.
 */
using System;
using System.Collections.Generic;
using LORVIBEX.Upgrading;
using LORVIBEX.ServerObjects;
using Newtonsoft.Json;

namespace LORVIBEXEditor.AwsTypes
{
	[Serializable]
	public class LorvibexServerStackSettings
	{
		/// <summary>
		/// Returns false when identifier is null; otherwise it takes the identifier's own isValid
		/// flag.
		/// </summary>
		public bool IsValid { get { return this.identifier == null ? false : this.identifier.isValid; } }
		public StackIdentifier identifier = new StackIdentifier();
		public bool Active = true;

		public bool Removed;
		public bool InProgress;
		public bool IsUnsupported;
		public string StackState;

		// Network Info
		string m_storageS3Bucket;
		string m_managementS3Bucket;
		string m_clusterId;
		string m_serviceId;
		string m_publicIP;
		public bool EnableQuic;

		public bool debug;

		/// <summary>
		/// Json.NET skips these private fields but serializes the public properties over them,
		/// which is how Copy carries their values.
		/// </summary>
		public string StorageS3Bucket { get { return this.m_storageS3Bucket; } set { this.m_storageS3Bucket = value; } }
		public string ManagementS3Bucket { get { return this.m_managementS3Bucket; } set { this.m_managementS3Bucket = value; } }
		public string ClusterId { get { return this.m_clusterId; } set { this.m_clusterId = value; } }
		public string ServiceId { get { return this.m_serviceId; } set { this.m_serviceId = value; } }
		public string PublicIp { get { return this.m_publicIP; } set { this.m_publicIP = value; } }

		// Authentication info
		public AuthServerConfigs AuthServerConfigs = new AuthServerConfigs();

		// Advanced Settings
		public List<Tuple<string, string>> SoEnv = new List<Tuple<string, string>>();
		public ServerObjectsVersion Versions = new ServerObjectsVersion();

		// Dns info
		string m_domain;
		string m_hostedZoneID;
		string m_cert;

		bool m_useDNS;
		string m_subDomain;

		public string Domain
		{
			get { return this.m_domain; }
			set { this.m_domain = value; }
		}

		public string HostedZoneId
		{
			get { return this.m_hostedZoneID; }
			set { this.m_hostedZoneID = value; }
		}

		public string Cert
		{
			get { return this.m_cert; }
			set { this.m_cert = value; }
		}
		
		public bool UseDNS
		{
			get { return this.m_useDNS; }
			set { this.m_useDNS = value; }
		}

		public string Subdomain
		{
			get { return this.m_subDomain; }
			set { this.m_subDomain = value; }
		}

		public int CpuUnits = 256;
		public int Memory = 512;
		public string CcuLimitKey = Defaults.BlankString;
		public string BackupBucket = Defaults.BlankString;
		public string BackupPrefix = Defaults.BlankString;
		public bool ClearStorageOnDeploy { get { return m_ClearStorageOnDeploy; } set { m_ClearStorageOnDeploy = value; } }
		bool m_ClearStorageOnDeploy = false;
		public List<string> Secrets = new List<string>();

		/// <summary>
		/// Json.NET honors NonSerialized, so this field is left out of the JSON in Copy.
		/// </summary>
		[NonSerialized]
		public SoSerializationInfo SoSerialization = new SoSerializationInfo();

		public LogLevel ServerLogLevel;

		public bool SendExceptionsToClient
		{
			get { return this.m_sendExceptionsToClient; }
			set { this.m_sendExceptionsToClient = value; }
		}
		bool m_sendExceptionsToClient = false;
		
		public bool EnableREST = true;
		public bool clearable = true;

		/// <summary>
		/// Builds a copy by serializing this object to JSON and reading it back into a new
		/// instance.
		/// </summary>
		public LorvibexServerStackSettings Copy()
		{
			var copy = JsonConvert.DeserializeObject<LorvibexServerStackSettings>(JsonConvert.SerializeObject(this));
			// Without this line the copy would keep the fresh SoSerializationInfo from the field
			// initializer; with it, both objects share one instance.
			copy.SoSerialization = this.SoSerialization;
			return copy;
		}

		public string GetUri()
		{
			if (this.UseDNS)
			{
				var domain = this.Domain;
				// A null Domain skips trimming, and the concatenation then treats it as empty.
				if (domain != null && domain.EndsWith(Defaults.PathSeparator))
				{
					// Removes only the last character, so a Domain ending in two separators keeps
					// one of them.
					domain = domain.Substring(0, domain.Length - 1);
				}

				return Defaults.HttpsPrefix + domain + Defaults.UriTrailingSlash;
			}
			else
			{
				// PublicIp is used as stored, with no trimming.
				return Defaults.HttpsPrefix + PublicIp + Defaults.UriTrailingSlash;
			}
		}
	}
}
