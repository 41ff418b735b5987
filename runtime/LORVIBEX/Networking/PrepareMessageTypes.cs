/*
 * Asks the MsgPack serializer to prepare, ahead of use, the message classes sent up and down, the
 * allowed-exception enum and both command-type enums; Prepare holds no state and only issues these
 * calls, one type at a time.
 */
using MsgPack.Serialization;

namespace LORVIBEX.Networking;

public class PrepareMessageTypes
{
    public static void Prepare()
    {
        // Types named Up come first.
        MsgPack.Serialization.MessagePackSerializer.PrepareType<UpdateUpMsg>();
        MsgPack.Serialization.MessagePackSerializer.PrepareType<FastUpdateUpMsg>();
        MsgPack.Serialization.MessagePackSerializer.PrepareType<ExceptionUpMsg>();
        MsgPack.Serialization.MessagePackSerializer.PrepareType<VersionUpMsg>();
        MsgPack.Serialization.MessagePackSerializer.PrepareType<AuthUpMsg>();
        MsgPack.Serialization.MessagePackSerializer.PrepareType<BindUpMsg>();
        MsgPack.Serialization.MessagePackSerializer.PrepareType<UnsubscribeUpMsg>();

        // Types named Down follow; nothing in this code depends on the order of the calls.
        MsgPack.Serialization.MessagePackSerializer.PrepareType<UnsubDownMsg>();
        MsgPack.Serialization.MessagePackSerializer.PrepareType<SyncDownMsg>();
        MsgPack.Serialization.MessagePackSerializer.PrepareType<UpdateDownMsg>();
        MsgPack.Serialization.MessagePackSerializer.PrepareType<AliasedUpdateDownMsg>();
        MsgPack.Serialization.MessagePackSerializer.PrepareType<FastUpdateDownMsg>();
        MsgPack.Serialization.MessagePackSerializer.PrepareType<UpdateWithSyncDownMsg>();
        MsgPack.Serialization.MessagePackSerializer.PrepareType<AuthDownMsg>();
        MsgPack.Serialization.MessagePackSerializer.PrepareType<VersionDownMsg>();
        MsgPack.Serialization.MessagePackSerializer.PrepareType<ExceptionAtServerSideDownMsg>();

        // ThrowExceptionsByName in Utility matches exception names against this enum's member
        // names.
        MsgPack.Serialization.MessagePackSerializer.PrepareType<AllowedExceptions>();

        // Command-type enums.
        MsgPack.Serialization.MessagePackSerializer.PrepareType<UpCommandType>();
        MsgPack.Serialization.MessagePackSerializer.PrepareType<DownCommandType>();
    }
}
