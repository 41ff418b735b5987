using LORVIBEX.ServerObjects;

// One board; players send it their scores, and it answers REST requests with the best one.
[Register("BOARD")]
public class Leaderboard : ServerObject
{
    public static readonly SOID Main = new SOID("BOARD", "main");

    public string bestPlayer = "";
    public int bestPoints;

    void Handler(ScoreReport msg)
    {
        if (msg.points > bestPoints) { bestPlayer = msg.player; bestPoints = msg.points; }
    }

    void Handler(RESTRequestMessage req)
    {
        Send(req.Source, new RESTResponseMessage { Body = "{\"player\":\"" + bestPlayer + "\",\"points\":" + bestPoints + "}" });
    }
}
