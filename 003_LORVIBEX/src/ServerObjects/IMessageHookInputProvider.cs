using System.Collections.Generic;

namespace LORVIBEX.ServerObjects;
/// <summary>
/// Supplies the list of SOIDs a message hook takes as input.
/// </summary>
public interface IMessageHookInputProvider
{
    List<SOID> SOIDs { get; }
}
