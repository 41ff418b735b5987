using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LORVIBEX.Networking;
using LORVIBEX.ServerObjects;
using LORVIBEX.Settings;
using LORVIBEX.Simulation;
using Xunit;

namespace LORVIBEX.Tests
{
    /// <summary>The real backend path: endpoints, pinning, downloads, WebGL time, the WebSocket client.</summary>
    public class BackendTests
    {
        static int FreeLoopbackPort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Job 1: the endpoint and its pinning come from the DeployEnv.
        [Fact]
        public async Task EndpointAndPinningComeFromDeployEnv()
        {
            var pinning = new LorvibexSslPinning();
            pinning.Thumbprint.Add("00AA");
            var uris = new[] { "wss://one.example.test/sync", "wss://two.example.test/sync" };
            RuntimeSettings.DeployEnv = new DeployEnv { URIs = uris, SslPinning = pinning };

            var info = await RuntimeSettings.GetUriProvider().GetConnectionInfo();

            Assert.Contains(info.Uri.OriginalString, uris);
            Assert.Same(pinning, info.SslPinning);
        }

        [Fact]
        public async Task NoUriForAnEmptyListOrAMalformedEntry()
        {
            Assert.Null((await new BuiltinUriProvider(new string[0], null).GetConnectionInfo()).Uri);
            Assert.Null((await new BuiltinUriProvider(new[] { "not a uri" }, null).GetConnectionInfo()).Uri);
        }

        // Job 2: a self-signed certificate is accepted only when pinned; chain problems as AllowUntrusted says.
        [Fact]
        public void PinnedCertificatePolicyAcceptsOnlyPinnedCertificates()
        {
            var cert = TestFiles.SelfSignedCertificate("CN=backend-test");
            const int untrustedRoot = unchecked((int)0x800B0109); // CERT_E_UNTRUSTEDROOT, what a self-signed chain reports
            bool Check(LorvibexSslPinning p, int problem) => new LorvibexPinnedCertificatePolicy(p).CheckValidationResult(null, cert, null, problem);

            var byThumbprint = new LorvibexSslPinning();
            byThumbprint.Thumbprint.Add(cert.Thumbprint.ToLowerInvariant());
            var byKeyBase64 = new LorvibexSslPinning();
            byKeyBase64.PublicKeysBase64.Add(Convert.ToBase64String(cert.GetPublicKey()));
            var byKeyHex = new LorvibexSslPinning();
            byKeyHex.PublicKeysHex.Add(cert.GetPublicKeyString());
            var other = new LorvibexSslPinning();
            other.Thumbprint.Add(new string('0', 40));

            Assert.True(Check(byThumbprint, 0));
            Assert.True(Check(byKeyBase64, 0));
            Assert.True(Check(byKeyHex, 0));
            Assert.False(Check(other, 0));
            Assert.False(Check(new LorvibexSslPinning(), 0));

            Assert.False(Check(byKeyHex, untrustedRoot));
            byKeyHex.AllowUntrusted = true;
            Assert.True(Check(byKeyHex, untrustedRoot));
            other.AllowUntrusted = true;
            Assert.False(Check(other, untrustedRoot));
        }

