using System;
using LORVIBEX.ServerObjects;
using MsgPack.Serialization;
using Newtonsoft.Json.Linq;

namespace LORVIBEX.Networking;

public class UpdateUpMsg : IUpMsg
{
    /// <summary>
    /// Member indexes fix the array position on the wire; Name is used only for the map form.
    /// </summary>
    [MessagePackMember(0, Name = "Id", NilImplication = NilImplication.Null)]
    public SOID Id;

    [MessagePackMember(1, Name = "Value", NilImplication = NilImplication.Null)]
    public byte[] Value;
}

[Serializable]
public class FastUpdateUpMsg : IUpMsg
{
    /// <summary>
    /// MemberDefault turns a nil alias into 0, which is itself a valid alias handed out by
    /// SOIDAliases.
    /// </summary>
    [MessagePackMember(0, Name = "alias", NilImplication = NilImplication.MemberDefault)]
    public UInt16 alias;

    [MessagePackMember(1, Name = "Value", NilImplication = NilImplication.Null)]
    public byte[] Value;
}

[Serializable]
public class SessionUpdateUpMsg : IUpMsg
{
    [MessagePackMember(0, Name = "Id", NilImplication = NilImplication.Null)]
    public SOID Id;

    [MessagePackMember(1, Name = "Value", NilImplication = NilImplication.Null)]
    public byte[] Value;

    /// <summary>
    /// A nil RequestId unpacks as 0, so 0 cannot be told apart from a missing id.
    /// </summary>
    [MessagePackMember(2, Name = "RequestId", NilImplication = NilImplication.MemberDefault)]
    public UInt16 RequestId;
}

[Serializable]
public class ExceptionUpMsg : IUpMsg
{
    [MessagePackMember(0, Name = "ExceptionName", NilImplication = NilImplication.Null)]
    public string ExceptionName;
}


[Serializable]
public class VersionUpMsg : IUpMsg
{
    /// <summary>
    /// Version messages are packed as maps, so this Name string is the key on the wire and must
    /// match on both sides.
    /// </summary>
    [MessagePackMember(0, Name = "VersionJson", NilImplication = NilImplication.Null)]
    public string VersionJson;
}

[Serializable]
public class AuthUpMsg : IUpMsg
{
    [MessagePackMember(0, Name = "Token", NilImplication = NilImplication.Null)]
    public string Token;
}

[Serializable]
public class BindUpMsg : IUpMsg
{
    [MessagePackMember(0, Name = "Id", NilImplication = NilImplication.Null)]
    public SOID Id;

    /// <summary>
    /// A nil updateOrder unpacks as 0.
    /// </summary>
    [MessagePackMember(1, Name = "updateOrder", NilImplication = NilImplication.MemberDefault)]
    public UInt64 updateOrder;
}

[Serializable]
public class UnsubscribeUpMsg : IUpMsg
{
    [MessagePackMember(0, Name = "Id", NilImplication = NilImplication.Null)]
    public SOID Id;
}

/// <summary>
/// Unlike the other messages it has no Serializable attribute, and it is also absent from
/// PrepareMessageTypes.
/// </summary>
public class UnsubDownMsg : IDownMsg
{
    [MessagePackMember(0, Name = "Id", NilImplication = NilImplication.Null)]
    public SOID Id;
}

[Serializable]
public class SyncDownMsg : IDownMsg
{
    [MessagePackMember(0, Name = "Id", NilImplication = NilImplication.Null)]
    public SOID Id;

    [MessagePackMember(1, Name = "Path", NilImplication = NilImplication.Null)]
    public string Path;

    [MessagePackMember(2, Name = "Order", NilImplication = NilImplication.MemberDefault)]
    public UInt64 Order;

    /// <summary>
    /// A nil success unpacks as false, so a missing flag reads as failure.
    /// </summary>
    [MessagePackMember(3, Name = "success", NilImplication = NilImplication.MemberDefault)]
    public bool success;

    [MessagePackMember(4, Name = "message", NilImplication = NilImplication.Null)]
    public string message;

    /// <summary>
    /// Alias paired with Id so that later aliased and fast updates can refer to the object by this
    /// short number.
    /// </summary>
    [MessagePackMember(5, Name = "alias", NilImplication = NilImplication.MemberDefault)]
    public ushort alias;

    [MessagePackMember(6, Name = "inlineData", NilImplication = NilImplication.Null)]
    public byte[] inlineData;
}

[Serializable]
public class UpdateDownMsg : IDownMsg
{
    [MessagePackMember(0, Name = "Id", NilImplication = NilImplication.Null)]
    public SOID Id;

    [MessagePackMember(1, Name = "Order", NilImplication = NilImplication.MemberDefault)]
    public UInt64 Order;

    [MessagePackMember(2, Name = "Value", NilImplication = NilImplication.Null)]
    public byte[] Value;

