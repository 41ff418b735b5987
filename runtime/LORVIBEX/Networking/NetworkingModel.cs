using System;
using MsgPack.Serialization;
using LORVIBEX.ServerObjects;

namespace LORVIBEX.Networking
{
    public interface IUpMsg { }
    public interface IDownMsg { }

    //------------------------UP messages---------------------------//
    /// <summary>
    /// Sets a value for an ISO in the server.
    /// </summary>
    public class UpdateUpMsg : IUpMsg
    {
        /// <summary>
        /// Member indices and names fix the packed layout, so the server has to use the same index
        /// for each field. Renumbering or reusing an index breaks messages in both directions.
        /// </summary>
        [MessagePackMember(0, Name = "Id", NilImplication = NilImplication.Null)]
        public SOID Id;

        /// <summary> If null, it will delete the iso </summary>
        [MessagePackMember(1, Name = "Value", NilImplication = NilImplication.Null)]
        public byte[] Value;
    }

    /// <summary>
    /// Sets a value for an ISO in the server.
    /// </summary>
    [Serializable]
    public class FastUpdateUpMsg : IUpMsg
    {
        /// <summary>
        /// The alias is a ushort taken from SOIDAliases, not a SOID. With MemberDefault a nil alias
        /// reads as 0, which is also a valid alias, so nil and alias 0 cannot be told apart.
        /// </summary>
        [MessagePackMember(0, Name = "alias", NilImplication = NilImplication.MemberDefault)]
        public ushort alias;

        /// <summary> If null, it will delete the iso </summary>
        [MessagePackMember(1, Name = "Value", NilImplication = NilImplication.Null)]
        public byte[] Value;
    }

    /// <summary>
    /// Sets a value for an ISO in the session in the server
    /// </summary>
    [Serializable]
    public class SessionUpdateUpMsg : IUpMsg
    {
        /// <summary>
        /// Uses the same Id/Value layout as UpdateUpMsg, plus RequestId at index 2. The down
        /// session messages carry a RequestId of the same type.
        /// </summary>
        [MessagePackMember(0, Name = "Id", NilImplication = NilImplication.Null)]
        public SOID Id;

        /// <summary> If null, it will delete the iso </summary>
        [MessagePackMember(1, Name = "Value", NilImplication = NilImplication.Null)]
        public byte[] Value;

        /// <summary>
        /// A nil RequestId deserializes as 0 rather than failing.
        /// </summary>
        [MessagePackMember(2, Name = "RequestId", NilImplication = NilImplication.MemberDefault)]
        public ushort RequestId;
    }

    /// <summary>
    /// A user-land Exception that happened at the client-side.
    /// 
    /// Server receives this type of message, reports something in its logs and maybe gets a dump.
    /// </summary>
    [Serializable]
    public class ExceptionUpMsg : IUpMsg
    {
        /// <summary> Usually the type of the exception. So that the server can report it in its log files or something. </summary>
        [MessagePackMember(0, Name = "ExceptionName", NilImplication = NilImplication.Null)]
        public string ExceptionName;
    }

    /// <summary>
    /// Sends the Client Version as expected by the Server in the connection.
    /// </summary>
    [Serializable]
    public class VersionUpMsg : IUpMsg
    {
        /// <summary>
        /// The version travels as a plain string; this class does not check that it holds JSON.
        /// </summary>
        [MessagePackMember(0, Name = "VersionJson", NilImplication = NilImplication.Null)]
        public string VersionJson;
    }

    /// <summary>
    /// Sends the client token (if previously set), so upon a second Authentication, the client will get the same ID as before.
    /// 
    /// The server can also be asked to "remember" this token, so that it will produce the same ID the next time there is
    /// another connection from this same client.
    /// </summary>
    [Serializable]
    public class AuthUpMsg : IUpMsg
    {
        /// <summary>
        /// A nil Token deserializes as null, which stands for a token that was never set.
        /// </summary>
        [MessagePackMember(0, Name = "Token", NilImplication = NilImplication.Null)]
        public string Token;
    }

    /// <summary>
    /// Tell the server the update order the client is (so that if older, it will be updated.)
    /// </summary>
    [Serializable]
    public class BindUpMsg : IUpMsg
    {
        [MessagePackMember(0, Name = "Id", NilImplication = NilImplication.Null)]
        public SOID Id;

        /// <summary>
        /// The order is a ulong; a nil value reads as 0, the lowest order possible.
        /// </summary>
        [MessagePackMember(1, Name = "updateOrder", NilImplication = NilImplication.MemberDefault)]
        public ulong updateOrder;
    }

