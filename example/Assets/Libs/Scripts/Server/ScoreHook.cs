using LORVIBEX.ServerObjects;

// A server-side hook that runs before every ScoreReport is handled: negative scores count as 0.
public static class ScoreHook
{
    [MessageHook(HookSecurity.SERVER_SECRET)]
    static void ClampScore(ScoreReport msg)
    {
        if (msg.points < 0) msg.points = 0;
    }
}
