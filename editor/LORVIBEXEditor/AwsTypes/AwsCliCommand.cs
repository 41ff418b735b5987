/*
 * Builds AWS CLI invocations and declares field-only classes shaped like parts of the CLI's JSON
 * output. AwsCliCommand runs the executable path that ToolPaths currently holds, with the caller's
 * arguments followed by optional profile, region and output flags. The other classes carry
 * listener certificates, task ARN lists, task attachment name/value details and network interface
 * public addresses, for JSON deserialization.
 */
using System;
using System.Collections.Generic;
using LORVIBEXEditor.Settings;
using LORVIBEXEditor.Tools;
using Newtonsoft.Json;

namespace LORVIBEXEditor.AwsTypes
{
    public class AwsCliCommand : CliCommand
    {
        /// <summary>
        /// The executable path is read from ToolPaths when the command is built, so later path
        /// changes do not affect it. Flags are appended after the caller's arguments in the order
        /// profile, region, output, and each is skipped when null or whitespace. For example, args
        /// "ecs list-tasks" with region "us-west-2" becomes "ecs list-tasks --region us-west-2
        /// --output json". Passing an empty outputFormat drops the --output flag.
        /// </summary>
        public AwsCliCommand(string args, string profile = null, string region = null, string outputFormat = "json") : base(ToolPaths.GetAwsPath(), args, null)
        {
            if (!string.IsNullOrWhiteSpace(profile))
            {
                this.args += " --profile " + profile;
            }
            if (!string.IsNullOrWhiteSpace(region))
            {
                this.args += " --region " + region;
            }
            if (!string.IsNullOrWhiteSpace(outputFormat))
            {
                this.args += " --output " + outputFormat;
            }
        }
    }

    [Serializable]
    public class AwsListeners
    {
        public List<AwsListener> Listeners;
    }

    [Serializable]
    public class AwsListener
    {
        public List<AwsCertificatesItem> Certificates;
    }

    [Serializable]
    public class AwsCertificatesItem
    {
        public string CertificateArn;
        public bool isDefault;
    }

    public class ListTasksOutput
    {
        public List<string> taskArns { get; set; }
    }

    public class DescribeTasksOutput
    {
        /// <summary>
        /// Each task's lastStatus and desiredStatus arrive as TaskLifeCycle values, and its
        /// attachment details are name/value pairs.
        /// </summary>
        public List<Task> tasks;

        public class Task
        {
            public List<Attachment> attachments;
            public TaskLifeCycle desiredStatus;
            public TaskLifeCycle lastStatus;

            public class Attachment
            {
                public List<Detail> details;

                public class Detail
                {
                    public string name;
                    public string value;
                }
            }
        }
    }

    public class DescribeNetworkInterfacesOutput
    {
        public List<NetworkInterface> NetworkInterfaces;

        public class NetworkInterface
        {
            public AssociationInfo Association;

            public class AssociationInfo
            {
                public string IpOwnerId;
                public string PublicDnsName;
                public string PublicIp;
            }
        }
    }
}