    /// <summary>
    /// Unsubscribe from an ID already subscribe.
    /// 
    /// Note that if you unsubscribe when your object has already self-destroyed, no operation will be issued.
    /// </summary>
    [Serializable]
    public class UnsubscribeUpMsg : IUpMsg
    {
        [MessagePackMember(0, Name = "Id", NilImplication = NilImplication.Null)]
        public SOID Id;
    }
    //------------------------DOWN messages---------------------------//

    public class UnsubDownMsg : IDownMsg
    {
        [MessagePackMember(0, Name = "Id", NilImplication = NilImplication.Null)]
        public SOID Id;
    }

    /// <summary>
    /// Message sent to each connection when it connects successfully.
    /// </summary>
    [Serializable]
    public class SyncDownMsg : IDownMsg
    {
        [MessagePackMember(0, Name = "Id", NilImplication = NilImplication.Null)]
        public SOID Id;

        [MessagePackMember(1, Name = "Path", NilImplication = NilImplication.Null)]
        public string Path;

        [MessagePackMember(2, Name = "Order", NilImplication = NilImplication.MemberDefault)]
        public ulong Order;

        /// <summary>
        /// With MemberDefault a nil flag reads as false, so a missing success counts as a failure.
        /// </summary>
        [MessagePackMember(3, Name = "success", NilImplication = NilImplication.MemberDefault)]
        public bool success;

        [MessagePackMember(4, Name = "message", NilImplication = NilImplication.Null)]
        public string message;

        /// <summary>
        /// Together with Id, this alias forms the pair that SOIDAliases.Add takes. Add throws if
        /// either side is already mapped to something else.
        /// </summary>
        [MessagePackMember(5, Name = "alias", NilImplication = NilImplication.MemberDefault)]
        public ushort alias;

        /// <summary>
        /// A nil inlineData reads as null rather than an empty array.
        /// </summary>
        [MessagePackMember(6, Name = "inlineData", NilImplication = NilImplication.Null)]
        public byte[] inlineData;
    }

    /// <summary>
    /// When an subscribed FSO changes value, all subscribed to that object receive this kind of message.
    /// </summary>
    [Serializable]
    public class UpdateDownMsg : IDownMsg
    {
        [MessagePackMember(0, Name = "Id", NilImplication = NilImplication.Null)]
        public SOID Id;

        /// <summary>
        /// The order is a ulong; a nil value reads as 0.
        /// </summary>
        [MessagePackMember(1, Name = "Order", NilImplication = NilImplication.MemberDefault)]
        public ulong Order;

        [MessagePackMember(2, Name = "Value", NilImplication = NilImplication.Null)]
        public byte[] Value;

        [MessagePackMember(3, Name = "Source", NilImplication = NilImplication.Null)]
        public string Source;

        /// <summary>
        /// A nil SourceAlias reads as 0, which is also a valid alias.
        /// </summary>
        [MessagePackMember(4, Name = "SourceAlias", NilImplication = NilImplication.MemberDefault)]
        public ushort SourceAlias;

        [MessagePackMember(5, Name = "success", NilImplication = NilImplication.MemberDefault)]
        public bool success;

        [MessagePackMember(6, Name = "message", NilImplication = NilImplication.Null)]
        public string message;
    }

    /// <summary>
    /// When an subscribed aliased ISO changes value, all subscribed to that object receive this kind of message.
    /// </summary>
    [Serializable]
    public class AliasedUpdateDownMsg : IDownMsg
    {
        /// <summary>
        /// This message carries an alias instead of an Id. Resolving it needs the alias to be
        /// registered in SOIDAliases, otherwise GetSOID throws.
        /// </summary>
        [MessagePackMember(0, Name = "alias", NilImplication = NilImplication.MemberDefault)]
        public ushort alias;

        [MessagePackMember(1, Name = "Order", NilImplication = NilImplication.MemberDefault)]
        public ulong Order;

        [MessagePackMember(2, Name = "Value", NilImplication = NilImplication.Null)]
        public byte[] Value;

        [MessagePackMember(3, Name = "Source", NilImplication = NilImplication.Null)]
        public string Source;

        [MessagePackMember(4, Name = "SourceAlias", NilImplication = NilImplication.MemberDefault)]
        public ushort SourceAlias;
    }

