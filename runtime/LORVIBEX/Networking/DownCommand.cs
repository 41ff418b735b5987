/*
 * Wraps a server-to-client message with its DownCommandType for the wire. ToBytes and ToString
 * serialize the pair through the shared MessageSerializer instance. CreateFromBytes reads byte 0
 * as the type and picks the matching IDownMsg class to deserialize into. The type byte alone
 * selects that class, so a new DownCommandType needs its own case in the switch, or it decodes
 * with a null Msg.
 */
using LORVIBEX.Networking;
using App.Caching;
using System;

namespace LORVIBEX.Networking
{
    public class DownCommand
    {
        /// <summary> Message type sent: </summary>
        public DownCommandType Type;

        /// <summary> Message inside the command. </summary>
        public IDownMsg Msg;

        /// <summary>
        /// The third argument is true for every type whose byte is not 0, so a command whose Type
        /// is the zero value is serialized with that flag off.
        /// </summary>
        public byte[] ToBytes()
        {
            return MessageSerializer.Instance().SerializeWithHeader((byte)Type, Msg, (byte)Type != 0);
        }

        public override string ToString()
        {
            return Convert.ToBase64String(ToBytes());
        }

        /// <summary>
        /// Null or empty input yields a command with the default Type and a null Msg instead of
        /// throwing.
        /// </summary>
        public static DownCommand CreateFromBytes(byte[] data)
        {
            if (data == null || data.Length == 0)
                return new DownCommand();

            DownCommand r = new DownCommand();
            r.Type = (DownCommandType)data[0];

            // The whole array, type byte included, is handed to Deserialize; only the generic
            // message class differs between cases.
            switch ((DownCommandType)data[0])
            {
                case DownCommandType.Bind:
                    r.Msg = MessageSerializer.Instance().Deserialize<SyncDownMsg>(data);
                    break;
                case DownCommandType.Server_exception:
                    r.Msg = MessageSerializer.Instance().Deserialize<ExceptionAtServerSideDownMsg>(data);
                    break;
                case DownCommandType.Update:
                    r.Msg = MessageSerializer.Instance().Deserialize<UpdateDownMsg>(data);
                    break;
                case DownCommandType.Aliased_Update:
                    r.Msg = MessageSerializer.Instance().Deserialize<AliasedUpdateDownMsg>(data);
                    break;
                case DownCommandType.FastUpdate:
                    r.Msg = MessageSerializer.Instance().Deserialize<FastUpdateDownMsg>(data);
                    break;
                case DownCommandType.Update_With_Sync:
                    r.Msg = MessageSerializer.Instance().Deserialize<UpdateWithSyncDownMsg>(data);
                    break;
                case DownCommandType.Session_Update:
                    r.Msg = MessageSerializer.Instance().Deserialize<SessionUpdateDownMsg>(data);
                    break;
                case DownCommandType.Session_Error:
                    r.Msg = MessageSerializer.Instance().Deserialize<SessionErrorDownMsg>(data);
                    break;
                case DownCommandType.Unsubscribe:
                    r.Msg = MessageSerializer.Instance().Deserialize<UnsubDownMsg>(data);
                    break;
                case DownCommandType.Auth:
                    r.Msg = MessageSerializer.Instance().Deserialize<AuthDownMsg>(data);
                    break;
                case DownCommandType.Version:
                    r.Msg = MessageSerializer.Instance().Deserialize<VersionDownMsg>(data);
                    break;
                // An unrecognized type byte still sets Type but leaves Msg null, so callers must
                // check Msg before using it.
                default: // won't reach here generally
                    break;
            }

            return r;
        }
    }
}
