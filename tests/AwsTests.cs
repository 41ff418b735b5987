using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using LORVIBEXEditor;
using LORVIBEXEditor.AwsTypes;
using LORVIBEXEditor.Settings;
using Newtonsoft.Json.Linq;
using UnityEditor;
using UnityEngine;
using Xunit;

namespace LORVIBEX.Tests
{
    /// <summary>
    /// The AWS jobs through the editor code and the real aws CLI, against the moto_server that .ci/run starts
    /// (AWS_ENDPOINT_URL and dummy credentials in the environment). Each test works in a fresh Unity project folder
    /// with the package's build resources in Assets/LORVIBEX, as the package import puts them.
    /// </summary>
    public class AwsTests : IDisposable
    {
        const string Region = "eu-west-3";
        readonly ExampleProject example = new ExampleProject("aws");
        string project => example.Folder;

        public AwsTests()
        {
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL")),
                "AWS_ENDPOINT_URL is unset: the AWS tests need moto_server (.ci/run starts it)");
            // The example's project with the package as its import puts it in Assets/LORVIBEX.
            var package = Path.Combine(project, "Assets", "LORVIBEX");
            TestFiles.CopyTree(Path.Combine(TestFiles.RepoRoot(), "editor", "BuildResources"), package);
            File.Copy(typeof(LORVIBEX.ServerObjects.Registry).Assembly.Location, Path.Combine(package, "libLORVIBEXSharedCore.bytes"));
            File.Copy(typeof(MsgPack.Serialization.SerializationContext).Assembly.Location, Path.Combine(package, "MsgPack.dll"));
            ToolPaths.SetAwsPath(OnPath("aws"));
            ToolPaths.SetDotnetPath(OnPath("dotnet"));
            LORVIBEXSettings.userSettings.aws.regions = new List<string> { Region };
            foreach (var stack in LorvibexServerStacksManager.Stacks) // the manager keeps what other tests found
                LorvibexServerStacksManager.RemoveStack(stack);
        }

        public void Dispose() => example.Dispose();


        static string OnPath(string tool) => (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Select(dir => Path.Combine(dir, tool)).First(File.Exists);

        static string NewName(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>Sets up what a test starts from, with the CLI the editor runs.</summary>
        static async Task<JObject> Aws(string args, string region = Region)
        {
            var command = new AwsCliCommand(args, null, region);
            await command.RunWait();
            Assert.True(command.Success, command + ": " + command.Error);
            return string.IsNullOrWhiteSpace(command.Output) ? new JObject() : JObject.Parse(command.Output);
        }

        /// <summary>The editor's async void jobs end on their own: polls (the CLI takes about a second a call).</summary>
        static async Task Until(Func<bool> done, int seconds = 60)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                await Task.Delay(100);
            }
        }

        // Job 1: the caller identity of each profile is read; a profile the CLI cannot use is reported as lacking access.
        // (Listing the local profiles runs `configure list-profiles`, which only the aws CLI v2 has; the v1 here fails it.
        // moto fails iam simulate-principal-policy: the profile shows that its actions could not be checked.)
        [Fact]
        public async Task ProfileCheckReadsTheAccountAndReportsAProfileWithoutAccess()
        {
            var credentials = Path.Combine(project, "credentials");
            File.WriteAllText(credentials, "[lorvibex-dev]\naws_access_key_id = testing\naws_secret_access_key = testing\n");
            var previous = Environment.GetEnvironmentVariable("AWS_SHARED_CREDENTIALS_FILE");
            Environment.SetEnvironmentVariable("AWS_SHARED_CREDENTIALS_FILE", credentials);
            try
            {
                await LorvibexServerProfiles.RefreshProfiles(new[] { "lorvibex-dev", "lorvibex-missing", "lorvibex-dev" });
            }
            finally
            {
                Environment.SetEnvironmentVariable("AWS_SHARED_CREDENTIALS_FILE", previous);
            }

            Assert.True(LorvibexServerProfiles.ProfilesReady);
            Assert.Equal(new[] { "lorvibex-dev", "lorvibex-missing" }, LorvibexServerProfiles.VerifiedProfiles);
            Assert.Equal("123456789012", LorvibexServerProfiles.ProfileAccountIds["lorvibex-dev"]);
            Assert.False(LorvibexServerProfiles.ProfileAccountIds.ContainsKey("lorvibex-missing"));
            Assert.Equal(new[] { "Unable to run IAM policy simulation" }, LorvibexServerProfiles.ProfileMissingPermissions["lorvibex-dev"]);
            Assert.Equal(new[] { "Required account access" }, LorvibexServerProfiles.ProfileMissingPermissions["lorvibex-missing"]);
        }