    /// <summary>
    /// When an subscribed aliased ISO changes value, all subscribed to that object receive this kind of message.
    /// </summary>
    [Serializable]
    public class FastUpdateDownMsg : IDownMsg
    {
        /// <summary>
        /// Index 3 holds SourceAlias here, but Source in AliasedUpdateDownMsg. The two layouts are
        /// therefore not interchangeable even though both start with alias, Order and Value.
        /// </summary>
        [MessagePackMember(0, Name = "alias", NilImplication = NilImplication.MemberDefault)]
        public ushort alias;

        [MessagePackMember(1, Name = "Order", NilImplication = NilImplication.MemberDefault)]
        public ulong Order;

        [MessagePackMember(2, Name = "Value", NilImplication = NilImplication.Null)]
        public byte[] Value;

        [MessagePackMember(3, Name = "SourceAlias", NilImplication = NilImplication.MemberDefault)]
        public ushort SourceAlias;
    }

    /// <summary>
    /// When an subscribed FSO changes value, all subscribed to that object receive this kind of message.
    /// </summary>
    [Serializable]
    public class UpdateWithSyncDownMsg : IDownMsg
    {
        [MessagePackMember(0, Name = "Id", NilImplication = NilImplication.Null)]
        public SOID Id;

        [MessagePackMember(1, Name = "Order", NilImplication = NilImplication.MemberDefault)]
        public ulong Order;

        [MessagePackMember(2, Name = "Value", NilImplication = NilImplication.Null)]
        public byte[] Value;

        [MessagePackMember(3, Name = "Source", NilImplication = NilImplication.Null)]
        public string Source;

        [MessagePackMember(4, Name = "SourceAlias", NilImplication = NilImplication.MemberDefault)]
        public ushort SourceAlias;

        /// <summary> If success is true, no other field (informative ones) should be checked.</summary>
        [MessagePackMember(5, Name = "success", NilImplication = NilImplication.MemberDefault)]
        public bool success;

        [MessagePackMember(6, Name = "message", NilImplication = NilImplication.Null)]
        public string message;
    }

    /// <summary>
    /// When an subscribed FSO changes value, the session contained in it also changes.
    /// </summary>
    [Serializable]
    public class SessionUpdateDownMsg : IDownMsg
    {
        /// <summary>
        /// This message has no Id, so Value sits at index 0 and RequestId at index 1.
        /// </summary>
        [MessagePackMember(0, Name = "Value", NilImplication = NilImplication.Null)]
        public byte[] Value;

        [MessagePackMember(1, Name = "RequestId", NilImplication = NilImplication.MemberDefault)]
        public ushort RequestId;
    }

    /// <summary>
    /// When an subscribed FSO changes its session, and an exception is thrown client-side, the server gets that exception
    /// and is able to send a message like this one, to inform what happened.
    /// </summary>
    [Serializable]
    public class SessionErrorDownMsg : IDownMsg
    {
        [MessagePackMember(0, Name = "message", NilImplication = NilImplication.Null)]
        public string message;

        [MessagePackMember(1, Name = "RequestId", NilImplication = NilImplication.MemberDefault)]
        public ushort RequestId;
    }

    /// <summary>
    /// After the authentication operation, the server replies with the result.
    /// </summary>
    [Serializable]
    public class AuthDownMsg : IDownMsg
    {
        [MessagePackMember(0, Name = "success", NilImplication = NilImplication.MemberDefault)]
        public bool success;

        [MessagePackMember(1, Name = "message", NilImplication = NilImplication.Null)]
        public string message;
    }

    /// <summary>
    /// After the version validation operation, the server replies with the result.
    /// </summary>
    [Serializable]
    public class VersionDownMsg : IDownMsg
    {
        [MessagePackMember(0, Name = "success", NilImplication = NilImplication.MemberDefault)]
        public bool success;

        [MessagePackMember(1, Name = "message", NilImplication = NilImplication.Null)]
        public string message;
    }

    /// <summary>
    /// A message sent when there is an exception in the server side (and sent to the client), that was triggered because of an Sync or Update
    /// message issued by this client.
    /// </summary>
    [Serializable]
    public class ExceptionAtServerSideDownMsg : IDownMsg
    {
        [MessagePackMember(0, Name = "message", NilImplication = NilImplication.Null)]
        public string message;

        /// <summary>
        /// Id is a string here, unlike the SOID Id used by the other messages.
        /// </summary>
        [MessagePackMember(1, Name = "Id", NilImplication = NilImplication.Null)]
        public string Id;

        [MessagePackMember(2, Name = "Path", NilImplication = NilImplication.Null)]
        public string Path;
    }
}
