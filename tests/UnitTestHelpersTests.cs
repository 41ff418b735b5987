using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using LORVIBEX.Networking;
using LORVIBEX.ServerObjects;
using LORVIBEXEditor;
using LORVIBEXEditor.Settings;
using LORVIBEXHost;
using NUnit.Framework.Interfaces;
using UnityEditor;
using UnityEngine;
using Xunit;

namespace LORVIBEX.Tests
{
    /// <summary>
    /// The editor's helpers with which a game developer tests server objects, on the example's objects. The
    /// Unity-test bases run as Host's `test` start runs them (TestStart.Run: Unity's runner), in a fresh copy of the
    /// example's project in play mode with the simulated backend.
    /// </summary>
    public class UnitTestHelpersTests : IDisposable
    {
        readonly ExampleProject example = new ExampleProject("unittest");
        string project => example.Folder;

        public UnitTestHelpersTests()
        {
            // the runtime settings the editor hands a play-mode session with the simulated backend
            RuntimeSettings.DeployEnv = new DeployEnv { IsSimulated = true };
            RuntimeSettings.SyncerDebugLevel = 0;
        }

        public void Dispose() => example.Dispose();

        /// <summary>Runs the test classes as Unity's runner does, on this thread with Unity's main-thread context.</summary>
        static ITestResult[] RunAsUnity(params Type[] classes)
        {
            var previous = SynchronizationContext.Current;
            PlayerLoop.InstallSynchronizationContext();
            try
            {
                var run = TestStart.Run("unittest", classes, TextWriter.Null);
                return Leaves(run).ToArray();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        static System.Collections.Generic.IEnumerable<ITestResult> Leaves(ITestResult result) =>
            result.HasChildren ? result.Children.SelectMany(Leaves) : new[] { result };

        static Exception Cause(Exception e) => e is TargetInvocationException ? e.InnerException : e;

        // SOUnitTester: a client send runs the hooks (COUNTER's doubling hook, the built-in time stamp) and the handler
        // and returns what the object sent; Wait and a send's delay move the tester's clock; with UNITTEST_LOG_TO_FILES
        // each state, hooked message and sent list is dumped as JSON into UNITTEST_LOG_DIRECTORY.
        [Fact]
        public async Task UnitTesterSendsThroughHooksAndHandler()
        {
            var logs = Path.Combine(project, "unittest-logs");
            Environment.SetEnvironmentVariable("UNITTEST_LOG_TO_FILES", "true");
            Environment.SetEnvironmentVariable("UNITTEST_LOG_DIRECTORY", logs);
            try
            {
                var tester = SOUnitTester<Counter>.Create(0);
                var sent = await tester.ClientSend(new Increment { amount = 2 });
                Assert.Equal(4, tester.so.count);
                Assert.Equal(0, sent.Count);
                sent = await tester.ClientSend(new Deposit { amount = 10 });
                Assert.Equal(10, sent.GetSentMessage<BankDeposit>(Bank.Main).Message.amount);

                await tester.ClientSend(new Stamp());
                var first = tester.so.stamped;
                tester.Wait(TimeSpan.FromHours(1));
                await tester.TrustedSend(Bank.Main, new Stamp(), 2);
                Assert.Equal(first + TimeSpan.FromHours(1) + TimeSpan.FromSeconds(2), tester.so.stamped);

                Assert.Contains("\"count\":4", File.ReadAllText(Path.Combine(logs, "1 has state")));
                var hooked = File.ReadAllText(Path.Combine(logs, "0 message after hooks"));
                Assert.Contains("\"amount\":4", hooked);
                Assert.Contains("\"Message\":\"Client\"", hooked);
                Assert.Contains("\"MessageType\":\"BankDeposit\"", File.ReadAllText(Path.Combine(logs, "2 log sent messages")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("UNITTEST_LOG_TO_FILES", null);
                Environment.SetEnvironmentVariable("UNITTEST_LOG_DIRECTORY", null);
            }
        }

        // What a send refuses: state changed outside a handler, a hook that changes the object, a handler whose result
        // differs on the replayed copy, a client message to a handler that takes none, a message with another source.
        [Fact]
        public async Task UnitTesterRefusesMistakes()
        {
            var tester = SOUnitTester<Mistakes>.Create(0);
            tester.so.value = 7;
            Assert.IsType<ServerObjectFieldAlteredException>(Cause(await Record.ExceptionAsync(() => tester.TrustedSend(Bank.Main, new Touch()))));
            Assert.IsType<HookAlteredStateException>(Cause(await Record.ExceptionAsync(() => SOUnitTester<Mistakes>.Create(0).TrustedSend(Bank.Main, new Touch()))));
            Assert.IsType<NonDeterministicHandlerException>(Cause(await Record.ExceptionAsync(() => SOUnitTester<Mistakes>.Create(0).TrustedSend(Bank.Main, new Roll()))));
            Assert.IsType<HandlerDoesNotAcceptClientMessagesException>(Cause(await Record.ExceptionAsync(() => SOUnitTester<Mistakes>.Create(0).ClientSend(new Roll()))));
            var forged = new Roll { Source = MessageDest.CreateFromSOID(BankConfig.Main) };
            Assert.IsType<MessageSourceOverrideException>(Cause(await Record.ExceptionAsync(() => SOUnitTester<Mistakes>.Create(0).TrustedSend(Bank.Main, forged))));
        }

        // SentMessages: the queries over what a send returned, and the asserts with the diagnostic that says what was
        // sent instead (the wrong type to the right object, the right type to another object).
        [Fact]
        public async Task SentMessagesQueriesAndAsserts()
        {
            var tester = SOUnitTester<Player>.Create(0);
            await tester.ClientSend(new SetName { name = "Alice" });
            var sent = await tester.ClientSend(new AddPoints { amount = 3 });

            sent.AssertMessageWasSent<ScoreReport>(Leaderboard.Main);
            sent.AssertMessageWasSent<ScoreReport>();
            Assert.Equal("Alice", sent.GetSentMessage<ScoreReport>().Message.player);
            Assert.Single(sent.GetSentMessages<ScoreReport>(Leaderboard.Main));
            Assert.IsType<ScoreReport>(Assert.Single(sent.GetSentMessagesTo(Leaderboard.Main)).Message);
            Assert.Null(sent.GetSentMessage<SetName>());

            var wrongType = Assert.Throws<SentMessagesException>(() => sent.AssertMessageWasSent<SetName>(Leaderboard.Main));
            Assert.Contains("was sent to the correct place, but with the incorrect message. ScoreReport arrived", wrongType.Message);
            var elsewhere = Assert.Throws<SentMessagesException>(() => sent.AssertMessageWasSent<ScoreReport>(new SOID<Player>("bob")));
            Assert.Contains("but the message was instead sent to " + Leaderboard.Main, elsewhere.Message);
            Assert.Contains("Sent messages were:ScoreReport", Assert.Throws<SentMessagesException>(() => sent.AssertMessageWasSent<SetName>()).Message);
        }

        public class SimulatedSessionTest : ServerObjectTest
        {
            public static long WallClockMs;

            public override async Task Run()
            {
                var clock = Stopwatch.StartNew();
                var start = timeService.Now;
                var client = CreateSyncer("alice");
                var alice = await client.Sync(new SOID<Player>("alice"));
                await client.SendWait(alice, new AddPoints { amount = 2 });
                Assert.Equal(2, alice.points);

                await DelayTo(5000);
                Assert.Equal(TimeSpan.FromSeconds(5), timeService.Now - start);
                await Delay(1000);
                Assert.Equal(TimeSpan.FromSeconds(6), timeService.Now - start);

                await DisruptConnection(client);
                await Delay(1000);
                Assert.NotEqual(Syncer.State.CONNECTED, client.state);
                RestoreConnection(client);
                await client.SendWait(alice, new AddPoints { amount = 1 });
                Assert.Equal(Syncer.State.CONNECTED, client.state);

                await DisruptAfterNextMessage(client, UpCommandType.Fast_Update);
                client.Send(alice, new AddPoints { amount = 1 });
                await Delay(1000);
                Assert.NotEqual(Syncer.State.CONNECTED, client.state);
                RestoreConnection(client);

                await SimulateOutage(client, TimeSpan.FromSeconds(10));
                await client.SendWait(alice, new AddPoints { amount = 1 });
                Assert.Equal(5, alice.points);

                // SendREST reaches the simulated REST gateway (MockCloud.SendRestAsync), which stops at once: the content
                // types it accepts are hidden strings (StringTable.GetString208/209, App/Caching/RequestValidator.cs:59).
                var response = await SendREST(new RESTRequest(), "leaderboard");
                Assert.Equal(HttpStatusCode.UnsupportedMediaType, response.httpStatusCode);
                WallClockMs = clock.ElapsedMilliseconds;
            }
        }

        // ServerObjectTest: a client made by CreateSyncer plays against the test's MockCloud; Delay/DelayTo run on
        // simulated time (16 s of it pass in far less); the disruption helpers take the connection down at once or
        // after the next message of a type, RestoreConnection and SimulateOutage bring it back.
        [Fact]
        public void ServerObjectTestRunsASimulatedSession()
        {
            var result = Assert.Single(RunAsUnity(typeof(SimulatedSessionTest)));
            Assert.True(result.ResultState.Status == TestStatus.Passed, result.Message + result.StackTrace);
            Assert.True(SimulatedSessionTest.WallClockMs < 16000, SimulatedSessionTest.WallClockMs + " ms");
        }

        public class WaitsForRun : ServerObjectUnitTest
        {
            public static int Frames;

            public override async Task Run()
            {
                int frame = Time.frameCount;
                await Task.Yield();
                await Task.Delay(50);
                Frames = Time.frameCount - frame;
            }
        }

        public class RunThrows : ServerObjectUnitTest
        {
            public override async Task Run()
            {
                await Task.Yield();
                throw new InvalidOperationException("the player has no name");
            }
        }

        // ServerObjectUnitTest: the coroutine steps frames until Run's task ends (Run's continuations run on the frames)
        // and fails the test with Run's exception.
        [Fact]
        public void ServerObjectUnitTestWaitsForRunAndFailsWithItsException()
        {
            var results = RunAsUnity(typeof(RunThrows), typeof(WaitsForRun));
            Assert.Equal(TestStatus.Failed, results[0].ResultState.Status);
            Assert.Contains("InvalidOperationException : the player has no name", results[0].Message);
            Assert.Equal(TestStatus.Passed, results[1].ResultState.Status);
            Assert.True(WaitsForRun.Frames > 1, WaitsForRun.Frames + " frames");
        }

        // UnitTestTimeService: Delay moves the clock by the span (a cancelled token does not stop it); Wait moves it at once.
        [Fact]
        public async Task UnitTestTimeServiceMovesOnlyWhenAsked()
        {
            var start = new DateTime(2030, 1, 1, 12, 0, 0, DateTimeKind.Local);
            var time = new UnitTestTimeService(start);
            await time.Delay(500);
            Assert.Equal(start.AddMilliseconds(500), time.Now);
            time.Wait(TimeSpan.FromMinutes(1));
            await time.Delay(TimeSpan.FromSeconds(2), new CancellationToken(true));
            Assert.Equal(start.AddMilliseconds(500).AddMinutes(1).AddSeconds(2), time.Now);
            Assert.Equal(time.Now.ToUniversalTime(), time.UtcNow);
        }
    }
}
