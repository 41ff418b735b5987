namespace LORVIBEX.ServerObjects;
/// <summary>
/// Members carry implicit values from zero, so reordering them changes their numbers.
/// </summary>
public enum SOAuth
{
    UNIQUE, OWN, DELAYED_OWN, RESTRICTED, ID_IS_GROUP, NONE
}

public enum HookSecurity
{
    SHARED_WITH_CLIENT,
    SERVER_SECRET
}

public enum LogLevel
{
    NORMAL,
    DEBUG,
    INTERNAL,
    TRACE,
}

public enum HookPrediction
{	NO_HOOK, UNPREDICTABLE,
    CORRECTABLE
}
