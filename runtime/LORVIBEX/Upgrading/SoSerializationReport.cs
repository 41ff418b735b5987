/*
 * Builds a text report from a SerializationComparisonResult, using bold tags for headings.
 * GetReport starts with the abbreviated part, which is empty unless HasProblem is true. It then
 * lists new and removed prefixes, and every compared prefix through the ToString of each
 * SerializedInfoComparison.
 */
using System.Text;
using LORVIBEX.ServerObjects;

namespace LORVIBEX.Upgrading
{
    public class SoSerializationReport
    {
        public static string GetReport(SerializationComparisonResult comparison)
        {
            StringBuilder b = new StringBuilder();
            string abbreviated = GetAbbreviatedReport(comparison);
            // An empty abbreviated part is skipped. Broken prefixes shown there are listed again
            // in the full section.
            if (!string.IsNullOrEmpty(abbreviated))
            {
                b.Append(abbreviated);
            }
            
            /* Create the rest and append to the abbreviated report */
            b.AppendLine($"<b>New Prefixes: ({comparison.newPrefixes.Count})</b>");
            foreach (IdPrefix newPrefix in comparison.newPrefixes)
            {
                SerializedInfoComparison info = comparison.registry[newPrefix];
                // New prefixes have prevLatestVersion 0, so their line shows a move from 0 unless
                // latestVersion is also 0.
                b.AppendLine($"    {info}");
            }
            
            b.AppendLine($"<b>Removed Prefixes ({comparison.removedPrefixes.Count})</b>:");
            foreach (IdPrefix removedPrefix in comparison.removedPrefixes)
            {
                // Removed prefixes have no entry in registry, so only the prefix itself is
                // printed.
                b.AppendLine($"    {removedPrefix}");
            }


            b.AppendLine($"<b>Full Report ({comparison.registry.Count} comparisons):</b>");
            
            foreach (var pair in comparison.registry)
            {
                SerializedInfoComparison soInfo = pair.Value;
                b.AppendLine($"    {soInfo}");
            }

            return b.ToString();
        }

        public static string GetAbbreviatedReport(SerializationComparisonResult comparison)
        {
            StringBuilder b = new StringBuilder();
            if (comparison.HasProblem)
            {
                // HasProblem can be true from prefixChanges alone, so this section may be absent
                // while the renumbering section still prints.
                if (comparison.brokenPrefixes.Count != 0)
                {
                    b.AppendLine($"<b>Broken Prefixes ({comparison.brokenPrefixes.Count}):</b>");
                    foreach (IdPrefix brokenPrefix in comparison.brokenPrefixes)
                    {
                        SerializedInfoComparison info = comparison.registry[brokenPrefix];
                        b.AppendLine($"    {info}");
                    }
                }

                if (comparison.prefixChanges.Count != 0)
                {
                    // The prefix number has changed from the last time it was serialized
                    b.AppendLine($"<b>Prefix number changed for {comparison.prefixChanges.Count} prefixes:</b>");
                    foreach (var pair in comparison.prefixChanges)
                    {
                        // Each line shows the removed prefix, then the new prefix that carries the
                        // same latest class name.
                        b.AppendLine($"    {pair.Key} changed to {pair.Value}");
                    }
                }
            }

            return b.ToString();
        }
    }
}
