using System;
using System.Collections.Generic;
using LORVIBEX.ServerObjects;

public class Visit : ServerObjectMessage { }
public class Increment : ServerObjectMessage { public int amount; }
public class Stamp : ServerObjectMessage, ITimeStampReceiver { public DateTime timestamp { get; set; } }
public class Deposit : ServerObjectMessage { public int amount; }
public class BankDeposit : ServerObjectMessage { public int amount; }

// A user's own profile: only the user whose id is the suffix may reach it (PROFILE:alice is alice's).
[Register("PROFILE")]
[Syncable]
[ServerObjectAuth(SOAuth.UNIQUE)]
public class Profile : ServerObject
{
    public int visits;

    [FromClient]
    void Handler(Visit msg) { visits++; }
}

// A house: the first signed-in user who opens it owns it; everyone else is refused.
[Register("HOUSE")]
[Syncable]
[ServerObjectAuth(SOAuth.OWN)]
public class House : ServerObject
{
    public int visits;

    [FromClient]
    void Handler(Visit msg) { visits++; }
}

// Open only to signed-in users of the group "vip".
[Register("LOUNGE")]
[Syncable]
[ServerObjectAuth(SOAuth.RESTRICTED, "vip")]
public class Lounge : ServerObject
{
    public int visits;

    [FromClient]
    void Handler(Visit msg) { visits++; }
}

public enum CounterMode { Idle, Counting }

// A syncable counter: Increment goes through a client-predictable hook, Stamp through the built-in
// MessageHooks.InjectTimeStamp; Deposit is passed on to the bank.
[Register("COUNTER")]
[Syncable]
public class Counter : ServerObject
{
    public int count;
    public DateTime stamped;
    public CounterMode mode;

    [FromClient]
    void Handler(Increment msg) { count += msg.amount; mode = CounterMode.Counting; }

    [FromClient]
    void Handler(Stamp msg) { stamped = msg.timestamp; }

    [FromClient]
    void Handler(Deposit msg) { Send(Bank.Main, new BankDeposit { amount = msg.amount }); }
}

// The bank's settings, loaded for the hooks that take input objects (BankInputs).
[Register("BANKCONFIG")]
public class BankConfig : ServerObject
{
    public static readonly SOID Main = new SOID("BANKCONFIG", "main");

    public int interest = 5;
}

// Server-only: deposits reach it through AddInterest.
[Register("BANK")]
public class Bank : ServerObject
{
    public static readonly SOID Main = new SOID("BANK", "main");

    public int total;

    void Handler(BankDeposit msg) { total += msg.amount; }
}

// The objects the server loads for hooks marked useInputSOs.
public class BankInputs : IMessageHookInputProvider
{
    public List<SOID> SOIDs => new List<SOID> { BankConfig.Main };
}

public static class CounterHooks
{
    // The client runs it too, so its prediction matches the server's answer.
    [MessageHook(HookSecurity.SHARED_WITH_CLIENT, true)]
    static void DoubleIncrement(Increment msg) { msg.amount *= 2; }

    // Secret to the server; reads the bank's settings from its input objects.
    [MessageHook(HookSecurity.SERVER_SECRET, false, true)]
    static void AddInterest(BankDeposit msg, IHookContext context)
    {
        msg.amount += context.GetSO<BankConfig>(BankConfig.Main).interest;
    }
}

public class Roll : ServerObjectMessage { }
public class Touch : ServerObjectMessage { }
public class Peek : ServerObjectMessage { }

// Mistakes the unit tester (SOUnitTester) refuses, shown by Host's `hooks` start: a handler whose result
// changes from run to run, a hook that changes the object, a hook that reads an object without useInputSOs.
[Register("MISTAKES")]
public class Mistakes : ServerObject
{
    static int rolls;

    public int value;

    void Handler(Roll msg) { value = ++rolls; }
    void Handler(Touch msg) { }
    void Handler(Peek msg) { }
}

public static class MistakeHooks
{
    [MessageHook(HookSecurity.SERVER_SECRET)]
    static void TouchSelf(Touch msg, IHookContext context) { ((Mistakes)context.Self).value++; }

    [MessageHook(HookSecurity.SERVER_SECRET)]
    static void PeekConfig(Peek msg, IHookContext context) { context.GetSO<BankConfig>(BankConfig.Main); }
}
