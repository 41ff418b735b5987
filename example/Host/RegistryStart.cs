/*
 * Initializes the Registry, then reads the customer library's pregenerated maps class by
 * reflection. Its serverObjectTypes list drives one printed line per prefix, giving each version's
 * type and the latest type. Its ordered message list is then printed by position, flagging names
 * the Registry cannot resolve.
 */
using System;
using System.Collections.Generic;
using LORVIBEX.ServerObjects;

namespace LORVIBEXHost
{
    public static class RegistryStart
    {
        /// <summary>
        /// `registry`: initializes the Registry from the example's server objects (customerServerObjects) and prints
        /// each server object's prefix and versions, then the message order.
        /// </summary>
        [Start("registry")]
        public static int Run(string[] args)
        {
            Registry.Initialize();
            // The maps class is found by a name assembled from the Registry's own constants, so
            // the generated class must follow them.
            var info = System.Reflection.Assembly.Load(Registry.customerLibName).GetType(Registry.generatedCodeNamespace + "." + Registry.pregeneratedMapsClassName);
            var prefixes = new List<string>();
            foreach (var name in (List<string>)info.GetField("serverObjectTypes").GetValue(null))
            {
                var so = Registry.GetInfo(info.Assembly.GetType(name));
                // Several types can yield the same prefix, so the list keeps only the first type
                // seen for each prefix and skips the rest.
                if (prefixes.Contains(so.Prefix.ToString())) continue;
                prefixes.Add(so.Prefix.ToString());
                var versions = new List<string>();
                foreach (var v in so.versions) versions.Add(v + "=" + so.GetSoType(v).Name);
                Console.WriteLine($"{so.Prefix}: versions {string.Join(", ", versions)}; latest {so.LatestType.Name}");
            }
            var order = (List<string>)info.GetField(Registry.ORDERED_MESSAGE_TYPES_NAME).GetValue(null);
            for (int i = 0; i < order.Count; i++)
            {
                // The index printed is the message's position in the generated order; "(not
                // found)" marks a name GetMessageType returns null for.
                Console.WriteLine($"message {i}: {order[i]}" + (Registry.GetMessageType(order[i]) == null ? " (not found)" : ""));
            }
            return 0;
        }
    }
}
