/*
 * Serializable types describing CloudFormation stacks and how the editor names them.
 * StackIdentifier pairs a stack name with a region. It compares by both, and maps them to a local
 * folder path, a display string and an implicit "region:name" key. CloudFormationStackInfo holds
 * one described stack and derives its flags from the status string, its tags and its outputs. Its
 * numbers and switches are read from outputs through the protected lookup helpers, which turn
 * missing or malformed values into "", 0 or false rather than failing.
 */
namespace LORVIBEXEditor.AwsTypes
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    [System.Serializable]
    public class Tag
    {
        public string Key;
        public string Value;

        public Tag() { }

        /// <summary>
        /// The parameters shadow the fields, so the this. qualifier is required for the assignments
        /// to take effect.
        /// </summary>
        public Tag(string Key, string Value)
        {
            this.Key = Key;
            this.Value = Value;
        }

        public override string ToString()
        {
            return Key + ":" + Value;
        }
    }

    [System.Serializable]
    public class StackIdentifier
    {
        public string region;
        public string name;

        /// <summary>
        /// Argument order is name then region, the reverse of the field order.
        /// </summary>
        public StackIdentifier(string name, string region)
        {
            this.name = name;
            this.region = region;
        }

        public StackIdentifier() {}
        public string StackFolderPath
        {
            // For name "game" and region "eu-west-1" this gives
            // LOCAL_DATA_FOLDER_PATH/AWS_COMPONENT_TYPE/game-eu-west-1. A null name still yields
            // "-eu-west-1".
            get { return Path.Combine(Constant.LOCAL_DATA_FOLDER_PATH, LORVIBEXComponent.AWS_COMPONENT_TYPE, name + "-" + region); }
        }

        public bool isValid
        {
            // Needs both parts set. With only one part set, the identifier is neither valid nor
            // Empty.
            get { return !string.IsNullOrEmpty(region) && !string.IsNullOrEmpty(name);}
        }

        public bool Empty
        {
            get { return string.IsNullOrEmpty(region) && string.IsNullOrEmpty(name); }
        }

        public override int GetHashCode()
        {
            // Null parts contribute 0. Swapping name and region gives the same hash, but Equals
            // still tells the two apart.
            return (region != null ? region.GetHashCode() : 0) ^ (name != null ? name.GetHashCode() : 0);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as StackIdentifier);
        }

        /// <summary>
        /// Null gives false and the same reference gives true. Otherwise the runtime types must
        /// match exactly, then region and name are compared with ordinal string equality.
        /// </summary>
        public bool Equals(StackIdentifier p)
        {
            if (p == null)
                return false;

            if (System.Object.ReferenceEquals(this, p))
                return true;

            if (this.GetType() != p.GetType())
                return false;

            return (this.region == p.region) && (this.name == p.name);
        }

        public override string ToString()
        {
            // Display form, for example "game (eu-west-1)". This differs from the string
            // conversion below.
            return name + " (" + region + ")";
        }

        /// <summary>
        /// Gives "eu-west-1:game" for the example above. A null identifier throws
        /// NullReferenceException here instead of converting to null.
        /// </summary>
        public static implicit operator string(StackIdentifier stackId)
        {
            return stackId.region + ":" + stackId.name;
        }
    }

    [System.Serializable]
    public class AwsUserSettings
    {
        public string profile;
        public List<string> regions;
    }
    [System.Serializable]
    public class Parameter
    {
        public string ParameterKey;
        public string ParameterValue;
        public bool UsePreviousValue;
        public string ResolvedValue;

        public override string ToString()
        {
            return this.ParameterKey + ":" + this.ParameterValue;
        }
    }

    [System.Serializable]
    public class Output
    {
        public string OutputKey;
        public string OutputValue;

        public override string ToString()
        {
            return OutputKey + ":" + OutputValue;
        }

    }

    [System.Serializable]
    public class CloudFormationStackInfo
    {
        public string StackId;
        public string StackName;
        public List<Parameter> Parameters;
        public List<Output> Outputs;
        public string StackStatus;
        public List<Tag> Tags;

        public bool IsLORVIBEX
        {
            get
            {
                // Tags is dereferenced without a null check, so it must be set before this
                // property is read.
                if (Tags.Count > 0)
                {
                    foreach (var t in Tags)
                    {
                        if (t.Key == Constant.LORVIBEX_TAG)
                        {
                            // Key and value must both match. A LORVIBEX key with another value
                            // does not stop the search.
                            if (t.Value == Constant.LORVIBEX_TAG_VALUE)
                                return true;
                        }
                    }
                }

                return false;
            }
        }
        public bool IsFargate
        {
            get
            {
                if (Tags.Count > 0)
                {
                    foreach (var t in Tags)
                    {
                        // A matching tag decides at once. Without one, the stack still counts as
                        // Fargate when the task ARN output is non-empty.
                        if (t.Key == LORVIBEXAwsComponent.FARGATE_TAG && t.Value == LORVIBEXAwsComponent.FARGATE_TAG_VALUE_ENABLED)
                            return true;
                    }
                }

                return !string.IsNullOrEmpty(GetOutputValue(Constant.FARGATE_ECS_TASK_ARN_OUTPUT_KEY));
            }
        }

        public bool IsActive
        {
            get
            {
                // A null status falls to default and reads as inactive, as do every delete,
                // failure and in-progress state.
                switch (StackStatus)
                {
                    case Constants.StackStatus.CREATE_COMPLETE:
                    case Constants.StackStatus.UPDATE_COMPLETE:
                    case Constants.StackStatus.UPDATE_ROLLBACK_COMPLETE:
                    case "ROLLBACK_COMPLETE":
                    // Checked literally, like the rollback entry above it.
                    case "OTHER_ACTIVE_STATUS":
                        return true;
                    default:
                        return false;
                }
            }
        }

        public bool InProgress
        {
            get
            {
                // Only these three count. For example, UPDATE_ROLLBACK_IN_PROGRESS does not, so a
                // stack can be neither active nor in progress.
                switch (StackStatus)
                {
                    case "CREATE_IN_PROGRESS":
                    case "DELETE_IN_PROGRESS":
                    case "UPDATE_IN_PROGRESS":
                        return true;
                    default:
                        return false;
                }
            }
        }

        public int CpuUnits
        {
            // Read from outputs, not parameters. An output of "1024" gives 1024, while a missing
            // or non-numeric output gives 0.
            get { return GetOutputInt(LORVIBEXComponent.AWS_COMPONENT_UNITS_CPU); }
        }

        public int Memory
        {
            get { return GetOutputInt(LORVIBEXComponent.AWS_COMPONENT_UNITS_MEMORY); }
        }

        public bool RESTEnabled
        {
            // bool.TryParse ignores case, so "True" and "true" both enable. Anything else, or no
            // output, gives false.
            get { return GetOutputBool(LORVIBEXComponent.AWS_COMPONENT_INTERFACE_REST); }
        }

        public bool QuicEnabled
        {
            get { return GetOutputBool(LORVIBEXComponent.AWS_COMPONENT_INTERFACE_QUIC); }
        }

        /// <summary>
        /// The first output with the key wins. A miss returns "" rather than null, so callers can
        /// test with string.IsNullOrEmpty.
        /// </summary>
        protected string GetOutputValue(string key)
        {
            if (Outputs != null)
            {
                for (int i = 0; i < Outputs.Count; ++i)
                {
                    if (Outputs[i].OutputKey == key)
                        return Outputs[i].OutputValue;
                }
            }
            return "";
        }

        /// <summary>
        /// A miss returns null, unlike GetOutputValue's "". Both fail TryParse in the callers.
        /// </summary>
        protected string GetParameterValue(string key)
        {
            if (Parameters != null)
            {
                for (int i = 0; i < Parameters.Count; ++i)
                {
                    if (Parameters[i].ParameterKey == key)
                        return Parameters[i].ParameterValue;
                }
            }
            return null;
        }

        protected int GetParameterInt(string key)
        {
            // A failed parse, including on null, leaves value at 0, and that 0 is returned.
            int.TryParse(GetParameterValue(key), out var value);
            return value;
        }

        protected int GetOutputInt(string key)
        {
            int.TryParse(GetOutputValue(key), out var value);
            return value;
        }

        protected bool GetOutputBool(string key)
        {
            // A failed parse leaves value at false.
            bool.TryParse(GetOutputValue(key), out var value);
            return value;
        }
    }
}
