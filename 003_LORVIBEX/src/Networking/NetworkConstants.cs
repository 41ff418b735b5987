namespace LORVIBEX.Networking;

public class NetworkConstants
{
    /// <summary>
    /// The trailing space is part of the value, so a comparison only matches a source string with
    /// that exact space.
    /// </summary>
    public const string SYNCER_OTHER = "SYNCER_OTHER ";
    public const string SYNCER_SELF = "SYNCER_SELF";
    public const string STARTUP = "STARTUP";
    public const string REST_SOURCE = "REST";

    /// <summary>
    /// Sources matching these constants are treated as reserved rather than ordinary sources.
    /// </summary>
    public static bool IsReserved(string source)
    {
        return source == SYNCER_OTHER || source == SYNCER_SELF || source == STARTUP || source == REST_SOURCE;
    }

    public static bool IsClient(string source)
    {
        return source == SYNCER_OTHER || source == SYNCER_SELF;
    }

    public static bool IsSelf(string source)
    {
        return source == SYNCER_SELF;
    }
}
