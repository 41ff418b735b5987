/*
 * Numbers downstream command kinds as byte values 0 to 10 in declaration order; inserting a member
 * mid-list would shift every later value and make its trailing comment wrong.
 */
using System;
using LORVIBEX.ServerObjects;
using MsgPack;
using MsgPack.Serialization;

namespace LORVIBEX.Networking
{
    public enum DownCommandType : byte
    {
        Version,             // 0
        Server_exception,    // 1
        Bind,                // 2
        Update,              // 3
        Aliased_Update,      // 4
        FastUpdate,          // 5
        Session_Update,      // 6
        Session_Error,       // 7
        Unsubscribe,         // 8
        Auth,                // 9
        Update_With_Sync,    // 10
    }
}