        // Job 2: the hosted zones, and the certificates of one zone in one region (a zone's trailing dot dropped).
        [Fact]
        public async Task DomainsAndTheCertificatesOfOneDomainAreListed()
        {
            string zone = NewName("lvx") + ".test";
            await Aws("route53 create-hosted-zone --name " + zone + " --caller-reference " + NewName("ref"));
            string cert = (string)(await Aws("acm request-certificate --domain-name *." + zone))["CertificateArn"];
            await Aws("acm request-certificate --domain-name " + NewName("other") + ".test");

            LorvibexServerDomains.RefreshDomains();
            await Until(() => LorvibexServerDomains.DomainsReady);
            Assert.Contains(LorvibexServerDomains.Domains, d => d.Name == zone + "." && !d.Config.PrivateZone);

            LorvibexServerDomains.RefreshCert(zone + ".", Region);
            await Until(() => LorvibexServerDomains.CertsReady);
            Assert.Equal(new[] { cert }, LorvibexServerDomains.Certs.Select(c => c.CertificateArn));
            Assert.Equal(Region, LorvibexServerDomains.LastCertRegionScan);
        }
        // Job 3: the Stack Manager window (LORVIBEX/Stack Manager) finds a LORVIBEX stack in the user's regions, refreshes
        // it, deactivates it once EditorUtility.DisplayDialog is answered yes (the stack is deleted and shows as removed)
        // and removes it from the settings. The description's buckets, cluster and service are read through hidden output
        // keys (LorvibexServerStackDescriptions.cs:20-24): the stack reads as unsupported, so the window offers no Clear.
        [Fact]
        public async Task StackManagerWindowRefreshesDeactivatesOnConfirmationAndRemovesAStack()
        {
            const string region = "ap-northeast-3"; // a region of its own: the window lists every LORVIBEX stack of the user's regions
            LORVIBEXSettings.userSettings.aws.regions = new List<string> { region };
            var id = new StackIdentifier(NewName("lvx-"), region);
            foreach (var left in (await Aws("cloudformation describe-stacks", region))["Stacks"]) // from an earlier run on the same moto_server
                await Aws("cloudformation delete-stack --stack-name " + left["StackName"], region);
            File.WriteAllText("stack.json", "{\"AWSTemplateFormatVersion\":\"2010-09-09\",\"Resources\":{\"Storage\":{\"Type\":\"AWS::S3::Bucket\"}}}");
            await Aws("cloudformation create-stack --stack-name " + id.name + " --template-body file://stack.json --tags Key=" +
                      Constant.LORVIBEX_TAG + ",Value=" + Constant.LORVIBEX_TAG_VALUE + " Key=" + LORVIBEXAwsComponent.FARGATE_TAG + ",Value=" +
                      LORVIBEXAwsComponent.FARGATE_TAG_VALUE_ENABLED, region);
            await Aws("cloudformation create-stack --stack-name " + NewName("other-") + " --template-body file://stack.json", region);
            LorvibexServerSettingsWindow.ShowWindow();
            var window = EditorWindow.GetWindow(typeof(LorvibexServerSettingsWindow));
            void Click(params string[] buttons)
            {
                GUILayout.Clicks.AddRange(buttons);
                typeof(LorvibexServerSettingsWindow).GetMethod("OnGUI", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, null);
                Assert.Empty(GUILayout.Clicks);
            }

            Click(gk.hl.ca()); // Refresh (all regions)
            await Until(() => LorvibexServerStacksManager.RefreshingRegions.Count == 0);
            Assert.Contains(id, LorvibexServerStacksManager.Stacks);
            Assert.DoesNotContain(LorvibexServerStacksManager.Stacks, s => s.name.StartsWith("other-"));
            Assert.Equal("CREATE_COMPLETE", LorvibexServerStacksManager.GetStackState(id));
            Assert.True(LORVIBEXSettings.userSettings.serverSettings.stackSettings[id].Active);

            Click(gk.hl.BB(), gk.hl.BB()); // Refresh: the profiles' button has the same text and comes first; then the stack's
            await Until(() => LorvibexServerStacksManager.RefreshingStacks.Count == 0);
            Assert.Equal("CREATE_COMPLETE", LorvibexServerStacksManager.GetStackState(id));

            EditorUtility.DisplayDialogAnswer = false;
            Click(gk.hl.cF()); // Deactivate, cancelled
            await Task.Delay(500);
            Assert.Empty(LorvibexServerStacksManager.RefreshingStacks);
            Assert.Equal("CREATE_COMPLETE", LorvibexServerStacksManager.GetStackState(id));

            EditorUtility.DisplayDialogAnswer = true;
            Click(gk.hl.cF()); // Deactivate, confirmed
            await Until(() => LorvibexServerStacksManager.GetStackState(id) == Constants.REMOVED_STATE && LorvibexServerStacksManager.RefreshingStacks.Count == 0);
            Assert.False(LORVIBEXSettings.userSettings.serverSettings.stackSettings[id].Active);
            var describe = new AwsCliCommand("cloudformation describe-stacks --stack-name " + id.name, null, region);
            await describe.RunWait();
            Assert.Contains("does not exist", describe.Error);

            LORVIBEXSettings.userSettings.serverSettings.selectedStack = id;
            LORVIBEXSettings.userSettings.aws.regions = null; // the region's row (gone now) has a Remove button of the same text
            Click(gk.hl.cB()); // Remove
            Assert.DoesNotContain(id, LorvibexServerStacksManager.Stacks);
            Assert.False(LORVIBEXSettings.userSettings.serverSettings.stackSettings.ContainsKey(id));
            Assert.True(LORVIBEXSettings.userSettings.serverSettings.selectedStack.Empty);
            window.Close();
        }