        // Job 3: Platform.Download over real HTTP from a loopback listener. Its failures are WebExceptions, the type its
        // caller logs (SyncSession.DownloadObjectAsync).
        [Fact]
        public async Task DownloadReturnsTheBodyAndThrowsOn404AndRefusedConnection()
        {
            int port = FreeLoopbackPort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var agents = new List<string>();
            var serve = Task.Run(async () =>
            {
                for (int i = 0; i < 2; i++)
                {
                    var ctx = await listener.GetContextAsync();
                    lock (agents) agents.Add(ctx.Request.UserAgent);
                    byte[] body = ctx.Request.Url.AbsolutePath == "/state" ? new byte[] { 1, 2, 3, 250 } : new byte[0];
                    ctx.Response.StatusCode = body.Length > 0 ? 200 : 404;
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            });
            try
            {
                var bytes = await Platform.Instance.Download(new Uri("http://127.0.0.1:" + port + "/state"));
                Assert.Equal(new byte[] { 1, 2, 3, 250 }, bytes);

                var notFound = await Assert.ThrowsAsync<WebException>(() => Platform.Instance.Download(new Uri("http://127.0.0.1:" + port + "/missing")));
                Assert.Contains("ProtocolError, status 404", notFound.Message);
                await serve;
                Assert.Equal(new[] { "LORVIBEX_Sync", "LORVIBEX_Sync" }, agents);
            }
            finally
            {
                listener.Close();
            }

            var refused = await Assert.ThrowsAsync<WebException>(() => Platform.Instance.Download(new Uri("http://127.0.0.1:" + FreeLoopbackPort() + "/state")));
            Assert.Contains("ConnectionError, status 0", refused.Message);
        }

        // Job 4: WebGLTimeService's delays end only as the host steps frames.
        [Fact]
        public async Task WebGLTimeServiceDelaysAdvanceWithTheFrameLoop()
        {
            var time = new WebGLTimeService();
            Assert.True(time.IsRealTime);
            Assert.True(Math.Abs((time.UtcNow - DateTime.UtcNow).TotalSeconds) < 1);
            Assert.True(time.Delay(0).IsCompleted);

            var delay = time.Delay(TimeSpan.FromMilliseconds(40));
            await Task.Delay(120);
            Assert.False(delay.IsCompleted); // the real time has passed, but no frame has run
            UnityEngine.PlayerLoop.Step(0.016f);
            Assert.Same(delay, await Task.WhenAny(delay, Task.Delay(2000))); // its continuation may be posted

            var longer = time.Delay(150, CancellationToken.None);
            var deadline = DateTime.UtcNow.AddSeconds(5);
            int frames = 0;
            while (!longer.IsCompleted && DateTime.UtcNow < deadline)
            {
                UnityEngine.PlayerLoop.Step(0.016f);
                frames++;
                Thread.Sleep(16);
            }
            Assert.True(longer.IsCompleted);
            Assert.True(frames > 1);
        }

        // Job 5: the WebSocket client and SyncSession's connect path with the simulation off. Both stop at the
        // accepted-scheme check, whose two schemes are hidden strings (Networking/WebSocket.cs:49, SyncSession.cs:126).
        [Fact]
        public void WebSocketChecksTheUriBeforeItsScheme()
        {
            var policy = new LorvibexPinnedCertificatePolicy(new LorvibexSslPinning());
            var noUri = Assert.Throws<ArgumentException>(() => new WebSocket(null, policy));
            var uri = new Uri("wss://127.0.0.1:" + FreeLoopbackPort() + "/sync");
            var scheme = Assert.Throws<ArgumentException>(() => WebSocketFactory.CreateInstance(uri));
            var schemeWithPolicy = Assert.Throws<ArgumentException>(() => new WebSocket(uri, policy));
            Assert.False(noUri.Message.EndsWith("wss"));
            Assert.EndsWith("wss", scheme.Message);
            Assert.Equal(scheme.Message, schemeWithPolicy.Message);
        }

        // The connection's alias table: an alias the server assigned (Add) is not handed out again by Upsert.
        [Fact]
        public void UpsertDoesNotReuseAnAliasThatAddTook()
        {
            var aliases = new SOIDAliases();
            var assigned = new SOID("BAG", "assigned");
            aliases.Add(assigned, 0);
            var next = new SOID("BAG", "next");
            Assert.NotEqual(0, aliases.Upsert(next));
            Assert.Same(assigned, aliases.GetSOID(0));
            Assert.Same(next, aliases.GetSOID(aliases.GetAlias(next)));
        }

        [Fact]
        public async Task SyncerWithoutSimulationStopsAtTheSchemeCheckBeforeConnecting()
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var pinning = new LorvibexSslPinning();
            pinning.Thumbprint.Add(new string('0', 40));
            RuntimeSettings.DeployEnv = new DeployEnv { IsSimulated = false, SslPinning = pinning,
                URIs = new[] { "wss://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/sync" } };
            RuntimeSettings.SyncerDebugLevel = 0;

            // Unity runs async continuations on its main-thread context, which logs what an async void method throws.
            var context = new CapturingContext();
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            Syncer syncer;
            try
            {
                syncer = Syncer.CreateSyncer(new SyncerConfigs
                {
                    DataStore = new DataStore("backend-real"),
                    SimulateBackend = RuntimeSettings.DeployEnv.IsSimulated,
                    UriProvider = RuntimeSettings.GetUriProvider(),
                });
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }

            var thrown = Assert.Single(context.Thrown);
            Assert.EndsWith("wss", thrown.Message);
            Thread.Sleep(100);
            Assert.False(server.Pending()); // no connection was tried
            server.Stop();
            await syncer.Disconnect();
        }

        sealed class CapturingContext : SynchronizationContext
        {
            public readonly List<Exception> Thrown = new List<Exception>();

            public override void Post(SendOrPostCallback d, object state)
            {
                try { d(state); }
                catch (Exception e) { lock (Thrown) Thrown.Add(e); }
            }
        }
    }

    /// <summary>The simulated backend's own parts: the default cloud of a play session and simulated time.</summary>
    public class SimulatedBackendTests
    {
        static readonly ServerObjectsVersion Versions = new ServerObjectsVersion { Library = "build 1", Storage = "server" };

        // Leaving play mode stops the default cloud; the next play session gets a running one, which answers a send.
        [Fact]
        public void NextPlaySessionGetsARunningDefaultCloud()
        {
            SimulationTests.Play(async () =>
            {
                RuntimeSettings.DeployEnv = new DeployEnv { IsSimulated = true, Versions = Versions };
                RuntimeSettings.SyncerDebugLevel = 0;
                // A cloud that saves progress throws in Cleanup, once stopped, as its file name is a hidden string
                // (MockCloud.cs:379); StopAll is called again for the clouds after it.
                UnityEngine.PlayerPrefs.SetInt("LORVIBEX:saveProgress", 0);
                var first = Syncer.CreateSyncer();
                await first.WaitForVersion();
                await first.Disconnect();
                for (int i = 0; i < 10; i++)
                {
                    try { MockCloud.StopAll(); break; }
                    catch (ArgumentException) { }
                }

                var syncer = Syncer.CreateSyncer();
                var bag = await syncer.Sync(new SOID<Bag>("second-session"));
                var sent = syncer.SendWait(bag, new Pack { item = "key" });
                Assert.Same(sent, await Task.WhenAny(sent, Task.Delay(5000)));
                Assert.Equal(new[] { "key" }, bag.items);
                await syncer.Disconnect();
                MockCloud.StopAll();
                UnityEngine.PlayerPrefs.SetInt("LORVIBEX:saveProgress", 1);
            });
        }

        // A simulated delay ends, cancelled, when its token is cancelled.
        [Fact]
        public async Task SimulatedDelayEndsWhenItsTokenIsCancelled()
        {
            var time = new SimTimeService();
            var cancel = new CancellationTokenSource();
            var delay = time.Delay(60000, cancel.Token);
            cancel.Cancel();
            Assert.Same(delay, await Task.WhenAny(delay, Task.Delay(5000)));
            Assert.True(delay.IsCanceled);
            time.Stop();
        }
    }
}
