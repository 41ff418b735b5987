namespace LORVIBEX.Networking
{
    /// <summary>
    /// Values are sent as one byte, so existing numbers must stay fixed; reusing or renumbering a
    /// code breaks peers built against the old table.
    /// </summary>
    public enum DownCommandType : byte
    {
        Version = 0,
        Server_exception = 1,
        Bind = 2,
        Update = 3,
        Aliased_Update = 4,
        FastUpdate = 5,
        Session_Update = 6,
        Session_Error = 7,
        Unsubscribe = 8,
        Auth = 9,
        Update_With_Sync = 10,
    }
    /// <summary>
    /// Up codes are numbered separately from down codes, so the same number means different
    /// commands per direction.
    /// </summary>
    public enum UpCommandType : byte
    {
        Version = 0,
        Update = 1,
        Fast_Update = 2,
        Session_Update = 3,
        Bind = 4,
        Unsubscribe_route_key = 5,
        Auth = 6,
        Server_exception_type = 7
    }
    /// <summary>
    /// Values are sent as int to name an exception type; keep numbers stable across peers.
    /// </summary>
    public enum AllowedExceptions : int
    {
        ArgumentException = 0,
        NullReferenceException = 1,
        ArgumentNullException = 2,
    }
}
