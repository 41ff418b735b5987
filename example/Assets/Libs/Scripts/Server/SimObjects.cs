using System;
using System.Collections.Generic;
using LORVIBEX.ServerObjects;

public class Pack : ServerObjectMessage { public string item; }
public class Tear : ServerObjectMessage { }
public class Weigh : ServerObjectMessage { public int grams; }

// A syncable bag for Host's `play` start: a list for the count conditions, a handler that throws, a
// client-session handler, and ScoreReport, which it takes from other objects only.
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

    void Handler(ScoreReport msg) { }
}
