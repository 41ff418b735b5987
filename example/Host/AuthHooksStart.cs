using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using LORVIBEX;
using LORVIBEX.ServerObjects;
using LORVIBEX.Simulation;
using LORVIBEX.Upgrading;
using LORVIBEXEditor;

namespace LORVIBEXHost
{
    /// <summary>
    /// The game's sign-in (IAuthClient): a stand-in for the game's identity provider, it signs a token for one user
    /// with the example auth server's key (HS256, kid "key1", audience "example").
    /// </summary>
    public class ExampleAuthClient : IAuthClient
    {
        readonly string token;
        public string LastError;

        public ExampleAuthClient(string user, List<string> groups, TimeSpan validFor, byte[] key = null)
        {
            var payload = new Dictionary<string, object>
            {
                { "sub", user }, { "aud", "example" }, { "groups", groups },
                { "exp", DateTimeOffset.UtcNow.Add(validFor).ToUnixTimeSeconds() }
            };
            var signingKey = key ?? (byte[])new ExampleAuthServer().GetKey("key1");
            token = Jose.JWT.Encode(payload, signingKey, Jose.JwsAlgorithm.HS256, new Dictionary<string, object> { { "kid", "key1" } });
        }

        public Task<string> GetAuthToken() { return Task.FromResult(token); }
        public void OnError(string error) { LastError = error; }
        public string GetUniqueId() { return Registry.GetField<string>(token, "sub"); }
        public List<string> GetGroups() { return Jose.JWT.Payload<Dictionary<string, object>>(token)["groups"] is IEnumerable<object> g ? g.Select(x => x.ToString()).ToList() : new List<string>(); }
        public event Action signOut;
    }

    /// <summary>
    /// The starts `auth`, `hooks`, `rest`, `serialcompare`, each against the example's server objects in the
    /// simulated cloud (MockCloud).
    /// </summary>
    public static class AuthHooksStart
    {
        static MockCloud cloud;
        static readonly ITimeService time = new RealTimeService();
        static readonly ServerObjectsVersion versions = new ServerObjectsVersion();

        static void OpenCloud()
        {
            RuntimeSettings.DeployEnv = new DeployEnv { IsSimulated = true };
            RuntimeSettings.SyncerDebugLevel = 0;
            cloud = new MockCloud(new MockCloud.MockCloudConfigs { timeService = time, versions = versions, newAccount = true });
        }

        static Syncer NewSyncer(DataStore store)
        {
            return Syncer.CreateTestSyncer(store, time, cloud, versions, false);
        }

        static async Task<string> SignIn(Syncer syncer, IAuthClient client)
        {
            syncer.SetAuth(client);
            try
            {
                var auth = syncer.RequestAuth();
                if (await Task.WhenAny(auth, Task.Delay(5000)) != auth) return "timeout, " + syncer.authState;
                await auth;
                return syncer.authState.ToString();
            }
            catch (Exception e)
            {
                return syncer.authState + " (" + e.GetType().Name + ")";
            }
        }

        static async Task<string> TrySync<T>(Syncer syncer, string suffix) where T : ServerObject
        {
            var sync = syncer.Sync(new SOID<T>(suffix));
            if (await Task.WhenAny(sync, Task.Delay(5000)) != sync) return "timeout";
            try
            {
                await sync;
                return "synced";
            }
            catch (Exception e)
            {
                return "refused: " + e.Message;
            }
        }

        /// <summary>
        /// `auth`: alice (group vip) and bob sign in through the Syncer; the [ServerObjectAuth] rules let them reach
        /// their objects and refuse the others; an expired token and a token with a wrong signature are refused.
        /// </summary>
        [Start("auth")]
        public static int Auth(string[] args)
        {
            return AuthAsync().GetAwaiter().GetResult();
        }

        static async Task<int> AuthAsync()
        {
            OpenCloud();
            var alice = NewSyncer(new DataStore("alice"));
            Console.WriteLine("alice signs in: " + await SignIn(alice, new ExampleAuthClient("alice", new List<string> { "vip" }, TimeSpan.FromHours(1))));
            Console.WriteLine("alice PROFILE alice (UNIQUE): " + await TrySync<Profile>(alice, "alice"));
            Console.WriteLine("alice PROFILE bob (UNIQUE): " + await TrySync<Profile>(alice, "bob"));
            Console.WriteLine("alice HOUSE h1 (OWN, free): " + await TrySync<House>(alice, "h1"));
            Console.WriteLine("alice LOUNGE main (vip): " + await TrySync<Lounge>(alice, "main"));
            var bob = NewSyncer(new DataStore("bob"));
            Console.WriteLine("bob signs in: " + await SignIn(bob, new ExampleAuthClient("bob", new List<string>(), TimeSpan.FromHours(1))));
            Console.WriteLine("bob HOUSE h1 (OWN, alice's): " + await TrySync<House>(bob, "h1"));
            Console.WriteLine("bob LOUNGE main (vip): " + await TrySync<Lounge>(bob, "main"));
            var late = NewSyncer(new DataStore("late"));
            Console.WriteLine("expired token: " + await SignIn(late, new ExampleAuthClient("carol", new List<string>(), TimeSpan.FromHours(-1))));
            var forged = NewSyncer(new DataStore("forged"));
            var otherKey = System.Text.Encoding.UTF8.GetBytes("not-the-example-key-of-32-bytes!");
            Console.WriteLine("wrong signature: " + await SignIn(forged, new ExampleAuthClient("mallory", new List<string> { "vip" }, TimeSpan.FromHours(1), otherKey)));
            return 0;
        }

