/*
 * Base class for NUnit/Unity tests of server-object syncing, where a subclass supplies Run and the
 * class builds its environment. Test picks a simulated or real clock, then InitAndRun loads the
 * server-object versions, creates a MockCloud when the deploy environment is simulated, awaits
 * every OnRun subscriber and then calls Run. Syncers made through CreateSyncer share that clock,
 * cloud and set of versions, and are recorded so TearDown can disconnect them. Connection
 * disruptions are triggered by calling private Syncer methods through reflection. Delays go
 * through timeService, so under simulation they follow the simulated clock.
 */
using System;
using System.Collections;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading.Tasks;
using LORVIBEX;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.TestTools;
using LORVIBEX.Networking;
using LORVIBEX.ServerObjects;
using Newtonsoft.Json;
using LORVIBEX.Simulation;
using System.Runtime.CompilerServices;
using LORVIBEXEditor.Settings;
using LORVIBEXEditor.AwsTypes;
using A;

namespace LORVIBEXEditor
{
    public abstract class ServerObjectTest
    {
        public abstract Task Run();

        /// <summary>
        /// Every syncer made by CreateSyncer is added here so TearDown can disconnect it.
        /// </summary>
        private List<Syncer> syncersCreated = new List<Syncer>();

        public ITimeService timeService;
        protected MockCloud mockCloud { get; private set; }

        /// <summary>
        /// Returns a new copy of the loaded versions made by a JSON round trip, so a test can
        /// change the result without touching loadedVersions, which every syncer and the mock cloud
        /// receive.
        /// </summary>
        public ServerObjectsVersion Versions 
        {
            get
            {
                return JsonConvert.DeserializeObject<ServerObjectsVersion>(JsonConvert.SerializeObject(loadedVersions));
            }
        }

        /// <summary>
        /// Subclasses override this to get a RealTimeService even in a simulated environment; the
        /// MockCloud is still created in that case, but it runs on real time.
        /// </summary>
        protected virtual bool UseRealTime => false;

        /// <summary>
        /// The returned value is passed to MockCloudConfigs.disableStartupMessages when the mock
        /// cloud is built.
        /// </summary>
        internal virtual bool DisableStartupMessages()
        {
            return false;
        }

        /// <summary>
        /// Static, so it is shared by every test instance and outlives a single test; entries are
        /// keyed by the syncer name alone, not by the test class.
        /// </summary>
        private static Dictionary<string, DataStore> dataStores = new Dictionary<string, DataStore>();
        
        private SimTimeService simTimeService;
        private Task executionTask;
        /// <summary>
        /// Set just before Run starts, after the OnRun handlers finish, so DelayTo counts from the
        /// start of Run.
        /// </summary>
        private DateTime testStartTime;

        public int logLevel;

        private ServerObjectsVersion loadedVersions;
        /// <summary>
        /// Set by TearDown so that a second call does nothing.
        /// </summary>
        bool torndown = false;

        protected bool TornDown { get => torndown; private set => torndown = value; }

        public static event Action<ServerObjectTest> OnPreTest;
        public static event Func<ServerObjectTest, Task> OnRun;

        [SetUp]
        public void PreTest()
        {
            OnPreTest?.Invoke(this);

            A.D.A();
            A.D.a();
        }

        [UnityTest]
        public IEnumerator Test()
        {
            // Read when each test starts; LogInfo prints above 0 and LogDebug prints above 1.
            logLevel = (int)LORVIBEXSettings.userSettings.debugSettings.syncedentities_debug_level;
            
            simTimeService = null;
            if( RuntimeSettings.DeployEnv.IsSimulated && !UseRealTime )
            {
                simTimeService = new SimTimeService();
                timeService = simTimeService;
            }
            else
            {
                timeService = new RealTimeService();
            }

            // run our test on the fake timer
            if (simTimeService != null)
            {
                // run the task on the timer's thread
                simTimeService.Run((_) =>
                {
                    executionTask = InitAndRun();
                }, null);
            }
            else
            {
                executionTask = InitAndRun();
            }

            // Under simulated time, executionTask is assigned on the timer's thread and can still
            // be null here, so both null and unfinished tasks keep the coroutine yielding one
            // frame at a time.
            while (executionTask == null || !executionTask.IsCompleted)
            {
                yield return null;
            }

            // The simulated timer is stopped only after the task completes, so any delays the test
            // is waiting on can still fire.
            simTimeService?.Stop();
            // check results, propagate an exception here so we get an error
            executionTask.GetAwaiter().GetResult();
        }

