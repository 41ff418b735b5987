using LORVIBEX.ServerObjects;
using App.Text;
using System;
using System.Collections.Generic;

namespace LORVIBEX.Networking
{
    /// <summary>
    /// Each connection has an instance of this class. It will translate SOIDs to ushorts, to be used in Fast messages.
    /// It manages SOID->ushort in a one-to-one relationship.
    /// </summary>
    public class SOIDAliases
    {
        /// <summary>
        /// keep track of the aliases in here. When you "getAlias" of a SOID that is not yet registered, it is put in here.
        /// </summary>
        private Dictionary<SOID, ushort> aliases = new Dictionary<SOID, ushort>();

        /// <summary>
        /// Last value of the ushort counter. Starts from 0 and increments upwards; accepting rollover.
        /// </summary>
        private ushort lastValue = 0;

        /// <summary>
        /// Counterpart of 'aliases'
        /// </summary>
        private Dictionary<ushort, SOID> soidByAlias = new Dictionary<ushort, SOID>();

        /// <summary>
        /// If the SOID is not contained in the list, add it with a new unique value.
        /// You can use this method then to add the SOID to the list in a simple way.
        /// </summary>
        /// <param name="soid"></param>
        /// <returns></returns>
        public ushort Upsert(SOID soid)
        {
            // The limit throws once soidByAlias holds 65535 entries. That leaves at least one of the 65536
            // ushort values free, so the search loop below always ends.
            if (!aliases.ContainsKey(soid))
            {
                // we need to make sure there will be no 2-way mappings or we will return the wrong ISOID if this is a client and gets ushorts.
                if (soidByAlias.Count > ushort.MaxValue - 1)
                    throw new Exception(String.Format(StringTable.GetString106(), soidByAlias.Count + 1));

                while (soidByAlias.ContainsKey(lastValue))    // skips a value that Add took meanwhile
                    lastValue++;
                soidByAlias[lastValue] = soid;
                aliases[soid] = lastValue;               // authorize next value to be used in the future
                // In the default unchecked context, lastValue++ wraps from 65535 to 0, and the
                // loop skips values still present in soidByAlias. For example, with 0 and 1 taken after a
                // wrap, the next alias is 2.
                while (soidByAlias.ContainsKey(lastValue))    // Handle rollover
                    lastValue++;                        // This logic only works if the amount of connections of a same object is always less than ushort.MaxValue
            }

            // A SOID that is already registered gets its existing alias back, so repeated calls
            // return the same value.
            return aliases[soid];
        }

        /// <summary>
        /// Check if the supplied SOID already exists.
        /// </summary>
        public bool ContainsSOID(SOID soid)
        {
            return aliases.ContainsKey(soid);
        }

        /// <summary>
        /// Adds an expected SOID with expected position, due to synchronization.
        /// </summary>
        /// <param name="soid"></param>
        /// <param name="alias"></param>
        public void Add(SOID soid, ushort alias)
        {
            // Adding the same pair again is allowed and changes nothing. A conflict on either side
            // throws before either dictionary is written.
            if (aliases.ContainsKey(soid) && aliases[soid] != alias)
                throw new Exception(String.Format(StringTable.GetString107(), soid, aliases[soid]));

            if (soidByAlias.ContainsKey(alias) && soidByAlias[alias] != soid)   // Check that no other SOID is using that alias
                throw new Exception(String.Format(StringTable.GetString108(), alias, soidByAlias[alias]));

            // The last value is skipped at this point, but it is going to catch up, since the replacement of a value will be one by one...
            aliases[soid] = alias;
            soidByAlias[alias] = soid;
        }

        /// <summary>
        /// Remove a value from the SOIDAlias. Useful when an ISO is no longer in memory.
        /// Attention, if a client takes too long and tries to get the alias after it was removed, a new alias will be created.
        /// </summary>
        /// <param name="soid"></param>
        public void Remove(SOID soid)
        {
            // GetAlias throws for an unknown SOID, so removing one that was never added throws
            // before either dictionary changes.
            ushort alias = this.GetAlias(soid);

            aliases.Remove(soid);
            // The freed alias can be handed out again by Upsert once lastValue reaches it.
            soidByAlias.Remove(alias);
        }

        /// <summary>
        /// Gets an ID that is going to be reused in fast messages. Pass it now to get an unique ID to use it in the future.
        /// 
        /// Throws an Exception when an alias is wanted but it does not exist.
        /// </summary>
        /// <param name="soid"></param>
        /// <returns></returns>
        public ushort GetAlias(SOID soid)
        {
            if (this.aliases.ContainsKey(soid))
                return this.aliases[soid];

            throw new Exception(String.Format(StringTable.GetString109(), soid));
        }

        /// <summary>
        /// Gets the SOID corresponding to an alias. If this fails, a client must issue an ALIAS request to the server with that alias for it to be created.
        /// </summary>
        /// <param name="alias"></param>
        /// <returns></returns>
        public SOID GetSOID(ushort alias)
        {
            if (this.soidByAlias.ContainsKey(alias))
                return this.soidByAlias[alias];

            // An unknown alias throws rather than returning a default SOID; the message includes
            // the alias and the current number of entries.
            throw new Exception(String.Format(StringTable.GetString110(), alias, soidByAlias.Count));
        }
    }
}
