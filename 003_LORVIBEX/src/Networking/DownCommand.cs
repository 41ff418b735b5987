using System;

namespace LORVIBEX.Networking;


/// <summary>
/// Server-to-client frame: the Type byte selects which message class the body is unpacked as.
/// </summary>
public class DownCommand
{
    public DownCommandType Type;

    public IDownMsg Msg;

    public byte[] ToBytes()
    {
        // Version messages are packed with the map context and all others with the array context;
        // this must mirror the choice made in Deserialize.
        return MessageSerializer.Instance.Serialize((byte)Type, Msg, Type != DownCommandType.Version);
    }

    public override string ToString()
    {
        byte[] bytes = ToBytes();
        var base64 = Convert.ToBase64String(bytes);
        return base64;
    }

    /// <summary>
    /// Null or empty input yields a command with default Type and a null Msg instead of an
    /// exception.
    /// </summary>
    public static DownCommand CreateFromBytes(byte[] data)
    {
        if (data == null || data.Length == 0) return new DownCommand();
        // A header byte that matches no case still returns a command, with Msg left null.
        var cmd = new DownCommand { Type = (DownCommandType)data[0] };

        switch (cmd.Type)
        {
            case DownCommandType.Bind:
                cmd.Msg = MessageSerializer.Instance.Deserialize<SyncDownMsg>(data);
                break;
            case DownCommandType.Server_exception:
                cmd.Msg = MessageSerializer.Instance.Deserialize<ExceptionAtServerSideDownMsg>(data);
                break;
            case DownCommandType.Update:
                cmd.Msg = MessageSerializer.Instance.Deserialize<UpdateDownMsg>(data);
                break;
            case DownCommandType.Aliased_Update:
                cmd.Msg = MessageSerializer.Instance.Deserialize<AliasedUpdateDownMsg>(data);
                break;
            case DownCommandType.FastUpdate:
                cmd.Msg = MessageSerializer.Instance.Deserialize<FastUpdateDownMsg>(data);
                break;
            case DownCommandType.Update_With_Sync:
                cmd.Msg = MessageSerializer.Instance.Deserialize<UpdateWithSyncDownMsg>(data);
                break;
            case DownCommandType.Session_Update:
                cmd.Msg = MessageSerializer.Instance.Deserialize<SessionUpdateDownMsg>(data);
                break;
            case DownCommandType.Session_Error:
                cmd.Msg = MessageSerializer.Instance.Deserialize<SessionErrorDownMsg>(data);
                break;
            case DownCommandType.Unsubscribe:
                cmd.Msg = MessageSerializer.Instance.Deserialize<UnsubDownMsg>(data);
                break;
            case DownCommandType.Auth:
                cmd.Msg = MessageSerializer.Instance.Deserialize<AuthDownMsg>(data);
                break;
            case DownCommandType.Version:
                cmd.Msg = MessageSerializer.Instance.Deserialize<VersionDownMsg>(data);
                break;
        }

        return cmd;
    }
}
