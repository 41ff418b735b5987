using System;
using System.Collections.Generic;
using System.Security;
using System.Linq.Expressions;

namespace LORVIBEX.ServerObjects
{
    public class RESTException : Exception
    {
        public RESTResponseMessage Response;
        public void RestException(RESTResponseMessage res)
        {
            this.Response = res;
        }

        public void RestException()
        {

        }
    }


    public class RESTRequestMessage : ServerObjectMessage
    {
        public Dictionary<string, List<string>> Headers;
        public string Body = String.Empty;
        public string ContentType = "application/json";
        public string Method = "GET";
        public Uri Uri;
    }


    public class RESTResponseMessage : ServerObjectMessage
    {
        public Dictionary<string, List<string>> Headers;
        public string Body = String.Empty;
        public string ContentType = "application/json";
        public System.Net.HttpStatusCode httpStatusCode = System.Net.HttpStatusCode.OK;
    }

    /// <summary>
    /// Env values are looked up by name; a missing name yields an empty string, never null.
    /// </summary>
    public class ServerEnv : Attribute
    {
        public static readonly Dictionary<string, string> DefaultVars = new Dictionary<string, string>
        {
            {SOEnv.SERVER_SECRET,    EnvDefault.ServerSecret }
        };

        public static Dictionary<string, string> vars = new Dictionary<string, string>();

        public const string ERROR_MESSAGE = @"ServerObject Env variables cannot be accessed in a Syncable SO. Use static content for those variables instead. Env is meant for server only SOs.";


        public string this[string name] => vars.ContainsKey(name) ? vars[name] : String.Empty;


        /// <summary>
        /// Merges into the shared static table: existing keys are overwritten and keys absent from
        /// the input are kept.
        /// </summary>
        public static void SetVariables(Dictionary<string, string> variables)
        {
            foreach (var kv in variables)
            {
                vars[kv.Key] = kv.Value;
            }
        }

        public class Included
        {
            public const string SERVICE = "SERVICE";
            public const string BACKEND = "BACKEND";
        }
    }
}