        // Job 4: a deploy builds the server objects, writes the configuration files and the filled template, and runs
        // `cloudformation deploy`: the stack is created and found as a LORVIBEX stack. It then stops where it needs the
        // stack's management bucket, whose output key is hidden (LorvibexServerStackDescriptions.cs:21, gk.hl.BR()).
        // Deploying again over stored objects that the new build would break is refused unless forced.
        [Fact]
        public async Task DeployCreatesTheStackAndTheStorageCompareBlocksABreakingDeploy()
        {
            var settings = new LorvibexServerStackSettings { identifier = new StackIdentifier(NewName("lvx-"), Region) };

            var stop = await Assert.ThrowsAsync<Exception>(() => LorvibexServerDeployStack.Deploy(settings));
            Assert.StartsWith("Failed to clear s3 bucket  in server", stop.Message);
            Assert.Equal("CREATE_COMPLETE", LorvibexServerStacksManager.GetStackState(settings.identifier));
            var template = JObject.Parse(File.ReadAllText("Temp/LORVIBEXServer/DeployTemplate.json"));
            Assert.Equal(0, (int)template["Resources"]["Service"]["Properties"]["DesiredCount"]);
            Assert.Equal(new[] { "DeployTemplate.json", "authserverconfigs.json", "so.json", "soenv.json", "versions.json" },
                Directory.GetFiles("Temp/LORVIBEXServer/Management").Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));

