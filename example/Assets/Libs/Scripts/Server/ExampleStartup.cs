using LORVIBEX.ServerObjects;

// Runs when the server starts: opens the board.
public class ExampleStartup : Startup
{
    public override void Start(IGPFLogger logger, ServerEnv env, ITimeService timeService)
    {
        logger.Log("example server objects started");
        Send(Leaderboard.Main, new ScoreReport { player = "", points = 0 });
    }
}
