/*
 * Wraps a client-to-server message with its UpCommandType, mirroring DownCommand for the other
 * direction. ToString Base64-encodes the output of ToBytes. CreateFromString decodes Base64 back
 * to bytes and hands them to CreateFromBytes, which reads byte 0 as the type and deserializes into
 * the matching IUpMsg class.
 */
using System;
using App.Caching;

namespace LORVIBEX.Networking
{
    public class UpCommand
    {
        /// <summary> Message type sent: </summary>
        public UpCommandType Type;

        /// <summary> Message inside the command. </summary>
        public IUpMsg Msg;

        public byte[] ToBytes()
        {
            // As in DownCommand, the header flag is off only when the type byte is 0.
            return MessageSerializer.Instance().SerializeWithHeader((byte)Type, Msg, (byte)Type != 0);
        }

        public override string ToString()
        {
            return Convert.ToBase64String(ToBytes());
        }

        /// <summary>
        /// Inverse of ToString; input that is not valid Base64 makes Convert.FromBase64String throw
        /// a FormatException before any decoding of the message.
        /// </summary>
        public static UpCommand CreateFromString(string s)
        {
            return CreateFromBytes(Convert.FromBase64String(s));
        }

        public static UpCommand CreateFromBytes(byte[] data)
        {
            // Null or empty data gives a command with the default Type and a null Msg.
            if (data == null || data.Length == 0)
                return new UpCommand();

            UpCommand r = new UpCommand();
            r.Type = (UpCommandType)data[0];

            switch ((UpCommandType)data[0])
            {
                case UpCommandType.Update:
                    r.Msg = MessageSerializer.Instance().Deserialize<UpdateUpMsg>(data);
                    break;
                case UpCommandType.Fast_Update:
                    r.Msg = MessageSerializer.Instance().Deserialize<FastUpdateUpMsg>(data);
                    break;
                case UpCommandType.Session_Update:
                    r.Msg = MessageSerializer.Instance().Deserialize<SessionUpdateUpMsg>(data);
                    break;
                case UpCommandType.Bind:
                    r.Msg = MessageSerializer.Instance().Deserialize<BindUpMsg>(data);
                    break;
                case UpCommandType.Server_exception_type:
                    r.Msg = MessageSerializer.Instance().Deserialize<ExceptionUpMsg>(data);
                    break;
                case UpCommandType.Unsubscribe_route_key:
                    r.Msg = MessageSerializer.Instance().Deserialize<UnsubscribeUpMsg>(data);
                    break;
                case UpCommandType.Auth:
                    r.Msg = MessageSerializer.Instance().Deserialize<AuthUpMsg>(data);
                    break;
                case UpCommandType.Version:
                    r.Msg = MessageSerializer.Instance().Deserialize<VersionUpMsg>(data);
                    break;
                // Any other type byte keeps Type as read but leaves Msg null.
                default: // won't reach here generally
                    break;
            }

            return r;
        }
    }
}
