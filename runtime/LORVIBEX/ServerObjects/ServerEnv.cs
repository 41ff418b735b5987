/*
 * Holds server-only environment variables in a static dictionary shared by every instance. They
 * are read through an indexer that returns an empty string for unknown names, and SetVariables
 * merges new entries in.
 */
using App.Text;
using LORVIBEX.Unity;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORVIBEX.ServerObjects
{
    public class ServerEnv : Attribute
    {
        public class Included
        {
            public const string SERVICE = "SERVICE";
            public const string BACKEND = "BACKEND";
        }

        public const string ERROR_MESSAGE = "ServerObject Env variables cannot be accessed in a Syncable SO. Use static content for those variables instead. Env is meant for server only SOs.";

        public static readonly Dictionary<string, string> DefaultVars = new Dictionary<string, string>()
        {
            { StringTable.GetString170(), StringTable.GetString171() },
        };

        public static Dictionary<string, string> vars = new Dictionary<string, string>();

        public string this[string name]
        {
            get
            {
                // On the client this only logs an error. The lookup still goes ahead and returns
                // the value.
                if (Syncer.SoEnv == Syncer.Env.CLIENT)
                {
                    Debug.LogError(ERROR_MESSAGE);
                }
                if (vars.ContainsKey(name))
                {
                    return vars[name];
                }
                return "";
            }
        }

        public static void SetVariables(Dictionary<string, string> variables)
        {
            // Existing keys are overwritten and keys absent from the input are kept, so repeated
            // calls accumulate.
            foreach (KeyValuePair<string, string> row in variables) vars[row.Key] = row.Value;
        }
    }
}
