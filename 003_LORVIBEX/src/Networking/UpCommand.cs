using System;
using MsgPack.Serialization;

namespace LORVIBEX.Networking;

/// <summary>
/// Client-to-server frame with the same layout as DownCommand: a header byte, then the body.
/// </summary>
public class UpCommand
{
    public UpCommandType Type;

    public IUpMsg Msg;

    public byte[] ToBytes()
    {
        // The context chosen here must match the one Deserialize picks for the same type; only
        // Version uses the map context.
        return MessageSerializer.Instance.Serialize((byte)Type, Msg, Type != UpCommandType.Version);
    }

    public override string ToString()
    {
        byte[] bytes = ToBytes();
        var base64 = Convert.ToBase64String(bytes);
        return base64;
    }

    /// <summary>
    /// Throws FormatException when s is not valid base64.
    /// </summary>
    public static UpCommand CreateFromString(string s)
    {
        byte[] data = System.Convert.FromBase64String(s);
        return CreateFromBytes(data);
    }

    public static UpCommand CreateFromBytes(byte[] data)
    {
        // Empty input gives a default command with a null Msg.
        if (data == null || data.Length == 0) return new UpCommand();
        // An unknown header byte leaves Msg null without throwing.
        var cmd = new UpCommand { Type = (UpCommandType)data[0] };

        switch (cmd.Type)
        {
            case UpCommandType.Update:
                cmd.Msg = MessageSerializer.Instance.Deserialize<UpdateUpMsg>(data);
                break;
            case UpCommandType.Fast_Update:
                cmd.Msg = MessageSerializer.Instance.Deserialize<FastUpdateUpMsg>(data);
                break;
            case UpCommandType.Session_Update:
                cmd.Msg = MessageSerializer.Instance.Deserialize<SessionUpdateUpMsg>(data);
                break;
            case UpCommandType.Bind:
                cmd.Msg = MessageSerializer.Instance.Deserialize<BindUpMsg>(data);
                break;
            case UpCommandType.Server_exception_type:
                cmd.Msg = MessageSerializer.Instance.Deserialize<ExceptionUpMsg>(data);
                break;
            case UpCommandType.Unsubscribe_route_key:
                cmd.Msg = MessageSerializer.Instance.Deserialize<UnsubscribeUpMsg>(data);
                break;
            case UpCommandType.Auth:
                cmd.Msg = MessageSerializer.Instance.Deserialize<AuthUpMsg>(data);
                break;
            case UpCommandType.Version:
                cmd.Msg = MessageSerializer.Instance.Deserialize<VersionUpMsg>(data);
                break;
        }

        return cmd;
    }
}
