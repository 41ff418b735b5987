using System;

namespace LORVIBEX.ServerObjects;

public class RegisterAttribute : Attribute {
    public IdPrefix Prefix { get; private set; }
    public int Version { get; private set; }
    public bool IsImplicitLatest { get; private set; }

    /// <summary>
    /// Without a version the type is registered as the implicit latest, with version 0.
    /// </summary>
    public RegisterAttribute(string prefix) {
        Initialize(prefix, 0, true);
    }

    public RegisterAttribute(string prefix, int version) {
        Initialize(prefix, version, false);
    }

    private void Initialize(string prefix, int version, bool isImplicitLatest) {
        Prefix = new IdPrefix(prefix);
        Version = version;
        IsImplicitLatest = isImplicitLatest;
    }
}

public class FromClientAttribute : Attribute {
    public FromClientAttribute() {
    }

}

public class ClientSessionAttribute : Attribute {
    public ClientSessionAttribute() {
    }
}

public class SyncableAttribute : Attribute {
    public SyncableAttribute() {
    }
}

/// <summary>
/// Settings a hook reads when matching this message.
/// </summary>
public class MessageHookAttribute : Attribute {
    //For Client-side hooks to determine whether or not this message may have been handled ahead of time.
    public bool isClientPredictable;
    public bool useInputSOs;
    public HookSecurity security;

    public MessageHookAttribute(HookSecurity hookSecurity, bool isClientPredictable = false, bool useInputSOs = false) {
        this.security = hookSecurity;
        this.isClientPredictable = isClientPredictable;
        this.useInputSOs = useInputSOs;
    }
}

public class ServerObjectAuthAttribute : Attribute {
    public SOAuth soAuthType;
    public string[] groups;

    public ServerObjectAuthAttribute(SOAuth soAuthType) {
        this.soAuthType = soAuthType;
    }

    public ServerObjectAuthAttribute(SOAuth soAuthType, params string[] groups) {
        this.soAuthType = soAuthType;
        this.groups = groups;
    }
}

public class ExpandDataAttribute : Attribute {
    public bool recursiveCollection;
    /// <summary>
    /// -1 is the default when no depth is given.
    /// </summary>
    public int maxDepth = -1;

    public ExpandDataAttribute() {

    }

    public ExpandDataAttribute(bool recursiveCollection, int maxDepth = -1) {
        this.recursiveCollection = recursiveCollection;
        this.maxDepth = maxDepth;
    }
}

/// <summary>
/// Only this attribute limits its targets; the others here may be placed on any member.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class DataStoreIgnoreAttribute : Attribute { }

public class UnpredictableAttribute : Attribute { }
