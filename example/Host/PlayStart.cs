/*
 * Runs a whole client session of the example game against the simulated cloud inside the headless
 * Unity host. The editor user settings are set for a simulated backend, play mode is entered, and
 * the runtime settings are recomputed. Session then runs as a task while the player loop is
 * stepped by hand until it finishes. Session goes through seven numbered stages: connecting,
 * syncing and listeners, sending, WaitFor conditions, pausing and disruptions, object-to-object
 * messages and stored-version loading, and traces. Each stage prints what it sees. Outcome and
 * Until bound the waits they wrap, so those steps end with a printed result instead of waiting on
 * indefinitely.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using LORVIBEX;
using LORVIBEX.FieldOperations;
using LORVIBEX.Networking;
using LORVIBEX.ServerObjects;
using LORVIBEX.Simulation;
using LORVIBEXEditor.Settings;
using UnityEditor;
using UnityEngine;

namespace LORVIBEXHost
{
    /// <summary>
    /// The `play` start: a play-mode session against the simulated cloud (MockCloud), as the editor and the game's
    /// own script start it.
    /// </summary>
    public static class PlayStart
    {
        /// <summary>
        /// Non-public instance flags, used in stage 5 to reach the Syncer's disruption methods by
        /// reflection.
        /// </summary>
        static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// `play`: opens the project, enters play mode (the editor hands the runtime its settings: simulated backend,
        /// the versions of the server-objects build, debug level, RecordTraces on), then does what a game script
        /// does: Syncer.CreateSyncer() and the Syncer's calls, one job after the other, printing each result. Frames
        /// are stepped (PlayerLoop.Step) until the session ends, as Unity's main thread runs the async code.
        /// </summary>
        [Start("play")]
        public static int Play(string[] args)
        {
            UnityHost.OpenProject();
            UnityHost.RunInitializeOnLoad();
            var debug = LORVIBEXSettings.userSettings.debugSettings;
            // These user settings are written before EnterPlaymode, because the runtime settings
            // are computed from them.
            LORVIBEXSettings.userSettings.deployEnv.backendType = DeployEnvSettings.BACKEND_TYPE.SIMULATED;
            debug.recordTraces = true;
            debug.syncedentities_debug_level = LORVIBEXSettings.DEBUG_OPTIONS.NORMAL;
            // The simulated cloud saves its objects on cleanup only where a hidden string names the file (see job 6).
            debug.saveProgress = false;
            EditorApplication.EnterPlaymode();
            // Entering play mode reloads the scripts; AutoSettings' load-time code then computes the runtime settings.
            typeof(LORVIBEXSettings).Assembly.GetType("LORVIBEXEditor.Settings.AutoSettings")
                .GetMethod("UpdateRuntimeSettings", BindingFlags.Public | BindingFlags.Static).Invoke(null, null);
            // The printed line shows the runtime settings that the session actually starts with.
            Console.WriteLine($"settings: simulated {RuntimeSettings.DeployEnv.IsSimulated}, versions library {RuntimeSettings.DeployEnv.Versions.Library} storage {RuntimeSettings.DeployEnv.Versions.Storage}, debug level {RuntimeSettings.SyncerDebugLevel}, traces {RuntimeSettings.RecordTraces}");

            // Session starts before the loop. Its await continuations advance only as frames are
            // stepped.
            var session = Session();
            while (!session.IsCompleted)
            {
                PlayerLoop.Step(1f / 60);
                // The short sleep lets real time pass between frames, which the session's
                // Task.Delay calls and timeouts depend on.
                Thread.Sleep(1);
            }
            // Play mode is left before GetResult, so an exception from the session is rethrown
            // unwrapped only after play mode has ended.
            EditorApplication.ExitPlaymode();
            session.GetAwaiter().GetResult();
            return 0;
        }

        static async Task Session()
        {
            // CreateSyncer builds the game's syncer from the runtime settings; it shares
            // DataStore.Instance, which stages 1 and 2 read back. The mock cloud fetched here is
            // reused by the second client and in stage 6.
            var syncer = Syncer.CreateSyncer();
            var store = DataStore.Instance;
            Syncer.TryGetMockCloud(syncer, out MockCloud cloud);

            Console.WriteLine("== 1 connect");
            Console.WriteLine($"version: {await syncer.WaitForVersion()}, state {syncer.state}");
            foreach (var key in new[] { Syncer.DataStoreVariables.STATE, Syncer.DataStoreVariables.AUTH_STATE, Syncer.DataStoreVariables.VERSION_STATE })
            {
                Console.WriteLine($"data store {key} = {store.Get<object>(key)}");
            }
            // A second client with a different Library version but the same Storage version. It
            // has its own DataStore and connects to the same cloud, so its WaitForVersion shows
            // how the cloud answers another build. It is disconnected straight after.
            var olderClient = new ServerObjectsVersion { Library = "older build", Storage = RuntimeSettings.DeployEnv.Versions.Storage };
            var other = Syncer.CreateTestSyncer(new DataStore("older client"), new RealTimeService(), cloud, olderClient, false);
            Console.WriteLine($"a client of another build: {await other.WaitForVersion()}");
            await other.Disconnect();

            Console.WriteLine("== 2 sync");
            var bagId = new SOID<Bag>("b1");
            // Bag b1 is presynced here and only synced in full after the listener checks.
            syncer.PreSync(bagId);
            var aliceId = new SOID<Player>("alice");
            var alice = await syncer.Sync(aliceId);
            Console.WriteLine($"synced {alice.Id}: name '{alice.name}', points {alice.points}");
            int changes = 0;
            var fieldChanges = new List<string>();
            // Points trace: 5 after this AddPoints, 6 after the one sent once the listeners are
            // removed, then 16 in stage 3 (so Equal(16) ends), 20 and 21 in stage 4, and 22, 23
            // and 24 after the three sends of stage 5.
            Action<Player> onChange = p => changes++;
            Action<Player, string, int, int> onPoints = (p, field, before, after) => fieldChanges.Add($"{field} {before}->{after}");
            syncer.AddListener(aliceId, onChange, false);
            syncer.AddFieldListener(alice, "points", onPoints, false);
            syncer.Alias(aliceId, "me");
            syncer.Alias(aliceId, "points", "my_points");
            await syncer.SendWait(alice, new SetName { name = "Alice" });
            await syncer.SendWait(alice, new AddPoints { amount = 5 });
            Console.WriteLine($"after SetName and AddPoints: name '{alice.name}', points {alice.points}; object listener {changes} calls, field listener [{string.Join(", ", fieldChanges)}]");
            Console.WriteLine($"alias 'me' = {store.Get<object>("me")}; field alias 'my_points' = {store.Get<object>("my_points")} (a hidden string joins an object's path and its field names, App/Caching/ObjectPersister.cs:104)");
            // After removal, the counters should stay as they were while points go from 5 to 6.
            syncer.RemoveListener(aliceId, onChange);
            syncer.RemoveFieldListener(alice, "points", onPoints);
            await syncer.SendWait(alice, new AddPoints { amount = 1 });
            Console.WriteLine($"after RemoveListener: points {alice.points}; object listener {changes} calls, field listener {fieldChanges.Count} calls");
            var bag = await syncer.Sync(bagId);
            Console.WriteLine($"presynced {bag.Id}: {bag.items.Count} items");
            // Once b1 is unsynced, the SendWait to it shows what a send to an object that is no
            // longer synced ends with.
            await syncer.UnSyncWait(bagId);
            Console.WriteLine("UnSyncWait: " + await Outcome(syncer.SendWait(bagId, new Pack { item = "x" })));

            Console.WriteLine("== 3 send");
            syncer.Send(aliceId, new AddPoints { amount = 10 });
            await syncer.WaitFor(alice, "points", FieldIs.Equal(16));
            Console.WriteLine($"Send(AddPoints 10): points {alice.points}");
            var weighed = new SOID<Bag>("b2");
            // Bag b2 is not synced. The typed reply comes straight back, and syncing afterwards
            // reads the weighings that the handler recorded.
            var reply = await syncer.SendSessionMessage(weighed, new Weigh { grams = 300 });
            Console.WriteLine($"SendSessionMessage<Weigh> to unsynced {weighed}: reply {reply.GetType().Name} grams {reply.grams}; the handler ran: weighings {(await syncer.Sync(weighed)).weighings}");
            bag = await syncer.Sync(bagId);
            Console.WriteLine("SendWait(Tear), a handler that throws: " + await Outcome(syncer.SendWait(bag, new Tear())) + $"; items {bag.items.Count} (the cloud logs the exception, keeps the state and acknowledges the message)");
            Console.WriteLine("SendSessionMessage<ScoreReport> (no client handler): " + await Outcome(syncer.SendSessionMessage(bagId, new ScoreReport())));
            // The refused send is given only 3000 ms, since no answer is expected.
            var refused = syncer.SendWait(bag, new ScoreReport());
            Console.WriteLine("SendWait(ScoreReport) (not from clients): " + await Outcome(refused, 3000) + " (the cloud's refusal names its source by a hidden string, LORVIBEX/Simulation/MockCloud.cs:612, so the Syncer does not take it as the answer to its call)");
            // Unsyncing b1 ends this stage's use of it; stage 4 works with a new bag, b3.
            await syncer.UnSyncWait(bagId);

            Console.WriteLine("== 4 WaitFor");
            bag = await syncer.Sync(new SOID<Bag>("b3"));
            // Both Packs are sent without waiting, so WithCount(2) completes only after both have
            // been applied.
            syncer.Send(bag, new Pack { item = "apple" });
            syncer.Send(bag, new Pack { item = "pear" });
            Console.WriteLine("WithCount(2): " + await Outcome(syncer.WaitFor(bag, "items", FieldIs.WithCount(2))));
            Console.WriteLine("Initialized (name): " + await Outcome(syncer.WaitFor(alice, "name", FieldIs.Initialized())));
            Console.WriteLine("NotEqual(0) (points): " + await Outcome(syncer.WaitFor(alice, "points", FieldIs.NotEqual(0))));
            syncer.Send(alice, new AddPoints { amount = 4 });
            Console.WriteLine("Equal(20): " + await Outcome(syncer.WaitFor(alice, "points", FieldIs.Equal(20))));
            syncer.Send(alice, new AddPoints { amount = 1 });
            Console.WriteLine("EqualToItemIn(21, 22): " + await Outcome(syncer.WaitFor(alice, "points", FieldIs.EqualToItemIn(21, 22))));
            // The points stay at 21, so this call is expected to run out its 500 ms.
            Console.WriteLine("Equal(99) within 0.5 s: " + await Outcome(syncer.WaitFor(alice, "points", FieldIs.Equal(99), TimeSpan.FromMilliseconds(500))));

            Console.WriteLine("== 5 pause, disruptions");
            var states = new List<Syncer.State>();
            // The handler records every state change. The list is cleared before each disruption,
            // so each printed list covers only its own step.
            syncer.OnStateChanged += s => states.Add(s);
            syncer.Pause();
            await Task.Delay(300);
            Console.WriteLine($"Pause: {syncer.state}");
            syncer.Resume();
            // Until polls for at most about 10 s and does not throw, so the next line prints
            // whatever state was reached.
            await Until(() => syncer.state == Syncer.State.CONNECTED);
            Console.WriteLine($"Resume: {syncer.state} (states {string.Join(", ", states)}); SendWait " + await Outcome(syncer.SendWait(alice, new AddPoints { amount = 1 })) + $", points {alice.points}");
            states.Clear();
            // Invoke returns object; the private method's Task is cast and awaited so the
            // disruption is in place before the delay.
            await (Task)typeof(Syncer).GetMethod("DisruptConnection", Private).Invoke(syncer, new object[] { SimulatedDisruption.IMMEDIATE });
            await Task.Delay(500);
            Console.WriteLine($"DisruptConnection: {syncer.state}");
            typeof(Syncer).GetMethod("RestoreConnection", Private).Invoke(syncer, null);
            await Until(() => syncer.state == Syncer.State.CONNECTED);
            Console.WriteLine($"RestoreConnection: {syncer.state} (states {string.Join(", ", states)}); SendWait " + await Outcome(syncer.SendWait(alice, new AddPoints { amount = 1 })) + $", points {alice.points}");
            states.Clear();
            // This disruption triggers after the next Fast_Update command. The SendWait is started
            // while it is armed and awaited only after RestoreConnection, with a 15 s limit.
            await (Task)typeof(Syncer).GetMethod("DisruptConnectionAfterCommand", Private).Invoke(syncer, new object[] { SimulatedDisruption.AFTER_MESSAGE_TYPE, UpCommandType.Fast_Update });
            var sent = syncer.SendWait(alice, new AddPoints { amount = 1 });
            await Task.Delay(500);
            Console.WriteLine($"DisruptConnectionAfterCommand(Fast_Update), then SendWait: {syncer.state}");
            typeof(Syncer).GetMethod("RestoreConnection", Private).Invoke(syncer, null);
            Console.WriteLine($"RestoreConnection: SendWait " + await Outcome(sent, 15000) + $"; {syncer.state} (states {string.Join(", ", states)}), points {alice.points}");

            Console.WriteLine("== 6 server objects in the cloud");
            Console.WriteLine("Startup: ExampleStartup ran when the cloud started (its log line is above '== 1 connect')");
            var from = await syncer.Sync(new SOID<Bag>("from"));
            var to = await syncer.Sync(new SOID<Bag>("to"));
            await syncer.SendWait(from, new Pack { item = "key" });
            // The Hand message goes to bag 'from', whose handler passes the item on, so only the
            // WaitFor on 'to' shows that the object-to-object message arrived.
            await syncer.SendWait(from, new Hand { item = "key", toBag = "to" });
            Console.WriteLine("bag 'from' hands its key to bag 'to' (an outcome sent from one object to another): " + await Outcome(syncer.WaitFor(to, "items", FieldIs.WithCount(1)), 5000) + $"; from [{string.Join(", ", from.items)}], to [{string.Join(", ", to.items)}]");
            var bobId = new SOID<Player>("bob");
            // A PlayerV1 is saved straight into storage under bob's id, then synced as a Player,
            // which shows the stored older version being loaded as the current type.
            var stored = new PlayerV1 { name = "Bob of version 1" };
            ServerObject.SetID(stored, bobId);
            cloud.SaveServerObjectInStorage(stored);
            var bob = await syncer.Sync(bobId);
            Console.WriteLine($"stored PlayerV1 synced as {bob.GetType().Name}: name '{bob.name}'");
            // A separate cloud, built only to call Cleanup with saveProgress on. Its exception is
            // caught and printed so the session can go on to stage 7.
            var saving = new MockCloud(new MockCloud.MockCloudConfigs { timeService = new RealTimeService(), versions = RuntimeSettings.DeployEnv.Versions, saveProgress = true, accountName = "user" });
            try
            {
                saving.Cleanup();
                Console.WriteLine("a cloud with saveProgress saved its objects");
            }
            catch (Exception e)
            {
                Console.WriteLine($"a cloud with saveProgress, Cleanup: {e.GetType().Name}: {e.Message} (MockCloud.getLoginFilePath builds the file name from hidden strings, LORVIBEX/Simulation/MockCloud.cs:379, so no cloud can save or reload its objects)");
            }

            Console.WriteLine("== 7 traces");
            await syncer.Disconnect();
            Console.WriteLine($"Disconnect: {syncer.state}");
            MockCloud.StopAll();
            // The two most recently written trace files are listed: ordered by last write time,
            // reversed, and the first two taken.
            foreach (var file in Directory.GetFiles(Path.Combine("Temp", "Traces")).OrderBy(f => File.GetLastWriteTimeUtc(f)).Reverse().Take(2))
            {
                Console.WriteLine($"trace file {file}: {File.ReadAllLines(file).Length} lines");
            }
        }

        /// <summary>How a call ended: "done", the exception, or "no answer" after timeoutMs.</summary>
        static async Task<string> Outcome(Task task, int timeoutMs = 20000)
        {
            // Task.Delay is not cancelled, and a task that times out keeps running. With timeoutMs
            // 3000, the result reads "no answer in 3 s".
            if (await Task.WhenAny(task, Task.Delay(timeoutMs)) != task)
            {
                return $"no answer in {timeoutMs / 1000.0} s";
            }
            try
            {
                await task;
                return "done";
            }
            catch (Exception e)
            {
                // Only the first line of the exception's message is kept.
                return $"{e.GetType().Name}: {e.Message.Split('\n')[0]}";
            }
        }

        static async Task Until(Func<bool> done)
        {
            // At most 200 polls of 50 ms, about 10 s. The method then returns quietly whether or
            // not done became true.
            for (int i = 0; i < 200 && !done(); i++)
            {
                await Task.Delay(50);
            }
        }
    }
}
