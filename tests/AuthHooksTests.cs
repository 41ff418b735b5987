using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Authentication;
using System.Threading.Tasks;
using LORVIBEX.Exceptions;
using LORVIBEX.ServerObjects;
using LORVIBEX.Simulation;
using LORVIBEX.SyncerInternal;
using LORVIBEX.Upgrading;
using Xunit;

namespace LORVIBEX.Tests
{
    /// <summary>Sign-in and access rules, message hooks, the serialization compare, on the example's objects.</summary>
    public class AuthHooksTests
    {
        /// <summary>The game's sign-in: a token signed for one user with the example auth server's key.</summary>
        class TokenClient : IAuthClient
        {
            readonly string token;
            public TokenClient(string user, List<string> groups, TimeSpan validFor, byte[] key = null)
            {
                var payload = new Dictionary<string, object> { { "sub", user }, { "aud", "example" }, { "groups", groups },
                    { "exp", DateTimeOffset.UtcNow.Add(validFor).ToUnixTimeSeconds() } };
                token = Jose.JWT.Encode(payload, key ?? (byte[])new ExampleAuthServer().GetKey("key1"), Jose.JwsAlgorithm.HS256,
                    new Dictionary<string, object> { { "kid", "key1" } });
            }
            public Task<string> GetAuthToken() { return Task.FromResult(token); }
            public void OnError(string error) { }
            public string GetUniqueId() { return Registry.GetField<string>(token, "sub"); }
            public List<string> GetGroups() { return new List<string>(); }
            public event Action signOut;
        }

        static readonly ITimeService Time = new RealTimeService();

        static (MockCloud, Syncer, DataStore) Open(string name)
        {
            RuntimeSettings.DeployEnv = new DeployEnv { IsSimulated = true };
            RuntimeSettings.SyncerDebugLevel = 0;
            var cloud = new MockCloud(new MockCloud.MockCloudConfigs { timeService = Time, versions = new ServerObjectsVersion(), newAccount = true });
            var store = new DataStore(name);
            return (cloud, Syncer.CreateTestSyncer(store, Time, cloud, new ServerObjectsVersion(), false), store);
        }

        static async Task<Syncer.AuthState> SignIn(Syncer syncer, IAuthClient client)
        {
            syncer.SetAuth(client);
            try { await syncer.RequestAuth(); } catch (InvalidCredentialException) { }
            return syncer.authState;
        }

        // Job 1: a signed-in user reaches the objects the rules allow and is refused the others.
        [Fact]
        public async Task SignedInUserReachesOnlyAllowedObjects()
        {
            var (cloud, syncer, _) = Open("auth-alice");
            Assert.Equal(Syncer.AuthState.AUTHENTICATED, await SignIn(syncer, new TokenClient("alice", new List<string> { "vip" }, TimeSpan.FromHours(1))));
            await syncer.Sync(new SOID<Profile>("alice"));
            await syncer.Sync(new SOID<Lounge>("main"));
            await Assert.ThrowsAsync<SyncException>(() => syncer.Sync(new SOID<Profile>("bob")));
            cloud.Cleanup();
        }

        // Auth.Verify's error paths: an expired token (claim check) and a wrong signature (Decode) are refused.
        [Fact]
        public async Task ExpiredAndForgedTokensAreRefused()
        {
            var (cloud, late, _) = Open("auth-late");
            Assert.Equal(Syncer.AuthState.ERROR, await SignIn(late, new TokenClient("carol", new List<string>(), TimeSpan.FromHours(-1))));
            var forgedKey = System.Text.Encoding.UTF8.GetBytes("not-the-example-key-of-32-bytes!");
            var (cloud2, forged, _) = Open("auth-forged");
            Assert.Equal(Syncer.AuthState.ERROR, await SignIn(forged, new TokenClient("alice", new List<string>(), TimeSpan.FromHours(1), forgedKey)));
            cloud.Cleanup();
            cloud2.Cleanup();
        }

        // OWN: the first signed-in user takes an unowned object whatever its suffix; another user is then refused.
        // UNIQUE: only the user named by the suffix.
        [Fact]
        public void OwnAndUniqueRules()
        {
            var alice = new UserAuth { UniqueId = "alice", Groups = new List<string>() };
            var bob = new UserAuth { UniqueId = "bob", Groups = new List<string>() };
            var free = Auth.HasAccess(alice, new SOID<House>("h1"), null);
            Assert.True(free.success && free.takeServerObject);
            Assert.False(Auth.HasAccess(bob, new SOID<House>("h1"), "alice").success);
            Assert.False(Auth.HasAccess(alice, new SOID<Profile>("bob"), null).success);
        }

        // The client's shown value of a field (the object's data store node names are joined with hidden strings).
        static object Shown(DataStore store, string field)
        {
            foreach (var top in store.List(""))
                foreach (var node in store.List(top.Name + "."))
                    if (node.HasData && node.Name.EndsWith(field)) return store.Get<object>(top.Name + "." + node.Name);
            return null;
        }

        // Job 2: the client applies a predictable hook before the server answers; a prediction the server's answer
        // contradicts (the time stamp) is replaced by the server's.
        [Fact]
        public async Task PredictedHookAndCorrection()
        {
            var (cloud, syncer, store) = Open("hooks");
            var id = new SOID<Counter>("c1");
            var counter = await syncer.Sync(id);
            Assert.Equal(0, Shown(store, "count"));
            syncer.Send(id, new Increment { amount = 1 });
            var shown = Shown(store, "count");
            Assert.Equal(0, counter.count); // the server had not answered when the client showed 2
            Assert.Equal(2, shown);
            syncer.Send(id, new Stamp());
            var predicted = (DateTime)Shown(store, "stamped");
            await Task.Delay(1000);
            Assert.Equal(2, counter.count);
            Assert.NotEqual(predicted, counter.stamped);
            Assert.Equal(counter.stamped, (DateTime)Shown(store, "stamped"));
            cloud.Cleanup();
        }

