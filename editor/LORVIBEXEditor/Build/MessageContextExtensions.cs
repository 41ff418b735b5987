using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LORVIBEX.ServerObjects;

namespace LORVIBEXEditor.Build
{
    /// <summary>
    /// The message order: its position in the list is a message's index on the wire.
    /// </summary>
    public static class MessageContextExtensions
    {
        static List<Type> ordered;

        /// <summary>
        /// The built-in messages, then the server objects' messages (as SoProcessor.PrepareBuild set them for the
        /// build in progress, else as they are now).
        /// </summary>
        public static List<Type> orderedMessageTypeList
        {
            get => ordered ?? SoProcessor.GetOrderedMessageTypes();
            set => ordered = value;
        }

        /// <summary>
        /// The runtime's own messages (RESTRequestMessage, RESTResponseMessage), by full name.
        /// </summary>
        public static List<Type> builtInMessageTypes => MessageTypes(typeof(ServerObjectMessage).Assembly);

        /// <summary>
        /// The concrete message classes of an assembly, sorted ordinally by full name so the order is
        /// the same on every build.
        /// </summary>
        public static List<Type> MessageTypes(Assembly assembly)
        {
            return assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters &&
                            t.IsSubclassOf(typeof(ServerObjectMessage)))
                .OrderBy(t => t.FullName, StringComparer.Ordinal)
                .ToList();
        }
    }
}
