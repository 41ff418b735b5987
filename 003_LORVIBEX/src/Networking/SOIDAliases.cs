using System;
using System.Collections.Generic;
using LORVIBEX.ServerObjects;

namespace LORVIBEX.Networking;

/// <summary>
/// Two-way map between SOIDs and 16-bit aliases; both dictionaries must always be updated together.
/// </summary>
public class SOIDAliases
{
    Dictionary<SOID, ushort> soidToAlias = new Dictionary<SOID, ushort>();
    Dictionary<ushort, SOID> aliasToSoid = new Dictionary<ushort, SOID>();

    ushort nextAlias = 0;

    public ushort Upsert(SOID soid)
    {
        if (!soidToAlias.ContainsKey(soid))
        {
            // Allows at most 65535 aliases, one fewer than a ushort can hold.
            if (aliasToSoid.Count > UInt16.MaxValue - 1)
                throw new Exception($"Can not create new Alias, max alias space is reached ({aliasToSoid.Count + 1})");

            aliasToSoid[nextAlias] = soid;
            soidToAlias[soid] = nextAlias;

            // Moves past aliases already taken, including ones set through Add, so the next Upsert
            // gets a free value.
            while (aliasToSoid.ContainsKey(nextAlias))
                nextAlias += 1;
        }

        return soidToAlias[soid];
    }

    public bool ContainsSOID(SOID soid)
    {
        return soidToAlias.ContainsKey(soid);
    }

    /// <summary>
    /// Fine to repeat with the same pair; throws when either side is already bound to a different
    /// partner.
    /// </summary>
    public void Add(SOID soid, ushort alias)
    {
        if (soidToAlias.ContainsKey(soid) && soidToAlias[soid] != alias)
            throw new Exception(
                $"This SOID {soid} is already added to SOIDAliases, with a different alias {soidToAlias[soid]}");

        // Compared as BaseSOID, so the base type's equality decides whether the entries conflict.
        if (aliasToSoid.ContainsKey(alias) && (BaseSOID)aliasToSoid[alias] != (BaseSOID)soid)
            throw new Exception(
                $"Can not add alias {alias}, it is already added for {aliasToSoid[alias]}");

        // Add does not move nextAlias; Upsert skips this value later only once nextAlias reaches
        // it.
        soidToAlias[soid] = alias;
        aliasToSoid[alias] = soid;
    }

    /// <summary>
    /// Throws when soid has no alias; a freed alias is reused only after nextAlias wraps back to
    /// it.
    /// </summary>
    public void Remove(SOID soid)
    {
        ushort alias = GetAlias(soid);
        soidToAlias.Remove(soid);
        aliasToSoid.Remove(alias);
    }

    public ushort GetAlias(SOID soid)
    {
        if (soidToAlias.ContainsKey(soid))
        {
            return soidToAlias[soid];
        }

        throw new Exception($"There is no alias defined for {soid}");
    }

    public SOID GetSOID(ushort alias)
    {
        if (aliasToSoid.ContainsKey(alias))
        {
            return (SOID)aliasToSoid[alias];
        }

        throw new Exception($"There is no SOID defined for alias {alias} / {aliasToSoid.Count}");
    }
}