        // With RecordTraces on, the cloud's trace names the startup message's source as STARTUP, not as an object.
        [Fact]
        public async Task TraceNamesTheStartupSource()
        {
            RuntimeSettings.RecordTraces = true;
            try
            {
                var (cloud, syncer, _) = Open("trace-startup");
                await syncer.Sync(new SOID<Counter>("t1"));
                var before = Directory.Exists("Temp/Traces") ? Directory.GetFiles("Temp/Traces") : new string[0];
                cloud.Cleanup();
                var written = Directory.GetFiles("Temp/Traces").Except(before).Single();
                var lines = File.ReadAllLines(written);
                File.Delete(written);
                Assert.Contains(lines, l => l.Split(' ')[2] == "ScoreReport" && l.Split(' ')[3] == "STARTUP");
            }
            finally
            {
                RuntimeSettings.RecordTraces = false;
            }
        }

        // Hooks shared with the client run on syncable objects; server-secret hooks are refused there.
        [Fact]
        public async Task SecretHooksAreRefusedOnSyncableObjects()
        {
            Registry.Initialize(new FakeLogger());
            var counter = new Counter();
            ServerObject.SetID(counter, new SOID<Counter>("c1"));
            var increment = new Increment { amount = 3 };
            await Registry.RunMessageHooks(increment, counter, new FakeLogger(), Time);
            Assert.Equal(6, increment.amount);
            await Assert.ThrowsAsync<SecurityException>(() => Registry.RunMessageHooks(new BankDeposit(), counter, new FakeLogger(), Time));
        }

        // A hook with useInputSOs reads its input object in the cloud; one without it cannot read any object.
        [Fact]
        public async Task HookInputObjects()
        {
            var (cloud, syncer, _) = Open("hooks-bank");
            var id = new SOID<Counter>("c2");
            await syncer.Sync(id);
            syncer.Send(id, new Deposit { amount = 10 });
            await Task.Delay(1000);
            var bank = (Bank)ServerObject.Deserialize(await cloud.Download(Bank.Main.ToString()), Registry.GetInfo(Bank.Main), new FakeLogger());
            Assert.Equal(15, bank.total);
            var mistakes = new Mistakes();
            ServerObject.SetID(mistakes, new SOID<Mistakes>("m"));
            var e = await Assert.ThrowsAsync<TargetInvocationException>(() => Registry.RunMessageHooks(new Peek(), mistakes, new FakeLogger(), Time));
            Assert.IsType<HookMissingInputSOsException>(e.InnerException);
            cloud.Cleanup();
        }

        static SoSerializationInfo Describe()
        {
            Registry.Initialize(new FakeLogger());
            var file = Path.GetTempFileName();
            File.WriteAllLines(file, LORVIBEX.Generated.GeneratedServerObjectInfo.serverObjectTypes);
            var info = DescribeSoSerialization.DescribeServerObjects(file);
            File.Delete(file);
            return info;
        }

        // Job 4: a removed field and a removed enum value break the prefix; an added prefix is new, not broken.
        [Fact]
        public void SerializationCompareReportsBreaks()
        {
            var earlier = Describe();
            var current = Describe();
            var counter = earlier.registry[Registry.GetPrefix<Counter>()];
            var counterClass = counter.versions[counter.latest_version].classInfo;
            counterClass.fields.Add("bonus", new SerializedClassInfo { typeName = typeof(int).ToString() });
            counterClass.fields["mode"].enumValues.Add("Paused");
            earlier.registry.Remove(Registry.GetPrefix<Bank>());
            var comparison = CompareSoSerialization.Compare(earlier, current);
            Assert.True(comparison.HasProblem && comparison.HasError);
            Assert.Equal(new[] { Registry.GetPrefix<Counter>() }, comparison.brokenPrefixes);
            Assert.Equal(new[] { Registry.GetPrefix<Bank>() }, comparison.newPrefixes);
            var report = SoSerializationReport.GetAbbreviatedReport(comparison);
            Assert.Contains("Removed Enum Values: Paused", report);
            Assert.Contains("Removed: bonus", report);
        }

        // A renumbered prefix and an upgrade that was already missing before are problems, not errors.
        [Fact]
        public void ProblemsThatAreNotErrors()
        {
            var player = Registry.GetPrefix<Player>();
            var earlier = Describe();
            earlier.registry.Add("OLDPLAYER", earlier.registry[player]);
            earlier.registry.Remove(player);
            var renumbered = CompareSoSerialization.Compare(earlier, Describe());
            Assert.True(renumbered.HasProblem);
            Assert.False(renumbered.HasError);

            earlier = Describe();
            var current = Describe();
            earlier.registry[player].versions[1].upgradable = false;
            current.registry[player].versions[1].upgradable = false;
            var stillMissing = CompareSoSerialization.Compare(earlier, current);
            Assert.True(stillMissing.HasProblem);
            Assert.False(stillMissing.HasError);

            earlier = Describe();
            current = Describe();
            earlier.registry[player].versions.Remove(1);
            current.registry[player].versions[1].upgradable = false;
            var newWithoutUpgrade = CompareSoSerialization.Compare(earlier, current);
            Assert.True(newWithoutUpgrade.HasProblem);
            Assert.False(newWithoutUpgrade.HasError);
        }
    }
}
