using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using LORVIBEX.ServerObjects;
using LORVIBEX.Upgrading;
using Debug = UnityEngine.Debug;

namespace LORVIBEXEditor.Build
{
    /// <summary>
    /// Reads the server objects and messages from the loaded server-objects assembly
    /// (customerServerObjects) for the build.
    /// </summary>
    public static class SoProcessor
    {
        static Dictionary<Type, string> lockedTypes;
        static List<Type> lockedMessageTypes;

        /// <summary>
        /// On the main thread, before the build's worker thread starts: takes the server objects and
        /// the message order that the build then generates from.
        /// </summary>
        public static void LockTypes()
        {
            lockedTypes = GetRegisteredServerObjectTypes();
            lockedMessageTypes = GetOrderedMessageTypes();
        }

        /// <summary>
        /// The message order: the built-in messages, then those of the server-objects assembly, each part by full
        /// name.
        /// </summary>
        public static List<Type> GetOrderedMessageTypes()
        {
            var messages = MessageContextExtensions.builtInMessageTypes;
            var customerAssembly = GetCustomerAssembly();
            if (customerAssembly != null)
            {
                messages.AddRange(MessageContextExtensions.MessageTypes(customerAssembly));
            }
            return messages;
        }

        /// <summary>
        /// Fills the build's types, the message order and the description of the server objects'
        /// serialization (from the list of server objects written to the exported settings).
        /// </summary>
        public static void PrepareBuild(ServerObjectsBuild.SOBuildInfo soBuildInfo)
        {
            try
            {
                soBuildInfo.types = lockedTypes ?? GetRegisteredServerObjectTypes();
                MessageContextExtensions.orderedMessageTypeList = lockedMessageTypes ?? GetOrderedMessageTypes();

                string listFile = Path.Combine(ServerObjectsBuild.ExportedSettingsFolder, ServerObjectsBuild.ServerObjectListFileName);
                Directory.CreateDirectory(ServerObjectsBuild.ExportedSettingsFolder);
                File.WriteAllLines(listFile, soBuildInfo.types.Keys.Select(t => t.FullName).OrderBy(n => n, StringComparer.Ordinal));
                soBuildInfo.soSerializationInfo = DescribeSoSerialization.DescribeServerObjects(listFile);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                soBuildInfo.failed = true;
            }
        }

        /// <summary>
        /// The server objects ([Register]) of the server-objects assembly, each with its prefix.
        /// </summary>
        public static Dictionary<Type, string> GetRegisteredServerObjectTypes()
        {
            var types = new Dictionary<Type, string>();
            var assembly = GetCustomerAssembly();
            if (assembly == null)
            {
                return types;
            }
            foreach (var t in assembly.GetTypes().OrderBy(t => t.FullName, StringComparer.Ordinal))
            {
                var attr = t.GetCustomAttribute<RegisterAttribute>();
                if (attr != null && !t.IsAbstract && t.IsSubclassOf(typeof(ServerObject)))
                {
                    types.Add(t, attr.Prefix.ToString());
                }
            }
            return types;
        }

        static Assembly GetCustomerAssembly()
        {
            var loaded = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == Registry.customerLibName);
            if (loaded != null)
            {
                return loaded;
            }
            try
            {
                return Assembly.Load(new AssemblyName(Registry.customerLibName));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