            var stored = JObject.FromObject(LORVIBEXEditor.Build.ServerObjectsBuild.CurrentSoSerialization);
            var entry = (JObject)((JProperty)stored["registry"].First).Value;
            entry["latest_version"] = (int)entry["latest_version"] + 1;
            SerializationManager.Save(settings.identifier, stored.ToString());
            var blocked = await Assert.ThrowsAsync<Exception>(() => LorvibexServerDeployStack.Deploy(settings));
            Assert.StartsWith("DEPLOY: CRITICAL STORAGE INCOMPATIBILITY DETECTED.", blocked.Message);
            var forced = await Assert.ThrowsAsync<Exception>(() => LorvibexServerDeployStack.Deploy(settings, force: true));
            Assert.StartsWith("Failed to clear s3 bucket  in server", forced.Message);
            Assert.Equal("UPDATE_COMPLETE", LorvibexServerStacksManager.GetStackState(settings.identifier));
        }

        // Job 4: a deploy whose server-objects build fails ends: the deploy no longer shows as running.
        [Fact]
        public async Task DeployWhoseBuildFailsEnds()
        {
            ToolPaths.SetDotnetPath("/bin/false");
            var settings = new LorvibexServerStackSettings { identifier = new StackIdentifier(NewName("lvx-"), Region) };

            await Assert.ThrowsAnyAsync<Exception>(() => LorvibexServerDeployStack.Deploy(settings));
            Assert.False(LorvibexServerDeployStack.Deploying);
            Assert.Equal(LorvibexServerDeployStack.DeployState.COMPLETE, LorvibexServerDeployStack.State);
        }

        // Job 4: the export writes the deploy command, the filled template (one task) and the Dockerfile into a folder.
        [Fact]
        public async Task ExportWritesTheDeployCommandTemplateAndDockerfile()
        {
            var settings = new LorvibexServerStackSettings { identifier = new StackIdentifier(NewName("lvx-"), Region), CpuUnits = 512, Memory = 1024 };

            await LorvibexServerDeployStack.ExportServer(settings, "Export");

            Assert.Equal("cloudformation deploy --stack-name " + settings.identifier.name + " --template-file DeployTemplate.json",
                File.ReadAllText("Export/deploycommand.txt").Split(new[] { " --capabilities" }, StringSplitOptions.None)[0]);
            var task = JObject.Parse(File.ReadAllText("Export/DeployTemplate.json"))["Resources"];
            Assert.Equal(1, (int)task["Service"]["Properties"]["DesiredCount"]);
            Assert.Equal("512", (string)task["TaskDefinition"]["Properties"]["Cpu"]);
            Assert.StartsWith("FROM " + LorvibexServerDeployStack.PRODUCTION_DOCKER_IMAGE_URL, File.ReadAllLines("Export/Dockerfile").First(l => !l.StartsWith("#")));
            Assert.True(File.Exists("Export/Management/so.json"));
        }
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Answers one HTTPS request with 200 "ok" (or drops the connection when the client refuses it).</summary>
        static async Task ServeOneHttps(TcpListener listener, X509Certificate2 cert)
        {
            using (var client = await listener.AcceptTcpClientAsync())
            using (var ssl = new SslStream(client.GetStream()))
            {
                try
                {
                    await ssl.AuthenticateAsServerAsync(cert, false, SslProtocols.Tls12, false);
                    var head = new StringBuilder();
                    var buffer = new byte[1];
                    while (!head.ToString().EndsWith("\r\n\r\n") && await ssl.ReadAsync(buffer, 0, 1) == 1)
                        head.Append((char)buffer[0]);
                    var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok");
                    await ssl.WriteAsync(reply, 0, reply.Length);
                }
                catch (IOException) { }
                catch (System.Security.Authentication.AuthenticationException) { }
            }
        }

        // Job 5: REST requests to the current backend. A custom ws:// URL is called over http (host, port and base path
        // kept, the relative URI resolved against it) and the answer's status, body and headers come back. The selected
        // stack is called over https with the certificate pulled from it pinned: its own certificate is accepted, another
        // refused. A backend that nothing answers is reported.
        [Fact]
        public async Task RestAccessCallsTheCurrentBackendChecksThePinAndReportsAnUnreachableOne()
        {
            int port = FreePort();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            string seen = null;
            var serve = Task.Run(async () =>
            {
                var ctx = await http.GetContextAsync();
                seen = ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " " + ctx.Request.Headers["X-Game"] + " " +
                       new StreamReader(ctx.Request.InputStream).ReadToEnd();
                var body = Encoding.UTF8.GetBytes("{\"rank\":3}");
                ctx.Response.StatusCode = 201;
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            });
            var env = LORVIBEXSettings.userSettings.deployEnv;
            env.backendType = LORVIBEX.DeployEnvSettings.BACKEND_TYPE.CUSTOM_URL;
            env.CustomURI = "ws://127.0.0.1:" + port + "/game/";
            var request = new RESTRequest { Method = "POST", Body = "{\"score\":7}",
                Headers = new Dictionary<string, List<string>> { ["X-Game"] = new List<string> { "demo" } } };

            var response = await RestAccess.SendToCurrentBackend(request, "scores");
            await serve;
            http.Close();
            Assert.Equal("POST /game/scores demo {\"score\":7}", seen);
            Assert.Equal(HttpStatusCode.Created, response.httpStatusCode);
            Assert.Equal("{\"rank\":3}", response.Body);
            Assert.Equal("application/json", response.ContentType);

            // An unreachable backend: no response, so the call fails with the connection's error.
            await Assert.ThrowsAsync<WebException>(() => RestAccess.SendToCurrentBackend(new RESTRequest { Headers = request.Headers }, "scores"));

            var cert = TestFiles.SelfSignedCertificate("CN=127.0.0.1");
            var tls = new TcpListener(IPAddress.Loopback, 0);
            tls.Start();
            var stack = new StackIdentifier(NewName("lvx-"), Region);
            LORVIBEXSettings.userSettings.serverSettings.stackSettings[stack] =
                new LorvibexServerStackSettings { identifier = stack, PublicIp = "127.0.0.1:" + ((IPEndPoint)tls.LocalEndpoint).Port };
            LORVIBEXSettings.userSettings.serverSettings.selectedStack = stack;
            env.backendType = LORVIBEX.DeployEnvSettings.BACKEND_TYPE.AWS_FARGATE;
            Directory.CreateDirectory(stack.StackFolderPath);
            var get = new RESTRequest { Headers = new Dictionary<string, List<string>>() };
            try
            {
                File.WriteAllBytes(Path.Combine(stack.StackFolderPath, Constants.CERT_FILE_NAME), cert.RawData);
                var served = ServeOneHttps(tls, cert);
                Assert.Equal("ok", (await RestAccess.SendToCurrentBackend(get)).Body);
                await served;

                File.WriteAllBytes(Path.Combine(stack.StackFolderPath, Constants.CERT_FILE_NAME), TestFiles.SelfSignedCertificate("CN=127.0.0.1").RawData);
                served = ServeOneHttps(tls, cert);
                // A certificate that is not pinned: the handshake is refused, so the call fails.
                await Assert.ThrowsAnyAsync<Exception>(() => RestAccess.SendToCurrentBackend(get));
                await served;
            }
            finally
            {
                tls.Stop();
            }
        }

        // Job 5: a local server backend is reached at its localhost address, as the player reaches it.
        [Fact]
        public async Task RestAccessCallsALocalServerBackend()
        {
            int port = FreePort();
            var http = new HttpListener();
            http.Prefixes.Add("http://*:" + port + "/");
            http.Start();
            var serve = Task.Run(async () =>
            {
                var ctx = await http.GetContextAsync();
                var body = Encoding.UTF8.GetBytes(ctx.Request.Url.AbsolutePath);
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            });
            LORVIBEXSettings.userSettings.deployEnv.backendType = LORVIBEX.DeployEnvSettings.BACKEND_TYPE.LOCAL_SERVER;
            LORVIBEXSettings.userSettings.localServerSettings.Count = 1;
            LORVIBEXSettings.userSettings.localServerSettings.BaseLorvibexPort = port;
            try
            {
                var response = await RestAccess.SendToCurrentBackend(new RESTRequest { Headers = new Dictionary<string, List<string>>() }, "status");
                Assert.Equal("/status", response.Body);
            }
            finally
            {
                http.Close();
            }
        }

        // Job 3: the public address of a running task whose network interface has none is null.
        [Fact]
        public async Task PublicIpOfATaskWithoutOneIsNull()
        {
            string name = NewName("lvx-");
            string vpc = (string)(await Aws("ec2 create-vpc --cidr-block 10.0.0.0/16"))["Vpc"]["VpcId"];
            await Aws("ec2 modify-vpc-attribute --vpc-id " + vpc + " --enable-dns-hostnames");
            string subnet = (string)(await Aws("ec2 create-subnet --vpc-id " + vpc + " --cidr-block 10.0.1.0/24"))["Subnet"]["SubnetId"];
            string group = (string)(await Aws("ec2 create-security-group --group-name " + name + " --description game --vpc-id " + vpc))["GroupId"];
            await Aws("ecs create-cluster --cluster-name " + name);
            await Aws("ecs register-task-definition --family " + name + " --network-mode awsvpc --requires-compatibilities FARGATE --cpu 256 --memory 512 --container-definitions name=game,image=game,memory=512");
            // moto moves a task on from RUNNING at each describe unless told to keep it there
            var moto = new WebClient { BaseAddress = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL") };
            moto.UploadString("/moto-api/state-manager/set-transition", "{\"model_name\":\"ecs::task\",\"transition\":{\"progression\":\"manual\",\"times\":1000}}");
            try
            {
                await Aws("ecs run-task --cluster " + name + " --task-definition " + name + " --launch-type FARGATE --network-configuration awsvpcConfiguration={subnets=[" + subnet + "],securityGroups=[" + group + "]}");
                var running = await LorvibexServerStackOperations.WaitForRunningTask(name, Region, TimeSpan.FromSeconds(30));
                Assert.Contains(running.attachments[0].details, d => d.name == "networkInterfaceId");

                Assert.Null(await LorvibexServerStackOperations.GetPublicIp(name, Region));
            }
            finally
            {
                moto.UploadString("/moto-api/state-manager/unset-transition", "{\"model_name\":\"ecs::task\"}");
            }
        }
    }
}
