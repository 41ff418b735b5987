using System;
using System.Threading.Tasks;
using LORVIBEX;
using LORVIBEX.ServerObjects;
using LORVIBEXEditor;
using NUnit.Framework;

// A client plays against the simulated cloud: it syncs its player, names it, scores, and keeps its points through a
// short outage.
public class PlayerTest : ServerObjectTest
{
    public override async Task Run()
    {
        var client = CreateSyncer("alice");
        var alice = await client.Sync(new SOID<Player>("alice"));
        await client.SendWait(alice, new SetName { name = "Alice" });
        await client.SendWait(alice, new AddPoints { amount = 5 });
        Assert.AreEqual("Alice", alice.name);
        Assert.AreEqual(5, alice.points);

        await SimulateOutage(client, TimeSpan.FromSeconds(3));
        await client.SendWait(alice, new AddPoints { amount = 2 });
        Assert.AreEqual(7, alice.points);
    }
}
