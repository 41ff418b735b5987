using LORVIBEX.ServerObjects;

// The latest version of PLAYER: a syncable object with client handlers; it reports its score to the board.
[Register("PLAYER")]
[Syncable]
public class Player : ServerObject
{
    public string name = "";
    public int points;

    [FromClient]
    void Handler(SetName msg) { name = msg.name; }

    [FromClient]
    void Handler(AddPoints msg)
    {
        points += msg.amount;
        Send(Leaderboard.Main, new ScoreReport { player = name, points = points });
    }

    static Player MigrateToLatest(PlayerV1 old) { return new Player { name = old.name }; }
}

// The older version of PLAYER, read from storage and migrated to Player.
[Register("PLAYER", 1)]
public class PlayerV1 : ServerObject
{
    public string name = "";
}