        private async Task InitAndRun()
        {
            // Versions are loaded from the project's configured server-objects folder under the
            // Unity data path.
            loadedVersions = LORVIBEXEditor.Build.ServerObjectsBuild.LoadVersions(System.IO.Path.Combine(Application.dataPath, LORVIBEXProjectSettings.Instance.serverObjectsFolder));
            
            if (RuntimeSettings.DeployEnv.IsSimulated)
            {
                // The mock account is created fresh and its progress is not saved.
                var configs = new MockCloud.MockCloudConfigs()
                {
                    newAccount = true,
                    saveProgress = false,
                    accountName = "TestPlayerAccount",
                    timeService = timeService,
                    versions = loadedVersions, 
                    disableStartupMessages = DisableStartupMessages(),
                    verifyDeterminism = true,
                };

                mockCloud = new MockCloud(configs);
            }

            List<Task> tasksToWait = new List<Task>();

            if (OnRun != null)
            {
                // Each subscriber is invoked on its own and its returned Task is collected, so
                // every handler finishes before Run starts, not just the last one.
                foreach (var del in OnRun.GetInvocationList())
                {
                    Task t = del.DynamicInvoke(this) as Task;
                    tasksToWait.Add(t);
                }
            }

            await Task.WhenAll(tasksToWait);

            testStartTime = timeService.Now;
            await Run();
        }

        [TearDown]
        public void TearDown()
        {
            if (TornDown)
                return;

            TornDown = true;

            // Each recorded syncer is disconnected before the mock cloud is cleaned up.
            foreach (var syncer in syncersCreated)
            {
                syncer.Disconnect();
            }

            // mockCloud is only set in simulated environments, so it is null otherwise.
            if (mockCloud != null)
            {                    
                mockCloud.Cleanup();
            }
        }

        protected Syncer CreateSyncer(string name, bool disableLogging = false)
        {
            // Uses the versions loaded for this test.
            return CreateSyncer(name, loadedVersions, disableLogging);
        }

        protected Syncer CreateSyncerWithContent(string name, bool disableLogging = false)
        {
            return CreateSyncer(name, loadedVersions, disableLogging);
        }

        protected Syncer CreateSyncer(string name, ServerObjectsVersion versions, bool disableLogging = false)
        {
            string testName = GetType().Name;

            // The store's own name is prefixed with the test class name, for example test class
            // "LoginTest" with name "A" gives "LoginTest_A". The dictionary key is just "A".
            DataStore store = new DataStore(testName + "_" + name);

            // Reusing a name replaces the earlier store, so GetDataStore returns the newest store
            // with that name.
            if( dataStores.ContainsKey(name) )
            {
                dataStores[name] = store;
            }
            else
            {
                dataStores.Add(name, store);
            }

            // Debug output is only turned on against a real deployment, and only when the caller
            // has not disabled logging.
            bool debug = !RuntimeSettings.DeployEnv.IsSimulated && !disableLogging;

            var syncer = Syncer.CreateTestSyncer(
                store,
                timeService,
                mockCloud,
                versions,
                debug
            );

            syncersCreated.Add(syncer);

            return syncer;
        }

        /// <summary>
        /// Returns null when no syncer has been created with that name.
        /// </summary>
        protected DataStore GetDataStore(string name)
        {
            if (dataStores.ContainsKey(name))
                return dataStores[name];

            return null;
        }

        protected async Task DisruptConnection(Syncer syncer)
        {
            await Disrupt(syncer, SimulatedDisruption.IMMEDIATE);
        }

        protected async Task DisruptAfterNextMessage(Syncer syncer)
        {
            await Disrupt(syncer, SimulatedDisruption.AFTER_MESSAGE);
        }
        
        protected async Task DisruptAfterNextMessage(Syncer syncer, UpCommandType type)
        {
            await Disrupt(syncer, SimulatedDisruption.AFTER_MESSAGE_TYPE, type);
        }

        protected async Task DisruptBrieflyAfterNextMessage(Syncer syncer)
        {
            await Disrupt(syncer, SimulatedDisruption.AFTER_MESSAGE_TEMPORARY);
        }

        protected async Task RecoverableErrorNextMessage(Syncer syncer)
        {
            await Disrupt(syncer, SimulatedDisruption.RECOVERABLE_MESSAGE);
        }
        
        protected async Task NonRecoverableErrorNextMessage(Syncer syncer)
        {
            await Disrupt(syncer, SimulatedDisruption.NON_RECOVERABLE_MESSAGE);
        }

        protected void RestoreConnection(Syncer syncer)
        {
            // The method is private and found by name through reflection, so renaming
            // RestoreConnection on Syncer breaks this only at runtime.
            typeof(Syncer)
                .GetMethod("RestoreConnection", 
                    System.Reflection.BindingFlags.NonPublic 
                    | System.Reflection.BindingFlags.Instance)
                .Invoke(syncer, null);
        }
        
        /// <summary>
        /// The connection stays down for timeSpan as measured by timeService, so under simulation
        /// no wall-clock time passes.
        /// </summary>
        protected async Task SimulateOutage(Syncer syncer, TimeSpan timeSpan)
        {
            await DisruptConnection(syncer);

            await Delay(timeSpan);

            RestoreConnection(syncer);
        }

