using System;
using System.Collections.Generic;
using LORVIBEX.ServerObjects;

public class Pack : ServerObjectMessage { public string item; }
public class Tear : ServerObjectMessage { }
public class Weigh : ServerObjectMessage { public int grams; }
public class Hand : ServerObjectMessage { public string item; public string toBag; }

// A syncable bag for Host's `play` start: a list for the count conditions, a handler that throws, a
// client-session handler, a handler that hands an item on to another bag, and ScoreReport, which it takes from
// other objects only.
[Register("BAG")]
[Syncable]
public class Bag : ServerObject
{
    public List<string> items = new List<string>();
    public int weighings;

    [FromClient]
    void Handler(Pack msg) { items.Add(msg.item); }

    [FromClient]
    void Handler(Tear msg) { throw new InvalidOperationException("the bag tears"); }

    [ClientSession]
    void Handler(Weigh msg) { weighings++; }

    [FromClient]
    void Handler(Hand msg)
    {
        items.Remove(msg.item);
        Send(new SOID<Bag>(msg.toBag), new Pack { item = msg.item });
    }

    void Handler(ScoreReport msg) { }
}
