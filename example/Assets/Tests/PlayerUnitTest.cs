using System.Threading.Tasks;
using LORVIBEXEditor;
using NUnit.Framework;

// One Player on its own: its handlers change its state and it reports its score to the board.
public class PlayerUnitTest : ServerObjectUnitTest
{
    public override async Task Run()
    {
        var tester = SOUnitTester<Player>.Create();
        await tester.ClientSend(new SetName { name = "Alice" });
        var sent = await tester.ClientSend(new AddPoints { amount = 3 });

        Assert.AreEqual(3, tester.so.points);
        sent.AssertMessageWasSent<ScoreReport>(Leaderboard.Main);
        Assert.AreEqual("Alice", sent.GetSentMessage<ScoreReport>().Message.player);
    }
}