        private async Task Disrupt(Syncer syncer, SimulatedDisruption disruption)
        {
            // DisruptConnection is private and looked up by name. Its return value is awaited as
            // a Task.
            await(typeof(Syncer)
                .GetMethod("DisruptConnection",
                    System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance)
                .Invoke(syncer, new object[] { disruption }) as Task);
        }
        
        private async Task Disrupt(Syncer syncer, SimulatedDisruption disruption, UpCommandType type)
        {
            // DisruptConnectionAfterCommand is looked up by name and takes the disruption and the
            // upload command type, in that order.
            await(typeof(Syncer)
                .GetMethod("DisruptConnectionAfterCommand",
                    System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance)
                .Invoke(syncer, new object[] { disruption, type }) as Task);
        }

        public async Task Delay(TimeSpan timeSpan)
        {
            await timeService.Delay(timeSpan);
        }

        public async Task Delay(int milliseconds)
        {
            await timeService.Delay(milliseconds);
        }

        /// <summary>
        /// Waits until the given number of milliseconds after Run started. With 5000 requested and
        /// 3200.7 ms elapsed, timeToWait is 1799.3 and the int cast gives a 1799 ms delay. With
        /// 6000 ms already elapsed, the negative result is clamped to 0.
        /// </summary>
        public async Task DelayTo(int milliseconds)
        {
            double timeToWait = milliseconds -
                            (timeService.Now - testStartTime).TotalMilliseconds;

            if (timeToWait < 0.0)
                timeToWait = 0;

            await timeService.Delay((int)timeToWait);
        }

        /// <summary>
        /// Has no effect when the test uses real time, since simTimeService is null then.
        /// </summary>
        public void PauseSimTime()
        {
            simTimeService?.Pause();
        }

        public void ResumeSimTime()
        {
            simTimeService?.Resume();
        }

        /// <summary>
        /// In a simulated environment the request goes to the mock cloud. Otherwise it is sent over
        /// the network through the configured URI provider.
        /// </summary>
        public async Task<RESTResponseMessage> SendREST(RESTRequest req, string relativeUri = null)
        {
            if (RuntimeSettings.DeployEnv.IsSimulated)
            {
                var serverUri = new Uri(RuntimeSettings.RestUri);

                // A relative URI is resolved against the REST base URI with the standard Uri
                // rules. If the base does not end with a slash, its last path segment is replaced.
                // With no relative URI, the base itself is used.
                var request = new RESTRequestMessage()
                {
                    Body = req.Body,
                    ContentType = req.ContentType,
                    Headers = req.Headers,
                    Method = req.Method,
                    Uri = relativeUri != null ? new Uri(serverUri, relativeUri) : serverUri
                };

                return await mockCloud.SendRestAsync(request);
            }
            else
            {
                IUriProvider uriProvider = RuntimeSettings.GetUriProvider();
                return await LORVIBEXEditor.RestAccess.Send(req, relativeUri, uriProvider);
            }
        }

        /// <summary>
        /// Only a Fargate-template deployment can disable REST, based on the settings of the
        /// selected stack. Every other environment reports it as enabled.
        /// </summary>
        public bool RestDisabled
        {
            get 
            {
                if (LORVIBEXSettings.userSettings.deployEnv.IsFargateTemplate)
                {
                    StackIdentifier id = LORVIBEXSettings.userSettings.serverSettings.selectedStack;
                    // The selected stack is looked up by indexer, so it must have an entry in
                    // stackSettings.
                    return (LORVIBEXSettings.userSettings.serverSettings.stackSettings[id].EnableREST == false);
                }
                return false;
            }
        }

        /// <summary>
        /// Follows the same rule as RestDisabled, but reads the stack's QUIC flag.
        /// </summary>
        public bool QuicDisabled
        {
            get
            {
                if (LORVIBEXSettings.userSettings.deployEnv.IsFargateTemplate)
                {
                    StackIdentifier id = LORVIBEXSettings.userSettings.serverSettings.selectedStack;
                    return (LORVIBEXSettings.userSettings.serverSettings.stackSettings[id].EnableQuic == false);
                }
                return false;
            }
        }

        /// <summary>
        /// Outside a Fargate template this defaults to true. Inside one, it follows the selected
        /// stack's setting for sending exceptions to the client.
        /// </summary>
        public bool ReceiveExceptions
        {
            get
            {
                if (LORVIBEXSettings.userSettings.deployEnv.IsFargateTemplate)
                {
                    StackIdentifier id = LORVIBEXSettings.userSettings.serverSettings.selectedStack;
                    return LORVIBEXSettings.userSettings.serverSettings.stackSettings[id].SendExceptionsToClient;
                }
                return true;
            }
        }

        protected void LogDebug(string text)
        {
            if (logLevel > 1)
                Debug.Log(text);
        }

        protected void LogInfo(string text)
        {
            if (logLevel > 0)
                Debug.Log(text);
        }
    }
}
