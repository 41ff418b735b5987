/*
 * Gives typed read-only access to a deployed stack's named outputs, which are read through the
 * inherited GetOutputValue. Every property looks its output up again on each access. The list
 * class holds a set of such descriptions for serialization.
 */
using System.Collections.Generic;
using LORVIBEX.ServerObjects;

namespace LORVIBEXEditor.AwsTypes
{
    [System.Serializable]
    public class LorvibexServerStackDescription : CloudFormationStackInfo
    {
        /// <summary>
        /// A stack that is not in progress counts as unsupported if it is inactive or has no
        /// management bucket output.
        /// </summary>
        public bool IsUnsupported => !InProgress && (!IsActive || string.IsNullOrEmpty(ManagementS3Bucket));

        /// <summary>
        /// Unlike the flags below, this compares without lowercasing, so the match is
        /// case-sensitive.
        /// </summary>
        public bool IsDebug => GetOutputValue(gk.hl.Fr()) == gk.hl.FS();

        public string StorageS3Bucket => GetOutputValue(gk.hl.Fs());
        public string ManagementS3Bucket => GetOutputValue(gk.hl.BR());

        public string ClusterId => GetOutputValue(gk.hl.FT());
        public string ServiceId => GetOutputValue(gk.hl.Ft());

        public string Domain => GetOutputValue(gk.hl.FU());
        public string Subdomain => GetOutputValue(gk.hl.Fu());
        public string HostedZoneId => GetOutputValue(gk.hl.FV());

        /// <summary>
        /// A missing output gives null through ?., which compares unequal and reads as false.
        /// </summary>
        public bool UseDNS => GetOutputValue(gk.hl.Fv())?.ToLower() == gk.hl.FS();
        public bool ClearStorageOnDeploy => GetOutputValue(gk.hl.FW())?.ToLower() == gk.hl.FS();
        public bool SendExceptionsToClient => GetOutputValue(gk.hl.Fw())?.ToLower() == gk.hl.FS();

        public LogLevel ServerLogLevel
        {
            get
            {
                // Parsing ignores case. A missing or unrecognised value leaves level at
                // default(LogLevel), which is what gets returned.
                System.Enum.TryParse(GetOutputValue(gk.hl.FX()), true, out LogLevel level);
                return level;
            }
        }
        
        public string Cert => GetOutputValue(gk.hl.Fx());

        public string Versions => GetOutputValue(gk.hl.FY());

        
        public string AuthServerConfigs => GetOutputValue(gk.hl.Fy());
        public string SoEnv => GetOutputValue(gk.hl.FZ());
    }

    [System.Serializable]
    public class LorvibexServerStackDescriptions
    {
        /// <summary>
        /// Serializable wrapper around the list of stack descriptions.
        /// </summary>
        public List<LorvibexServerStackDescription> Stacks;
    }
}