    [MessagePackMember(3, Name = "Source", NilImplication = NilImplication.Null)]
    public string Source;

    /// <summary>
    /// SourceAlias defaults to 0 when nil.
    /// </summary>
    [MessagePackMember(4, Name = "SourceAlias", NilImplication = NilImplication.MemberDefault)]
    public ushort SourceAlias;

    [MessagePackMember(5, Name = "success", NilImplication = NilImplication.MemberDefault)]
    public bool success;

    [MessagePackMember(6, Name = "message", NilImplication = NilImplication.Null)]
    public string message;
}

/// <summary>
/// Same layout as UpdateDownMsg but with the object referred to by alias; the receiver must already
/// hold that alias or the lookup throws.
/// </summary>
[Serializable]
public class AliasedUpdateDownMsg : IDownMsg
{
    [MessagePackMember(0, Name = "alias", NilImplication = NilImplication.MemberDefault)]
    public ushort alias;

    [MessagePackMember(1, Name = "Order", NilImplication = NilImplication.MemberDefault)]
    public UInt64 Order;

    [MessagePackMember(2, Name = "Value", NilImplication = NilImplication.Null)]
    public byte[] Value;

    [MessagePackMember(3, Name = "Source", NilImplication = NilImplication.Null)]
    public string Source;

    [MessagePackMember(4, Name = "SourceAlias", NilImplication = NilImplication.MemberDefault)]
    public ushort SourceAlias;
}

/// <summary>
/// Same as the aliased form without Source, so the sender is known only through SourceAlias.
/// </summary>
[Serializable]
public class FastUpdateDownMsg : IDownMsg
{
    [MessagePackMember(0, Name = "alias", NilImplication = NilImplication.MemberDefault)]
    public ushort alias;

    [MessagePackMember(1, Name = "Order", NilImplication = NilImplication.MemberDefault)]
    public UInt64 Order;

    [MessagePackMember(2, Name = "Value", NilImplication = NilImplication.Null)]
    public byte[] Value;

    [MessagePackMember(3, Name = "SourceAlias", NilImplication = NilImplication.MemberDefault)]
    public ushort SourceAlias;
}

[Serializable]
public class UpdateWithSyncDownMsg : IDownMsg
{
    [MessagePackMember(0, Name = "Id", NilImplication = NilImplication.Null)]
    public SOID Id;

    [MessagePackMember(1, Name = "Order", NilImplication = NilImplication.MemberDefault)]
    public UInt64 Order;

    [MessagePackMember(2, Name = "Value", NilImplication = NilImplication.Null)]
    public byte[] Value;

    [MessagePackMember(3, Name = "Source", NilImplication = NilImplication.Null)]
    public string Source;

    [MessagePackMember(4, Name = "SourceAlias", NilImplication = NilImplication.MemberDefault)]
    public ushort SourceAlias;

    [MessagePackMember(5, Name = "success", NilImplication = NilImplication.MemberDefault)]
    public bool success;

    [MessagePackMember(6, Name = "message", NilImplication = NilImplication.Null)]
    public string message;
}

/// <summary>
/// RequestId links this reply to the SessionUpdateUpMsg that carried the same id.
/// </summary>
[Serializable]
public class SessionUpdateDownMsg : IDownMsg
{
    [MessagePackMember(0, Name = "Value", NilImplication = NilImplication.Null)]
    public byte[] Value;

    [MessagePackMember(1, Name = "RequestId", NilImplication = NilImplication.MemberDefault)]
    public UInt16 RequestId;
}

[Serializable]
public class SessionErrorDownMsg : IDownMsg
{
    [MessagePackMember(0, Name = "message", NilImplication = NilImplication.Null)]
    public string message;

    [MessagePackMember(1, Name = "RequestId", NilImplication = NilImplication.MemberDefault)]
    public UInt16 RequestId;
}

[Serializable]
public class AuthDownMsg : IDownMsg
{
    [MessagePackMember(0, Name = "success", NilImplication = NilImplication.MemberDefault)]
    public bool success;

    [MessagePackMember(1, Name = "message", NilImplication = NilImplication.Null)]
    public string message;
}

[Serializable]
public class VersionDownMsg : IDownMsg
{
    [MessagePackMember(0, Name = "success", NilImplication = NilImplication.MemberDefault)]
    public bool success;

    [MessagePackMember(1, Name = "message", NilImplication = NilImplication.Null)]
    public string message;
}

[Serializable]
public class ExceptionAtServerSideDownMsg : IDownMsg
{
    [MessagePackMember(0, Name = "message", NilImplication = NilImplication.Null)]
    public string message;

    /// <summary>
    /// Id is a string here, not a SOID as in the other messages.
    /// </summary>
    [MessagePackMember(1, Name = "Id", NilImplication = NilImplication.Null)]
    public string Id;

    [MessagePackMember(2, Name = "Path", NilImplication = NilImplication.Null)]
    public string Path;
}