        /// <summary>
        /// The value of a field of a synced object as the client shows it: the data store node (under a top node)
        /// whose name ends with the field's name. The object's node names are joined with hidden strings
        /// (ObjectPersister), so they are looked up by listing rather than built.
        /// </summary>
        static object Shown(DataStore store, string field)
        {
            foreach (var top in store.List(""))
                foreach (var node in store.List(top.Name + "."))
                    if (node.HasData && node.Name.EndsWith(field)) return store.Get<object>(top.Name + "." + node.Name);
            return null;
        }

        /// <summary>
        /// `hooks`: a client-predictable hook is applied on the client before the server answers; the built-in
        /// InjectTimeStamp's prediction is corrected by the server's; a server-secret hook reads its input object;
        /// the unit tester refuses hooks and handlers that break the rules.
        /// </summary>
        [Start("hooks")]
        public static int Hooks(string[] args)
        {
            return HooksAsync().GetAwaiter().GetResult();
        }

        static async Task<int> HooksAsync()
        {
            OpenCloud();
            var store = new DataStore("hooks");
            var syncer = NewSyncer(store);
            var id = new SOID<Counter>("c1");
            var counter = await syncer.Sync(id);
            syncer.Send(id, new Increment { amount = 1 });
            Console.WriteLine($"Increment 1, before the answer: shown count {Shown(store, "count")}, server count {counter.count}");
            await Task.Delay(1000);
            Console.WriteLine($"after the answer: shown count {Shown(store, "count")}, server count {counter.count}");
            syncer.Send(id, new Stamp());
            var predicted = (DateTime)Shown(store, "stamped");
            await Task.Delay(1000);
            var answered = (DateTime)Shown(store, "stamped");
            Console.WriteLine($"Stamp: predicted {predicted:HH:mm:ss.fff}, server {counter.stamped:HH:mm:ss.fff}, shown after the answer {answered:HH:mm:ss.fff}" +
                              (answered == counter.stamped && answered != predicted ? " (corrected)" : ""));
            syncer.Send(id, new Deposit { amount = 10 });
            await Task.Delay(1000);
            var bank = (Bank)ServerObject.Deserialize(await cloud.Download(Bank.Main.ToString()), Registry.GetInfo(Bank.Main), new LORVIBEX.SyncerInternal.FakeLogger());
            Console.WriteLine("Deposit 10 with interest from BANKCONFIG: bank total " + bank.total);

            foreach (var msg in new ServerObjectMessage[] { new Roll(), new Touch(), new Peek() })
            {
                var tester = SOUnitTester<Mistakes>.Create(0);
                try
                {
                    await tester.TrustedSend(Bank.Main, msg);
                    Console.WriteLine("unit tester, " + msg.GetType().Name + ": accepted");
                }
                catch (Exception e)
                {
                    var cause = e is TargetInvocationException ? e.InnerException : e;
                    Console.WriteLine("unit tester, " + msg.GetType().Name + ": " + cause.GetType().Name);
                }
            }
            return 0;
        }

        /// <summary>
        /// `rest`: REST requests through MockCloud.SendRestAsync (the simulated REST gateway) to the example's board
        /// and to an object that does not exist. The gateway's accepted content types and the name of its object-id
        /// header are hidden strings (App/Caching/RequestValidator.cs, RequestValidator.Validate): the request
        /// carries the default content type and no id header, and the answers show where the gateway stops.
        /// </summary>
        [Start("rest")]
        public static int Rest(string[] args)
        {
            OpenCloud();
            foreach (var target in new[] { Leaderboard.Main.ToString(), "NOSUCH" })
            {
                var request = new RESTRequestMessage
                {
                    Headers = new Dictionary<string, List<string>>(),
                    Uri = new Uri("http://localhost/rest/" + Uri.EscapeDataString(target))
                };
                var response = cloud.SendRestAsync(request).GetAwaiter().GetResult();
                Console.WriteLine($"REST to {target}: {(int)response.httpStatusCode} {response.httpStatusCode} {response.Body}");
            }
            return 0;
        }

        /// <summary>
        /// `serialcompare`: describes the example's server objects' serialization, compares it with an earlier build
        /// that had a field and an enum value more and lacked BANK, and prints the reports.
        /// </summary>
        [Start("serialcompare")]
        public static int SerialCompare(string[] args)
        {
            Registry.Initialize();
            var types = Path.GetTempFileName();
            File.WriteAllLines(types, LORVIBEX.Generated.GeneratedServerObjectInfo.serverObjectTypes);
            var current = DescribeSoSerialization.DescribeServerObjects(types);
            var earlier = DescribeSoSerialization.DescribeServerObjects(types);
            File.Delete(types);
            Console.WriteLine(current);
            Console.WriteLine("unchanged: HasProblem " + CompareSoSerialization.Compare(earlier, current).HasProblem);

            var counter = earlier.registry[Registry.GetPrefix<Counter>()];
            var counterClass = counter.versions[counter.latest_version].classInfo;
            counterClass.fields.Add("bonus", new SerializedClassInfo { typeName = typeof(int).ToString() });
            counterClass.fields["mode"].enumValues.Add("Paused");
            earlier.registry.Remove(Registry.GetPrefix<Bank>());

            var comparison = CompareSoSerialization.Compare(earlier, current);
            Console.WriteLine($"field bonus and enum value Paused removed, BANK added: HasProblem {comparison.HasProblem}, HasError {comparison.HasError}");
            Console.WriteLine("--- abbreviated report");
            Console.Write(SoSerializationReport.GetAbbreviatedReport(comparison));
            Console.WriteLine("--- full report");
            Console.Write(SoSerializationReport.GetReport(comparison));
            return 0;
        }
    }
}
