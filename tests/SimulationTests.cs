/*
 * Runs the sync client against a simulated cloud, first through the public Syncer API and then
 * through the internal sync core. Play installs the engine's main-thread synchronization context,
 * starts an async session and steps frames at 1/60 s until the session's task ends or 60 s pass.
 * NewCloud resets the static RuntimeSettings before building a MockCloud, and NewSyncer ties a
 * Syncer with its own named DataStore to that cloud using the shared Versions. Connection drops
 * are simulated by calling Syncer's private DisruptConnection and RestoreConnection methods
 * through reflection. SyncCoreTests creates internal types by their full names and calls their
 * non-public methods directly, without a cloud or frame stepping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using LORVIBEX.Networking;
using LORVIBEX.ServerObjects;
using LORVIBEX.Simulation;
using UnityEngine;
using Xunit;

namespace LORVIBEX.Tests
{
    /// <summary>A simulated session (Syncer, MockCloud, MockWebSocket) against the example's server objects,
    /// run as in play mode: on Unity's main-thread context, with frames stepped until the session's task ends.</summary>
    public class SimulationTests
    {
        /// <summary>
        /// These are the versions the simulated deploy environment and the test syncers report. A
        /// cloud built with different versions, such as Library "build 2", makes the version
        /// exchange end in MISMATCH.
        /// </summary>
        static readonly ServerObjectsVersion Versions = new ServerObjectsVersion { Library = "build 1", Storage = "server" };
        /// <summary>
        /// Flags for finding Syncer's private instance methods by name, which the disruption tests
        /// use.
        /// </summary>
        static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>Runs the session on Unity's main-thread context, stepping frames until it ends.</summary>
        internal static void Play(Func<Task> session)
        {
            // The current context is kept so the finally block can restore it after the session
            // has run on the installed one.
            var previous = SynchronizationContext.Current;
            // This must be installed before session() is called, because the session's awaits
            // capture the current context, and their continuations then run only when
            // PlayerLoop.Step drains it.
            PlayerLoop.InstallSynchronizationContext();
            try
            {
                // The session runs synchronously until its first await; after that it only
                // progresses as frames are stepped.
                var task = session();
                // A wall-clock deadline, so a session that never ends fails the assert below
                // instead of hanging the test run.
                var end = DateTime.UtcNow.AddSeconds(60);
                while (!task.IsCompleted && DateTime.UtcNow < end)
                {
                    PlayerLoop.Step(1f / 60);
                    // The one-millisecond sleep keeps the loop from spinning between frames while
                    // work off the main thread finishes.
                    Thread.Sleep(1);
                }
                Assert.True(task.IsCompleted, "the session did not end within 60 s");
                // GetResult rethrows the session's own exception (for example an Assert failure
                // inside it) without wrapping it in an AggregateException.
                task.GetAwaiter().GetResult();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>
        /// Resets the static RuntimeSettings that an earlier test may have changed (the trace test
        /// turns RecordTraces on) and builds a fresh cloud. A null versions argument falls back to
        /// the shared Versions.
        /// </summary>
        static MockCloud NewCloud(ServerObjectsVersion versions = null)
        {
            RuntimeSettings.DeployEnv = new DeployEnv { IsSimulated = true, Versions = Versions };
            RuntimeSettings.SyncerDebugLevel = 0;
            RuntimeSettings.RecordTraces = false;
            return new MockCloud(new MockCloud.MockCloudConfigs { timeService = new RealTimeService(), versions = versions ?? Versions, newAccount = true });
        }

        /// <summary>
        /// Each test passes its own store name, so the values and listeners of different tests'
        /// syncers stay in separate data stores.
        /// </summary>
        static Syncer NewSyncer(MockCloud cloud, string store)
        {
            return Syncer.CreateTestSyncer(new DataStore(store), new RealTimeService(), cloud, Versions, false);
        }

        // Job 1: the game's Syncer.CreateSyncer() reaches the simulated cloud, the versions match and the three states
        // stand in the data store; a client of another build is told MISMATCH.
        [Fact]
        public void ConnectExchangesVersionsAndPublishesStates()
        {
            Play(async () =>
            {
                // CreateSyncer takes no cloud and builds from RuntimeSettings.DeployEnv, so the
                // simulated environment must be set before it is called.
                RuntimeSettings.DeployEnv = new DeployEnv { IsSimulated = true, Versions = Versions };
                RuntimeSettings.SyncerDebugLevel = 0;
                var syncer = Syncer.CreateSyncer();
                Assert.Equal(Syncer.VersionState.MATCH, await syncer.WaitForVersion());
                Assert.Equal(Syncer.State.CONNECTED, syncer.state);
                // The game's syncer publishes its state, auth state and version state in the
                // shared DataStore.Instance, not in a store the test created.
                Assert.Equal(Syncer.State.CONNECTED, DataStore.Instance.Get<Syncer.State>(Syncer.DataStoreVariables.STATE));
                Assert.Equal(Syncer.AuthState.NONE, DataStore.Instance.Get<Syncer.AuthState>(Syncer.DataStoreVariables.AUTH_STATE));
                Assert.Equal(Syncer.VersionState.MATCH, DataStore.Instance.Get<Syncer.VersionState>(Syncer.DataStoreVariables.VERSION_STATE));
                await syncer.Disconnect();

                // A separate store lets the MISMATCH value be read from this syncer alone.
                var store = new DataStore("sim-older-build");
                // The cloud reports Library "build 2" while the client sends Versions with "build
                // 1", so WaitForVersion returns MISMATCH.
                var older = Syncer.CreateTestSyncer(store, new RealTimeService(), NewCloud(new ServerObjectsVersion { Library = "build 2" }), Versions, false);
                Assert.Equal(Syncer.VersionState.MISMATCH, await older.WaitForVersion());
                Assert.Equal(Syncer.VersionState.MISMATCH, store.Get<Syncer.VersionState>(Syncer.DataStoreVariables.VERSION_STATE));
                await older.Disconnect();
            });
        }

        // Job 2: a synced object's state arrives; object and field listeners fire on change until removed; an alias
        // names the object in the data store; after UnSyncWait the object can no longer be sent to.
        [Fact]
        public void SyncDeliversStateAndListenersFollowChanges()
        {
            Play(async () =>
            {
                var store = new DataStore("sim-sync");
                var syncer = Syncer.CreateTestSyncer(store, new RealTimeService(), NewCloud(), Versions, false);
                var bagId = new SOID<Bag>("presynced");
                syncer.PreSync(bagId);
                var id = new SOID<Player>("alice");
                // Sync returns the live object; later sends update this same instance, which is
                // why alice.points can be read directly.
                var alice = await syncer.Sync(id);
                var changes = 0;
                var fields = new List<string>();
                // The object listener counts changes and the field listener records "field
                // before->after" strings. Both are added with false, so neither fires when it is
                // added.
                Action<Player> onChange = p => changes++;
                Action<Player, string, int, int> onPoints = (p, f, before, after) => fields.Add($"{f} {before}->{after}");
                syncer.AddListener(id, onChange, false);
                syncer.AddFieldListener(alice, "points", onPoints, false);
                syncer.Alias(id, "me");

                // Awaiting SendWait means the listeners have already run before the asserts: one
                // change, one field entry "points 0->5", and the alias "me" reads the updated
                // Player with 5 points.
                await syncer.SendWait(alice, new AddPoints { amount = 5 });
                Assert.Equal(5, alice.points);
                Assert.Equal(1, changes);
                Assert.Equal(new[] { "points 0->5" }, fields);
                Assert.Equal(5, store.Get<Player>("me").points);

                // Once both listeners are removed, the next add of 1 makes points 6, while changes
                // stays at 1 and fields keeps its single entry.
                syncer.RemoveListener(id, onChange);
                syncer.RemoveFieldListener(alice, "points", onPoints);
                await syncer.SendWait(alice, new AddPoints { amount = 1 });
                Assert.Equal(6, alice.points);
                Assert.Equal(1, changes);
                Assert.Single(fields);

                // The pre-synced bag's state arrives through Sync with an empty items list.
                Assert.Empty((await syncer.Sync(bagId)).items);
                await syncer.UnSyncWait(bagId);
                // Once UnSyncWait completes, the id is no longer synced and SendWait to it throws
                // ArgumentException.
                await Assert.ThrowsAsync<ArgumentException>(() => syncer.SendWait(bagId, new Pack { item = "x" }));
                await syncer.Disconnect();
            });
        }

        // Job 3: Send runs the handler in the cloud and the new state comes back; a session message reaches an unsynced
        // object and its reply returns; a message the object takes from no client is refused.
        [Fact]
        public void MessagesRunInTheCloudAndRefusedOnesFail()
        {
            Play(async () =>
            {
                var syncer = NewSyncer(NewCloud(), "sim-send");
                var alice = await syncer.Sync(new SOID<Player>("alice"));
                // Send does not wait for the cloud; WaitFor observes the name coming back in the
                // object's state.
                syncer.Send(alice, new SetName { name = "Alice" });
                await syncer.WaitFor(alice, "name", FieldIs.Equal("Alice"));

                var bagId = new SOID<Bag>("weighed");
                // The bag "weighed" is not synced. The reply still carries grams 300, and the
                // later Sync shows weighings 1, which shows the handler ran once in the cloud.
                var reply = await syncer.SendSessionMessage(bagId, new Weigh { grams = 300 });
                Assert.Equal(300, reply.grams);
                Assert.Equal(1, (await syncer.Sync(bagId)).weighings);

                // Bag takes ScoreReport from no client, so the session message is refused with
                // ArgumentException.
                await Assert.ThrowsAsync<ArgumentException>(() => syncer.SendSessionMessage(bagId, new ScoreReport()));
                await syncer.Disconnect();
            });
        }

        // Job 4: WaitFor ends when each condition holds, and a wait that cannot be met times out.
        [Fact]
        public void WaitForEachConditionAndTimeout()
        {
            Play(async () =>
            {
                var syncer = NewSyncer(NewCloud(), "sim-waitfor");
                var bag = await syncer.Sync(new SOID<Bag>("fruit"));
                var alice = await syncer.Sync(new SOID<Player>("alice"));
                // Both Packs are sent without waiting; WithCount(2) ends only after both have come
                // back in the bag's state.
                syncer.Send(bag, new Pack { item = "apple" });
                syncer.Send(bag, new Pack { item = "pear" });
                await syncer.WaitFor(bag, "items", FieldIs.WithCount(2));
                syncer.Send(alice, new SetName { name = "Alice" });
                await syncer.WaitFor(alice, "name", FieldIs.Initialized());
                syncer.Send(alice, new AddPoints { amount = 3 });
                // One added amount of 3 satisfies NotEqual(0) and then Equal(3) on the same value.
                await syncer.WaitFor(alice, "points", FieldIs.NotEqual(0));
                await syncer.WaitFor(alice, "points", FieldIs.Equal(3));
                syncer.Send(alice, new AddPoints { amount = 1 });
                // 3 + 1 gives 4, which is in the set {4, 5}.
                await syncer.WaitFor(alice, "points", FieldIs.EqualToItemIn(4, 5));
                // Points never reach 99, so the 300 ms limit ends the wait with TimeoutException.
                await Assert.ThrowsAsync<TimeoutException>(() => syncer.WaitFor(alice, "points", FieldIs.Equal(99), TimeSpan.FromMilliseconds(300)));
                var cancel = new CancellationTokenSource();
                var cancelled = syncer.WaitFor(alice, "points", FieldIs.Equal(99), cancel.Token);
                cancel.Cancel();
                // The 5 s delay bounds the check: a wait that ignored cancellation loses the
                // WhenAny and fails the assert instead of hanging.
                Assert.Same(cancelled, await Task.WhenAny(cancelled, Task.Delay(5000)));
                Assert.True(cancelled.IsCanceled);
                await syncer.Disconnect();
            });
        }

        // Job 5: Pause and Resume, a dropped connection restored, a drop after a sent update: the syncer reconnects
        // each time and the next SendWait is answered.
        [Fact]
        public void PauseDisruptionsAndReconnect()
        {
            Play(async () =>
            {
                var syncer = NewSyncer(NewCloud(), "sim-disrupt");
                var alice = await syncer.Sync(new SOID<Player>("alice"));
                var states = new List<Syncer.State>();
                // Every state change is recorded, and the whole sequence is compared at the end.
                syncer.OnStateChanged += s => states.Add(s);

                // Pause changes the state at once, with no await in between.
                syncer.Pause();
                Assert.Equal(Syncer.State.PAUSED, syncer.state);
                syncer.Resume();
                await syncer.SendWait(alice, new AddPoints { amount = 1 });

                // Invoke returns the private method's Task, which is awaited so the drop has taken
                // effect before the state is checked.
                await (Task)typeof(Syncer).GetMethod("DisruptConnection", Private).Invoke(syncer, new object[] { SimulatedDisruption.IMMEDIATE });
                Assert.Equal(Syncer.State.RECONNECTING, syncer.state);
                typeof(Syncer).GetMethod("RestoreConnection", Private).Invoke(syncer, null);
                await syncer.SendWait(alice, new AddPoints { amount = 1 });

                // The drop is armed to happen after the next outgoing command of type Fast_Update,
                // so the SendWait below triggers it.
                await (Task)typeof(Syncer).GetMethod("DisruptConnectionAfterCommand", Private).Invoke(syncer, new object[] { SimulatedDisruption.AFTER_MESSAGE_TYPE, UpCommandType.Fast_Update });
                var sent = syncer.SendWait(alice, new AddPoints { amount = 1 });
                // The 300 ms delay gives the update time to go out and the connection time to drop
                // before RECONNECTING is checked.
                await Task.Delay(300);
                Assert.Equal(Syncer.State.RECONNECTING, syncer.state);
                typeof(Syncer).GetMethod("RestoreConnection", Private).Invoke(syncer, null);
                await sent;
                // The three adds of 1 give 3, so the update sent across the drop was counted
                // exactly once.
                await syncer.WaitFor(alice, "points", FieldIs.Equal(3));

                // Resume yields CONNECTING then CONNECTED, and each of the two drops adds a
                // RECONNECTING then CONNECTED pair, for seven states after PAUSED.
                Assert.Equal("PAUSED CONNECTING CONNECTED RECONNECTING CONNECTED RECONNECTING CONNECTED", string.Join(" ", states));
                await syncer.Disconnect();
            });
        }

        // A session message sent while the connection is down is run once in the cloud after the reconnect.
        [Fact]
        public void SessionMessageSentWhileReconnectingRunsOnce()
        {
            Play(async () =>
            {
                var syncer = NewSyncer(NewCloud(), "sim-session-reconnect");
                // The version exchange is awaited so the syncer is connected before it is
                // disrupted.
                await syncer.WaitForVersion();
                var bagId = new SOID<Bag>("weighed-once");
                await (Task)typeof(Syncer).GetMethod("DisruptConnection", Private).Invoke(syncer, new object[] { SimulatedDisruption.IMMEDIATE });
                var reply = syncer.SendSessionMessage(bagId, new Weigh { grams = 300 });
                // The message waits for 1.5 s while the connection is down, before it is restored.
                await Task.Delay(1500);
                typeof(Syncer).GetMethod("RestoreConnection", Private).Invoke(syncer, null);
                Assert.Same(reply, await Task.WhenAny(reply, Task.Delay(10000)));
                Assert.Equal(300, (await reply).grams);
                // weighings equals 1, so the message was not run a second time after the
                // reconnect.
                Assert.Equal(1, (await syncer.Sync(bagId)).weighings);
                await syncer.Disconnect();
            });
        }

        // Disconnect ends a session message that is still waiting for its reply.
        [Fact]
        public void DisconnectEndsAWaitingSessionMessage()
        {
            Play(async () =>
            {
                var syncer = NewSyncer(NewCloud(), "sim-session-stop");
                await syncer.WaitForVersion();
                // The reply is not awaited, so Disconnect is issued while it is still pending.
                var reply = syncer.SendSessionMessage(new SOID<Bag>("weighed-late"), new Weigh { grams = 1 });
                await syncer.Disconnect();
                Assert.Same(reply, await Task.WhenAny(reply, Task.Delay(5000)));
                // Either ending is accepted; the assert only requires that the pending task ends.
                Assert.True(reply.IsFaulted || reply.IsCanceled);
            });
        }

        /// <summary>The game's sign-in whose first token fetch fails (the identity provider is unreachable).</summary>
        class FirstFetchFailsClient : IAuthClient
        {
            /// <summary>
            /// Counts calls, so that only the first fetch fails.
            /// </summary>
            int fetches;
            public Task<string> GetAuthToken()
            {
                // The first call (fetches is 0) fails. Every later call returns an HS256 token
                // signed with ExampleAuthServer's "key1", with kid "key1" in the header and an
                // expiry one hour ahead.
                if (fetches++ == 0)
                    return Task.FromException<string>(new System.Net.WebException("identity provider unreachable"));
                var payload = new Dictionary<string, object> { { "sub", "alice" }, { "aud", "example" }, { "groups", new List<string>() },
                    { "exp", DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() } };
                return Task.FromResult(Jose.JWT.Encode(payload, (byte[])new ExampleAuthServer().GetKey("key1"), Jose.JwsAlgorithm.HS256,
                    new Dictionary<string, object> { { "kid", "key1" } }));
            }
            public void OnError(string error) { }
            public string GetUniqueId() { return "alice"; }
            public List<string> GetGroups() { return new List<string>(); }
            public event Action signOut;
        }

        // A sign-in whose token fetch failed can be tried again and succeeds.
        [Fact]
        public void SignInAfterAFailedTokenFetch()
        {
            Play(async () =>
            {
                var syncer = NewSyncer(NewCloud(), "sim-auth-retry");
                await syncer.WaitForVersion();
                syncer.SetAuth(new FirstFetchFailsClient());
                // The failed fetch's WebException reaches the caller of RequestAuth.
                await Assert.ThrowsAsync<System.Net.WebException>(() => syncer.RequestAuth());
                // The second request makes the second fetch, which succeeds; the 5 s WhenAny keeps
                // a stuck request from hanging the test.
                var again = syncer.RequestAuth();
                Assert.Same(again, await Task.WhenAny(again, Task.Delay(5000)));
                await again;
                Assert.Equal(Syncer.AuthState.AUTHENTICATED, syncer.authState);
                await syncer.Disconnect();
            });
        }

        // Job 6: one object's outcome reaches another in the cloud; a stored older PLAYER is migrated to the latest
        // version when the cloud loads it.
        [Fact]
        public void OutcomesReachOtherObjectsAndStoredOlderVersionsMigrate()
        {
            Play(async () =>
            {
                var cloud = NewCloud();
                var syncer = NewSyncer(cloud, "sim-cloud");
                var from = await syncer.Sync(new SOID<Bag>("from"));
                var to = await syncer.Sync(new SOID<Bag>("to"));
                // The bag "from" is packed first, so it holds "key" when Hand moves it to "to".
                await syncer.SendWait(from, new Pack { item = "key" });
                await syncer.SendWait(from, new Hand { item = "key", toBag = "to" });
                // The outcome reaches "to" in the cloud after SendWait returns, so the test waits
                // up to 5 s for its items to change.
                await syncer.WaitFor(to, "items", FieldIs.WithCount(1), TimeSpan.FromSeconds(5));
                Assert.Empty(from.items);
                Assert.Equal("key", to.items.Single());

                var id = new SOID<Player>("bob");
                var stored = new PlayerV1 { name = "Bob" };
                // The stored object needs its id set so that storage files it under "bob", where
                // Sync later loads it.
                ServerObject.SetID(stored, id);
                cloud.SaveServerObjectInStorage(stored);
                // Sync of a Player id finds a PlayerV1 in storage; the cloud migrates it and the
                // name "Bob" is kept.
                Assert.Equal("Bob", (await syncer.Sync(id)).name);
                await syncer.Disconnect();
            });
        }

        // Job 7: with RecordTraces on, closing the syncer and cleaning up the cloud each write a trace file.
        [Fact]
        public void ClosingTheSyncerAndTheCloudSaveTraces()
        {
            Play(async () =>
            {
                var cloud = NewCloud();
                // This is turned on after NewCloud, because NewCloud resets it to false. The
                // finally block turns it off again for later tests.
                RuntimeSettings.RecordTraces = true;
                try
                {
                    var syncer = NewSyncer(cloud, "sim-traces");
                    var alice = await syncer.Sync(new SOID<Player>("alice"));
                    await syncer.SendWait(alice, new AddPoints { amount = 2 });
                    // Snapshot of the trace files already present, so only files written by this
                    // test are counted.
                    var before = Directory.Exists("Temp/Traces") ? Directory.GetFiles("Temp/Traces") : new string[0];
                    await syncer.Disconnect();
                    cloud.Cleanup();
                    var written = Directory.GetFiles("Temp/Traces").Except(before).ToList();
                    // Two new files: one written on Disconnect and one on Cleanup. At least one
                    // name starts with the store's trace prefix.
                    Assert.Equal(2, written.Count);
                    Assert.Contains(written, f => Path.GetFileName(f).StartsWith("traces_sim-traces__SYNCER_"));
                    Assert.All(written, f => Assert.True(File.ReadAllLines(f).Length > 1));
                    written.ForEach(File.Delete);
                }
                finally
                {
                    RuntimeSettings.RecordTraces = false;
                }
            });
        }
    }

    /// <summary>The sync core below the Syncer (the queue, one object's syncer, the session), driven directly.</summary>
    public class SyncCoreTests
    {
        /// <summary>
        /// Flags for reaching non-public constructors, methods and fields of the internal sync
        /// types.
        /// </summary>
        static readonly BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Calls a constructor that may be non-public; the arguments must match a constructor by
        /// their runtime types.
        /// </summary>
        static object New(Type type, params object[] args) { return Activator.CreateInstance(type, Members, null, args, null); }
        /// <summary>
        /// Looks up an internal type by its full name in Syncer's assembly; an unknown name throws.
        /// </summary>
        static object New(string type, params object[] args) { return New(typeof(Syncer).Assembly.GetType(type, true), args); }
        /// <summary>
        /// Finds the method by name alone, so the name must identify a single method on the
        /// target's type.
        /// </summary>
        static object Call(object target, string method, params object[] args) { return target.GetType().GetMethod(method, Members).Invoke(target, args); }

        /// <summary>Real time that the test can move ahead.</summary>
        class MovedClock : RealTimeService, ITimeService
        {
            /// <summary>
            /// The offset the test sets to move time forward.
            /// </summary>
            public TimeSpan Ahead;
            /// <summary>
            /// Only reads made through ITimeService see the offset; the class's own Now property is
            /// left unchanged.
            /// </summary>
            DateTime ITimeService.Now { get { return Now + Ahead; } }
        }

        static object NewObjectSyncer(ITimeService time, CancellationToken token)
        {
            RuntimeSettings.SyncerDebugLevel = 0;
            // A new store name per call keeps each object syncer's data separate.
            return New("App.Caching.ServerObjectSyncer", (SOID)new SOID<Player>("alice"), typeof(Player), time, new DataStore("core-" + Guid.NewGuid()), token, false);
        }

        static object NewSession()
        {
            RuntimeSettings.SyncerDebugLevel = 0;
            return New("App.Caching.SyncSession", new RealTimeService(), new ServerObjectsVersion(), null, false, null);
        }

        // A queue built with a token: cancelling the token ends a wait on the empty queue.
        [Fact]
        public void QueueWaitEndsWhenItsTokenIsCancelled()
        {
            var cancel = new CancellationTokenSource();
            // The open generic queue type is closed over int and built with the token.
            var queue = New(typeof(Syncer).Assembly.GetType("App.Caching.AsyncQueue`1", true).MakeGenericType(typeof(int)), cancel.Token);
            var wait = (Task)Call(queue, "WaitForItemAsync");
            cancel.Cancel();
            // Wait returning true means the wait on the empty queue ended after the cancel.
            Assert.True(wait.Wait(5000));
        }

        // A new send behind a flagged call that was cancelled still gets its response timer.
        [Fact]
        public void SendBehindACancelledFlaggedCallIsQueued()
        {
            // The token is already cancelled, so the call that is enqueued next is flagged and
            // then cancelled.
            var syncer = NewObjectSyncer(new RealTimeService(), new CancellationToken(true));
            Call(syncer, "EnqueueMessage", new AddPoints { amount = 1 });
            Call(syncer, "RotateQueueAfter", Task.CompletedTask);
            Call(syncer, "ResetQueuedCalls");
            // The second send is made after the queued calls are reset; its task ends within 5 s.
            var second = (Task)Call(syncer, "EnqueueMessage", new AddPoints { amount = 2 });
            Assert.True(second.Wait(5000));
        }

        // A cancelled call that has waited past the stale timeout is dropped when the next state arrives.
        [Fact]
        public void CancelledCallIsDroppedAsStale()
        {
            var clock = new MovedClock();
            var syncer = NewObjectSyncer(clock, new CancellationToken(true));
            Call(syncer, "EnqueueMessage", new AddPoints { amount = 1 });
            Call(syncer, "RotateQueueAfter", Task.CompletedTask);
            Call(syncer, "RequeueAll");
            // Moving the clock 11 s ahead puts the requeued, cancelled call past the stale timeout
            // as the object syncer sees it.
            clock.Ahead = TimeSpan.FromSeconds(11);
            var state = new Player { points = 1 };
            // UpdateOrder 1 marks the incoming state as newer. The assert shows the update was
            // applied once the stale call was dropped.
            state.UpdateOrder = 1;
            ServerObject.SetID(state, new SOID<Player>("alice"));
            Call(syncer, "ApplyUpdate", state);
            Assert.Equal(1ul, ((ServerObject)Call(syncer, "CurrentObject")).UpdateOrder);
        }

        // A bind reply whose download path is not a URI is logged, not thrown into the message handler.
        [Fact]
        public void BindDownloadWithABadPathIsLogged()
        {
            // The path "no uri" cannot be parsed as a URI; the download's task still ends within 5
            // s.
            var download = (Task)Call(NewSession(), "DownloadObjectAsync", "no uri", (SOID)new SOID<Player>("alice"), 1UL);
            Assert.True(download.Wait(5000));
        }

        // A session reply whose payload cannot be read fails the waiting request.
        [Fact]
        public void UnreadableSessionReplyFailsTheRequest()
        {
            var session = NewSession();
            // This first request is the one found under id 0 in pendingRequests.
            Call(session, "SendSessionRequestAsync", (SOID)new SOID<Bag>("weighed"), new byte[0]);
            var request = ((System.Collections.IDictionary)session.GetType().GetField("pendingRequests", Members).GetValue(session))[(ushort)0];
            var response = request.GetType().GetField("ResponseSource").GetValue(request);
            // A Session_Update for request 0 whose one-byte value the reader cannot read.
            var answer = new DownCommand { Type = DownCommandType.Session_Update, Msg = new SessionUpdateDownMsg { RequestId = 0, Value = new byte[] { 0xc1 } } };
            Call(session, "OnMessageReceived", answer.ToBytes());
            // The request's response source is faulted, so a caller awaiting that reply sees the
            // failure.
            Assert.True(((Task)response.GetType().GetProperty("Task").GetValue(response)).IsFaulted);
        }
    }
}
