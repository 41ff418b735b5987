/*
 * Simulates the remote server in process so client code can run without a real backend. Mock
 * sockets call Connect and then ReceiveBytes with encoded up commands; each command is checked for
 * session and version, validated and access-checked, and turned into a PendingOutcome.
 * EnqueueOutcome delays that item on the configured time service, and ProcessNext hands it to the
 * target object's queue. UpdateSo runs the message hooks and the object's update, can replay the
 * update on a copy to check determinism, sends the result to bound sockets, queues new outcomes
 * and stores the object in savedSOs. savedSOs can be saved to and loaded from disk per account,
 * and REST requests travel the same path, with restResponseSource as the one place their answer is
 * written.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.Caching;
using App.Text;
using LORVIBEX.ServerObjects;
using LORVIBEX.SyncerInternal;
using Newtonsoft.Json;
using MsgPack.Serialization;
using System.Collections.Generic;
using LORVIBEX.Networking;

namespace LORVIBEX.Simulation
{
    // it contains a simulator of the remote server, making it possible to test client features
    // just create a CloudMock and it will simulate the server transparently.
    public sealed class MockCloud
    {
        /// <summary>
        /// Bind replies carry object bytes inline up to 16 * 1024 = 16384 bytes; anything larger is
        /// sent as a Path for a later Download.
        /// </summary>
        public const int MAX_INLINE_SIZE = 16 * 1024;
        /// <summary>
        /// A string-table format filled with the current UTC file time, so the value depends on
        /// when the instance was created.
        /// </summary>
        public string PATH_TEMP_PART
            = string.Format(StringTable.GetString194(), DateTime.UtcNow.ToFileTimeUtc());
        /// <summary>
        /// SendRestAsync sets this anew for each request. It is completed by ProcessNext, UpdateSo,
        /// GenerateOutcomes or ProcessUpdateQueue, depending on where the REST flow ends.
        /// </summary>
        private TaskCompletionSource<RESTResponseMessage> restResponseSource;
        private bool isShutDown;
        private ServerObjectTracer tracer;
        private string logPath;
        private IGPFLogger logger;
        /// <summary>
        /// The determinism replay in UpdateSo logs here instead of to logger.
        /// </summary>
        private IGPFLogger verificationLogger
            = new FakeLogger();
        private MockCloudConfigs configs;
        /// <summary>
        /// CreateDefault keeps returning this instance until Cleanup marks it shut down.
        /// </summary>
        private static MockCloud defaultInstance;
        /// <summary>
        /// The storage layer: for each id, the MessagePack bytes of the object and of its SOMeta.
        /// This is what goes to and from disk and what Download serves.
        /// </summary>
        private Dictionary<SOID, SavedSO> savedSOs
            = new Dictionary<SOID, SavedSO>();
        private bool showAliases = true;
        /// <summary>
        /// Set when Start finishes and cancelled if Start throws. EnqueueOutcome waits on it, so no
        /// outcome runs before the hook input objects are set up and the startup messages are
        /// queued.
        /// </summary>
        private TaskCompletionSource<bool> startupCompletion
            = new TaskCompletionSource<bool>();

        /// <summary>
        /// Per-socket state: whether the version check passed, the authenticated user, and the
        /// alias table for the objects this socket has bound.
        /// </summary>
        private class ClientSession
        {
            public bool versionMatches;
            public UserAuth userAuth;
            public SOIDAliases soidAliases = new SOIDAliases();
        }
        /// <summary>
        /// A message waiting for delivery: the target and bytes in outcome, the sender, an extra
        /// delay added to outcome.delaySeconds, and the session request id used when replying.
        /// </summary>
        private class PendingOutcome
        {
            public Outcome outcome;
            public MessageDest source;
            public string senderId;
            public TimeSpan delay;
            public bool isSessionUpdate;
            public ushort requestId;
        }

        public class MockCloudConfigs
        {
            public bool newAccount;
            public bool saveProgress;
            public string accountName;
            public ITimeService timeService;
            public ServerObjectsVersion versions;
            public bool disableStartupMessages;
            public bool verifyDeterminism;
        }
        
        /// <summary>
        /// Stored beside each object. UpdateOrder counts applied updates, and owner holds the
        /// owning user's UniqueId once the object is claimed.
        /// </summary>
        public class SOMeta
        {
            public ulong UpdateOrder;
            public string owner;
        }

        public class SavedSO
        {
            public byte[] meta;
            public byte[] so;
        }

        /// <summary>
        /// The constructor replaces this with Platform.Instance.SyncerDebugLevel. Above 0,
        /// authentication failures are logged.
        /// </summary>
        private int logLevel
            = 1;

        /// <summary>
        /// Holds every live instance so StopAll can reach them; Cleanup removes an instance.
        /// </summary>
        private static HashSet<MockCloud> allMockClouds
            = new HashSet<MockCloud>();

        public static void StopAll()
        {
            // The loop runs over a copy because Cleanup removes each cloud from allMockClouds,
            // which would break an enumeration of the set itself.
            foreach (MockCloud cloud in new List<MockCloud>(allMockClouds))
            {
                cloud.Cleanup();
            }
        }

        public static MockCloud CreateDefault(ITimeService timeService, ServerObjectsVersion newVersions, bool verifyDeterminism)
        {
            // A shut-down default instance is replaced. A live one is returned even when
            // timeService, newVersions or verifyDeterminism differ from the values it was built
            // with.
            if (defaultInstance != null && !defaultInstance.isShutDown)
            {
                return defaultInstance;
            }
            var newAccount = LORVIBEXPlayerSettings.newAccount;
            var saveProgress = LORVIBEXPlayerSettings.saveProgress;
            var accountName = LORVIBEXPlayerSettings.accountName;
            defaultInstance = new MockCloud(new MockCloudConfigs
            {
                newAccount = newAccount,
                saveProgress = saveProgress,
                accountName = accountName,
                timeService = timeService,
                versions = newVersions,
                disableStartupMessages = false,
                verifyDeterminism = verifyDeterminism
            });
            return defaultInstance;
        }

        public MockCloud(MockCloudConfigs configs)
        {
            logger = Platform.Instance.logger;
            this.configs = configs;
            logLevel = Platform.Instance.SyncerDebugLevel;
            allMockClouds.Add(this);
            // Start is async void, so the constructor can return before startup completes; work
            // queued in the meantime waits on startupCompletion.
            this.Start();
        }
        
        /// <summary>
        /// One entry in an object's update queue, holding what UpdateSo needs to apply the update
        /// and answer the sender.
        /// </summary>
        private class QueuedObjectUpdate
        {
            public UpdateObj update;
            public string sourceId;
            public ushort queuedRequestId;
            public bool isSessionUpdate;
        }

        /// <summary>
        /// Working copy of a loaded object that keeps only serialized bytes. Deserialize builds a
        /// fresh instance on each call, so changes to a returned instance do not reach the cache
        /// until serializedBytes is replaced.
        /// </summary>
        private class CachedServerObject
        {
            public SOID id;
            public byte[] serializedBytes;
            public IGPFLogger logger;
            public ulong updateOrder;
            public Queue<QueuedObjectUpdate> updateQueue
                = new Queue<QueuedObjectUpdate>();
            private ServerObjInfo info;

            public CachedServerObject(SOID id, ulong updateOrder, IGPFLogger logger)
            {
                this.id = id;
                this.updateOrder = updateOrder;
                this.logger = logger;
                // The registry info is looked up once per entry and reused by every Deserialize.
                info = Registry.GetInfo(id);
            }

            public ServerObject Deserialize()
            {
                var so = ServerObject.Deserialize(serializedBytes, info, logger);
                // UpdateOrder and the id are set from this entry after deserializing, so the
                // instance always reports the cache's values.
                so.UpdateOrder = updateOrder;
                ServerObject.SetID(so, id);
                return so;
            }
        }

        /// <summary>
        /// A payload held back until all listeners have been scanned.
        /// </summary>
        private class PendingSend
        {
            public WebSocketMessageEventHandler handler;
            public byte[] payload;
        }

        /// <summary>
        /// Objects in play, kept serialized and filled on demand by SetupServerObject.
        /// </summary>
        private Dictionary<SOID, CachedServerObject> savedServerObjects
            = new Dictionary<SOID, CachedServerObject>();

        /// <summary>
        /// SOMeta for each object in play. SaveServerObjectToStorage reads the entry for its id, so
        /// that entry must exist before the call.
        /// </summary>
        private Dictionary<SOID, SOMeta> savedSOsOwners
            = new Dictionary<SOID, SOMeta>();

        /// <summary>
        /// Socket handlers bound to each object. UpdateSo removes handlers whose socket is no
        /// longer open.
        /// </summary>
        private Dictionary<SOID, List<WebSocketMessageEventHandler>> serverObserversListeners
            = new Dictionary<SOID, List<WebSocketMessageEventHandler>>();

        private Dictionary<MockWebSocket, ClientSession> clientSessions
            = new Dictionary<MockWebSocket, ClientSession>();


        /// <summary>
        /// The order of steps matters: the environment and auth libraries are set before saved
        /// progress loads, hook input objects are loaded before startup messages are queued, and
        /// startupCompletion is set last to release the waiting outcomes.
        /// </summary>
        private async void Start()
        {
            try
            {
                // Milliseconds since the Unix epoch by the local clock, appended to a string-table
                // prefix. Cleanup saves the trace to this path.
                logPath
                    = StringTable.GetString343() + DateTime.Now.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds.ToString();
                tracer
                    = new ServerObjectTracer(configs.timeService);
                Registry.Initialize(logger, null);
                MockCloud.AddAuthServerLibs(logger);
                var envVars = Platform.Instance.Simulation_envVars;
                var env = new Dictionary<string, string>();
                // Defaults go in first, and simulation variables are added only for keys not yet
                // present. So neither a default nor the fixed entry added next can be overridden
                // from Platform.Instance.Simulation_envVars.
                foreach (var kp in ServerEnv.DefaultVars)
                {
                    env.Add(kp.Key, kp.Value);
                }
                env.Add(StringTable.GetString344(), StringTable.GetString345());
                foreach (var kv in envVars)
                {
                    if (!env.ContainsKey(kv.Item1))
                    {
                        env.Add(kv.Item1, kv.Item2);
                    }
                }
                ServerEnv.SetVariables(env);
                // Saved progress loads only in the editor and only when not starting a new
                // account; otherwise savedSOs starts empty.
                if (Platform.Instance.isEditor && !configs.newAccount)
                {
                    LoadProgressFromDisk();
                }

                // run hooks that need to be run at start
                await RunHooks();
                // if need to deliver startup messages on start
                if (!configs.disableStartupMessages)
                {
                    // generate outcomes
                    DeliverStartupMessages(configs.timeService);
                }
                startupCompletion.SetResult(true);
            }
            catch (Exception e)
            {
                // A failed start cancels startupCompletion, so outcomes waiting on it in
                // EnqueueOutcome never run.
                Platform.Instance.logger.Exception(e);
                startupCompletion.SetCanceled();
                return;
            }
        }
        private async Task RunHooks()
        {
            // Each load finishes synchronously and returns a completed task, so WhenAll only joins
            // tasks that are already done.
            var tasks = new List<Task>();
            foreach (var id in Registry.GetHookInputSoids())
            {
                tasks.Add(LoadHookInputServerObjects(id));
            }
            await Task.WhenAll(tasks);
        }

        private Task LoadHookInputServerObjects(SOID soid)
        {
            // SetupServerObject loads the object from savedSOs or creates a fresh one, and
            // HookInputSOs then gets its own deserialized copy.
            SetupServerObject(soid);
            HookInputSOs.SetSO(soid, savedServerObjects[soid].Deserialize());
            return Task.CompletedTask;
        }

        static void AddAuthServerLibs(IGPFLogger logger)
        {
            var config = new AuthServerConfigs
            {
                allowedAuthServerIds = Registry.GetAllAuthServerIds()
            };
            // Every assembly loaded at this moment is passed to Auth.Initialize, together with the
            // allowed auth server ids from Registry.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Auth.Initialize(asm, config, logger);
            }
        }

        public void Connect(MockWebSocket socket)
        {
            // Dictionary.Add throws if the same socket connects twice without a Disconnect in
            // between.
            clientSessions.Add(socket, new ClientSession());
            socket.SendOpen();
        }

        public void Disconnect(MockWebSocket socket)
        {
            // The socket's bindings in serverObserversListeners stay in place; UpdateSo drops them
            // once the socket is no longer open.
            clientSessions.Remove(socket);
        }

        /// <summary>
        /// Writes both the object bytes and its metadata into savedSOs. The SOMeta comes from
        /// savedSOsOwners, gets updateOrder and is serialized again, so the stored owner is
        /// whatever savedSOsOwners holds at that moment.
        /// </summary>
        private void SaveServerObjectToStorage(byte[] soBytes, SOID id, ulong updateOrder)
        {
            if (!savedSOs.ContainsKey(id))
            {
                savedSOs[id] = new SavedSO();
            }
            savedSOs[id].so = soBytes;
            var meta = savedSOsOwners[id];
            meta.UpdateOrder = updateOrder;
            var metaBytes = MessagePackUtil.MessagePackSerialize(meta);
            savedSOs[id].meta = metaBytes;
        }

        /// <summary>
        /// Reverses SaveServerObjectToStorage: the object bytes and SOMeta are read back
        /// separately, and the stored order is put onto the object.
        /// </summary>
        private ServerObject GetSaveSO(SOID id, out SOMeta soMeta)
        {
            var serverObjectBytes = savedSOs[id].so;
            var soInfo = Registry.GetInfo(id);
            var so = ServerObject.Deserialize(serverObjectBytes, soInfo, logger);

            var metaBytes = savedSOs[id].meta;
            soMeta = MessagePackUtil.MessagePackDeserialize<SOMeta>(metaBytes);
            so.UpdateOrder = soMeta.UpdateOrder;
            return so;
        }

        // DONT DELETE - facility for tests - returns the stream of a file in the CloudMock (for tests)
        public async static Task<byte[]> getFileBytes(string fullFilePath)
        {
            // try on a loop until the server has saved it (happens asynchronously)
            byte[] sentSoByteArray = null;
            // Only the IOException whose HResult is tested below leads to a retry. Any other
            // IOException is logged and ends the loop, and exceptions of other types propagate to
            // the caller.
            while (sentSoByteArray == null)
            {
                try
                {
                    using (Stream source = File.Open(fullFilePath, FileMode.Open))
                    {
                        sentSoByteArray = new byte[source.Length];

                        var byteArrayData = await source.ReadAsync(sentSoByteArray, 0, (int)source.Length);
                    }
                }
                catch (IOException e)
                {
                    if ((e.HResult != -2147024864))
                    { // if caused by something different than opening file being used
                        Platform.Instance.logger.Error(string.Format(StringTable.GetString351(), e));
                        break;
                    }
                    await Task.Delay(100); // try again to load the file after 0.1 seconds, in case the file is being written to de disk
                }
            }
            return sentSoByteArray;
        }


        private void DeliverStartupMessages(ITimeService timeService)
        {
            // Each startup object's outcomes are queued with STARTUP as their source. They still
            // wait for startupCompletion in EnqueueOutcome, which Start sets right after this
            // returns.
            var startupObjects = Registry.GetStartupObjects(timeService);
            foreach (var so in startupObjects)
            {
                var outcomes = Startup.GetOutcomes(so);
                this.GenerateOutcomes(outcomes, MessageDest.CreateFromSTARTUP());
            }
        }

        /// <summary>
        /// Creates info.LatestType through its parameterless constructor and runs Init with the
        /// configured time service. Failures in either step are logged and rethrown.
        /// </summary>
        private ServerObject CreateServerObjectInstance(ServerObjInfo info)
        {
            ServerObject so;
            try
            {
                so = Activator.CreateInstance(info.LatestType) as ServerObject;
            }
            catch (Exception e)
            {
                Platform.Instance.logger.Exception(e);
                throw e;
            }
            try
            {
                so.Init(new InitContext
                {
                    timeService = configs.timeService
                });
            }
            catch (Exception e1)
            {
                Platform.Instance.logger.Exception(e1);
                throw e1;
            }
            return so;
        }
        
        private void SetupServerObject(SOID soid)
        {
            // Loads the object from savedSOs when it is there, or makes a new one with a blank
            // SOMeta (order 0, no owner). Either way it is serialized into a fresh
            // CachedServerObject that replaces any entry for soid, and its SOMeta becomes the
            // owner record.
            var info = Registry.GetInfo(soid);
            SOMeta someta;
            ServerObject so;
            if (savedSOs.ContainsKey(soid))
            {
                so = GetSaveSO(soid, out someta);
            }
            else
            {
                so = CreateServerObjectInstance(info);
                someta = new SOMeta();
            }
            // SetID runs before the cache entry is built, because the entry takes its id from
            // so.Id.
            ServerObject.SetID(so, soid);
            var cached = new CachedServerObject(so.Id, someta.UpdateOrder, logger);
            var bytes = ServerObject.Serialize(so, info);
            cached.serializedBytes = bytes;
            savedServerObjects[soid] = cached;
            savedSOsOwners[soid] = someta;
        }
        
        private string getLoginFilePath()
        {
            // The account name sits between two string-table parts, so each account has its own
            // progress file.
            return StringTable.GetString195() + configs.accountName + StringTable.GetString196();
        }

        private CachedServerObject GetSaveServerObject(SOID soid)
        {
            // Loads on first use, and later calls return the same entry, so every update to an id
            // goes through one queue.
            if (!savedServerObjects.ContainsKey(soid))
            {
                this.SetupServerObject(soid);
            }
            return savedServerObjects[soid];
        }
        
        public async void ReceiveBytes(MockWebSocket webSocket, byte[] message)
        {
            // ReceiveBytes is async void: it returns to the socket at its first await, and
            // exceptions inside the try reach the client through DealWithServerSideException.
            var command = UpCommand.CreateFromBytes(message);
            try
            {
                if (!ValidCommunication(webSocket, command))
                {
                    return;
                }
                switch (command.Type)
                {
                    case UpCommandType.Update:
                        var update = command.Msg as UpdateUpMsg;
                        // Client updates get a 50 ms delay and SyncerOther as their source;
                        // ProcessUpdate validates and queues them.
                        this.ProcessUpdate(webSocket, update.Id, MessageDest.CreateFromSyncerOther(), update.Value, TimeSpan.FromMilliseconds(50), command.Type);
                        break;
                    case UpCommandType.Fast_Update:
                        // Alias commands are refused when aliases are off, because binds fill the
                        // alias table only when showAliases is set.
                        if (!showAliases)
                            throw new Exception(StringTable.GetString346());
                        var aliasUpdate = command.Msg as FastUpdateUpMsg;
                        // The alias is resolved in this socket's own table, so the same alias
                        // number can mean different objects on different sockets.
                        var aliasSoid = clientSessions[webSocket].soidAliases.GetSOID(aliasUpdate.alias);
                        this.ProcessUpdate(webSocket, aliasSoid, MessageDest.CreateFromSyncerOther(), aliasUpdate.Value, TimeSpan.FromMilliseconds(50), command.Type);
                        break;
                    case UpCommandType.Session_Update:
                        var sessionMsg = command.Msg as SessionUpdateUpMsg;
                        // Session updates carry a request id, so the Session_Update or
                        // Session_Error reply can be matched to the request.
                        this.ProcessUpdate(webSocket, sessionMsg.Id, MessageDest.CreateFromSyncerOther(), sessionMsg.Value, TimeSpan.FromMilliseconds(50), command.Type, sessionMsg.RequestId, true);
                        break;
                    case UpCommandType.Bind:
                        var bind = command.Msg as BindUpMsg;
                        this.BindToServerObject(webSocket, bind.Id, bind.updateOrder);
                        break;
                    case UpCommandType.Server_exception_type:
                        Utility.ThrowExceptionsByName((command.Msg as ExceptionUpMsg).ExceptionName);
                        break;
                    case UpCommandType.Unsubscribe_route_key:
                        var unsubscribeMsg = command.Msg as UnsubscribeUpMsg;
                        this.UnbindFromServerObject(webSocket, unsubscribeMsg.Id);
                        // The alias is dropped after unbinding, so an alias sent later for this
                        // object no longer resolves on this socket.
                        if (showAliases)
                            clientSessions[webSocket].soidAliases.Remove(unsubscribeMsg.Id);
                        break;
                    case UpCommandType.Auth:
                        var authMsg = command.Msg as AuthUpMsg;
                        Authenticate(webSocket, authMsg.Token);
                        break;
                    case UpCommandType.Version:
                        var versionMsg = command.Msg as VersionUpMsg;
                        CheckVersion(webSocket, versionMsg.VersionJson);
                        break;
                    default:
                        {
                            var errorMessage = StringTable.GetString347();
                            // Unknown command types get an error reply after a simulated 250 ms
                            // delay.
                            await configs.timeService.Delay(250);
                            webSocket.SendError(errorMessage);
                            Platform.Instance.logger.Error(string.Format(StringTable.GetString348(), command.Type));
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                DealWithServerSideException(e, webSocket);
            }
        }

        private bool ValidCommunication(MockWebSocket webSocket, UpCommand command)
        {
            // Every command passes this gate. An unknown socket is only logged, and a socket whose
            // version has not matched may send only Version; any other command gets a
            // Server_exception and is dropped. versionMatches starts false, so Version must be the
            // first command that is accepted.
            if (clientSessions.ContainsKey(webSocket))
            {
                if (!clientSessions[webSocket].versionMatches && command.Type != UpCommandType.Version)
                {
                    var exceptionMessage = new ExceptionAtServerSideDownMsg
                    {
                        message = StringTable.GetString197(),
                        Id = StringTable.GetString38(),
                        Path = StringTable.GetString38()
                    };
                    var msg = new DownCommand
                    {
                        Type = DownCommandType.Server_exception,
                        Msg = exceptionMessage
                    };
                    SendDownCommand(msg, webSocket.SendMessageToClient);
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                Platform.Instance.logger.Error(StringTable.GetString198());
                return false;
            }
        }

        private void DealWithServerSideException(Exception e, MockWebSocket webSocket)
        {
            // Sends the exception's message, type name and stack trace as a Server_exception. A
            // failure while sending is logged rather than thrown, so the caller's flow continues.
            try
            {
                var exceptionMessage = new ExceptionAtServerSideDownMsg
                {
                    message = e.Message,
                    Id = e.GetType().ToString(),
                    Path = e.StackTrace
                };
                var msg = new DownCommand
                {
                    Type = DownCommandType.Server_exception,
                    Msg = exceptionMessage
                };
                SendDownCommand(msg, webSocket.SendMessageToClient);
            }
            catch (Exception e2)
            {
                Platform.Instance.logger.Exception(e2);
            }
        }

        public void ReceiveText(MockWebSocket webSocket, string message)
        {
            // Text frames are the Base64 form of the bytes that ReceiveBytes takes. Invalid Base64
            // throws FormatException here, before any reply to the client.
            var data = Convert.FromBase64String(message);
            ReceiveBytes(webSocket, data);
        }

        private void UnbindFromServerObject(MockWebSocket webSocket, SOID id = null)
        {
            // Removes the socket's handler from the object's listener list and then confirms with
            // an Unsubscribe command. The list for id exists only once the object has been bound
            // at least once.
            serverObserversListeners[id].Remove(webSocket.SendMessageToClient);
            var unsubMsg = new UnsubDownMsg
            {
                Id = id
            };
            var command = new DownCommand
            {
                Type = DownCommandType.Unsubscribe,
                Msg = unsubMsg
            };
            SendDownCommand(command, webSocket.SendMessageToClient);
        }

        private void BindToServerObject(MockWebSocket webSocket, SOID id, ulong updateOrder)
        //1) should load and parse SO, and return to websocket
        {
            // Errors while building the sync message reach the client as a Server_exception
            // instead of a Bind reply.
            try
            {
                var downCommand = new DownCommand
                {
                    Type = DownCommandType.Bind,
                    Msg = GetSyncDownMessage(webSocket, id, updateOrder)
                };
                SendDownCommand(downCommand, webSocket.SendMessageToClient);
            }
            catch (Exception ex)
            {
                DealWithServerSideException(ex, webSocket);
            }
        }

        private SyncDownMsg GetSyncDownMessage(MockWebSocket webSocket, SOID id, ulong updateOrder)
        {
            // The checks run in order: id length, syncability, access. The first failure returns
            // the message with its reason and success still false. Only after all of them pass is
            // the object loaded, the socket added as a listener and the object stored.
            ushort alias = 0;
            var bindDown = new SyncDownMsg
            {
                Id = id,
                message = StringTable.GetString38(),
                alias = alias
            };

            if (id.Length > BaseSOID.MaxDirectIDLength)
            {
                bindDown.message = BaseSOID.MaxErrorMessage;
                return bindDown;
            }
            if (!Registry.GetInfo(id).isSyncable)
            {
                bindDown.message = string.Format(StringTable.GetString199(), id);
                return bindDown;
            }
            var accessInfo = CheckAccess(webSocket, id);
            if (!accessInfo.success)
            {
                bindDown.message = accessInfo.errorMessage;
                return bindDown;
            }

            var cachedSo = GetSaveServerObject(id);

            if (!serverObserversListeners.ContainsKey(id))
                serverObserversListeners[id] = new List<WebSocketMessageEventHandler>();
            serverObserversListeners[id].Add(webSocket.SendMessageToClient);

            // The object is stored on every successful bind, so a bind alone creates its savedSOs
            // entry, and a Download by Path can find it.
            SaveServerObjectToStorage(cachedSo.serializedBytes, cachedSo.id, cachedSo.updateOrder);

            // Data is sent only when the client has none (order 0) or a different order. For
            // example, client order 5 with cached order 5 gives a Bind without data, while 4
            // against 5 sends the data.
            if (updateOrder == 0 || updateOrder != cachedSo.updateOrder)
            {
                // Above 16384 bytes the client gets Path instead of the bytes and fetches them
                // with Download.
                if (cachedSo.serializedBytes.Length > MAX_INLINE_SIZE)
                {
                    bindDown.Path = id.ToString();
                }
                else
                {
                    bindDown.inlineData = cachedSo.serializedBytes;
                }
            }

            bindDown.Order = cachedSo.updateOrder;
            bindDown.success = true;
            if (showAliases)
            {
                // Upsert returns the id's alias in this socket's table, and that alias is sent
                // with the Bind.
                alias = clientSessions[webSocket].soidAliases.Upsert(id);
                bindDown.alias = alias;
            }
            return bindDown;
        }

        private void ProcessUpdate(MockWebSocket webSocket, SOID id, MessageDest source, byte[] value, TimeSpan waitFor, UpCommandType upCommandType, ushort requestId = 0, bool isSessionUpdate = false)
        //1) should load and parse SO, and send message to class
        {
            // Rejects an over-long id, an invalid message or denied access with an error reply
            // shaped by SendUpdateError. Otherwise it wraps the bytes as an outcome aimed at id,
            // tagged with the sender socket, delay and request id, and queues it. Nothing is
            // applied here; the update runs later from EnqueueOutcome.
            var errorUpdate = new UpdateDownMsg
            {
                Id = id,
                Value = value,
                Source = StringTable.GetString102()
            };

            if (id.Length > BaseSOID.MaxDirectIDLength)
            {
                errorUpdate.message = BaseSOID.MaxErrorMessage;
                SendUpdateError(webSocket, errorUpdate, upCommandType, requestId);
                return;
            }

            if (!ValidDataForType(id, value, source, upCommandType, out string message))
            {
                errorUpdate.message = message;
                SendUpdateError(webSocket, errorUpdate, upCommandType, requestId);
            }
            else
            {
                var accessInfo = CheckAccess(webSocket, id);
                if (!accessInfo.success)
                {
                    errorUpdate.message = accessInfo.errorMessage;
                    SendUpdateError(webSocket, errorUpdate, upCommandType, requestId);
                    return;
                }
                var queueItem = new PendingOutcome
                {
                    outcome = new Outcome()
                    {
                        target = MessageDest.CreateFromSOID(id),
                        value = value
                    },
                    source = source,
                    senderId = webSocket.Id,
                    delay = waitFor,
                    requestId = requestId,
                    isSessionUpdate = isSessionUpdate
                };
                EnqueueOutcome(queueItem);
            }
        }


        private void SendUpdateError(MockWebSocket webSocket, UpdateDownMsg errorMsg, UpCommandType upCommandType, ushort requestId)
        {
            // Session updates get a Session_Error with only the request id and the text; other
            // updates get an Update command that carries the error message.
            var command = new DownCommand
            {
                Type = DownCommandType.Update,
                Msg = errorMsg
            };
            if (upCommandType == UpCommandType.Session_Update)
            {
                command.Type = DownCommandType.Session_Error;
                var sessionError = new SessionErrorDownMsg
                {
                    RequestId = requestId,
                    message = errorMsg.message
                };
                command.Msg = sessionError;
            }
            SendDownCommand(command, webSocket.SendMessageToClient);
        }

        private bool ValidDataForType(SOID id, byte[] value, MessageDest source, UpCommandType upCommandType, out string message)
        {
            // Client senders need the type to accept client messages, and every message needs a
            // handler on the type. A regular client update also needs a handler marked FromClient
            // on a syncable type, and a client session update needs one marked ClientSession.
            // Non-client sources need only the handler.
            var info = Registry.GetInfo(id);
            var isClient = source.IsClient;
            var isRegularUpdate = upCommandType == UpCommandType.Update || upCommandType == UpCommandType.Fast_Update;
            var isSessionUpdate = upCommandType == UpCommandType.Session_Update;
            if (isClient && !info.messageHandlerInfo.AcceptsClientMessage)
            {
                message = StringTable.GetString200() + info.LatestType.Name + StringTable.GetString201();
                return false;
            }
            // The bytes are decoded here only to find the handler; UpdateSo decodes them again
            // when the update runs.
            var soMessage = ServerObjectMessage.DeserializeFromBytes(value, source);
            var messageInfo = info.GetMessageHandlerInfo(soMessage);
            if (messageInfo != null)
            {
                if (isClient && isRegularUpdate)
                {
                    if (!messageInfo.FromClient || !info.isSyncable)
                    {
                        message = StringTable.GetString200() + info.LatestType.Name + StringTable.GetString202() + soMessage.GetType().Name + StringTable.GetString203();
                        return false;
                    }
                }
                if (isClient && isSessionUpdate && !messageInfo.ClientSession)
                {
                    message = StringTable.GetString200() + info.LatestType.Name + StringTable.GetString202() + soMessage.GetType().Name + StringTable.GetString204();
                    return false;
                }
            }
            else
            {
                message = StringTable.GetString200() + info.LatestType.Name + StringTable.GetString205() + soMessage.GetType().Name;
                return false;
            }
            message = StringTable.GetString38();
            return true;
        }

        private AccessResult CheckAccess(MockWebSocket webSocket, SOID id)
        {
            // Auth.PreAccess first says whether ownership matters and whether authentication can
            // be skipped. The owner is read before the no-auth shortcut, so a type that requires
            // an owner loads its object even when access is open. Otherwise Auth.HasAccess
            // decides, and when it reports takeServerObject the user becomes the owner in
            // savedSOsOwners; savedSOs picks this up the next time the object is stored.
            string ownerId = null;

            var preResult = Auth.PreAccess(id);
            if (preResult.requiresOwner)
            {
                // The owner comes from savedSOsOwners, which SetupServerObject fills, so the
                // object is loaded first if needed.
                if (!savedServerObjects.ContainsKey(id))
                {
                    SetupServerObject(id);
                }
                ownerId = savedSOsOwners[id].owner;
            }

            if (preResult.noAuthRequired)
            {
                return new AccessResult()
                {
                    success = true
                };
            }

            UserAuth user = null;
            if (clientSessions.ContainsKey(webSocket))
            {
                user = clientSessions[webSocket].userAuth;
            }

            var accessResult = Auth.HasAccess(user, id, ownerId);
            if (accessResult.takeServerObject)
            {
                savedSOsOwners[id].owner = user.UniqueId;
            }
            return accessResult;
        }

        private async void Authenticate(MockWebSocket webSocket, string token)
        {
            // Failures in Registry.OnAuth are caught (and logged when logLevel > 0) and reported
            // as an unsuccessful Auth. On success the user is stored on the session and claims any
            // unowned DELAYED_OWN objects this socket has already bound. The reply always waits
            // 100 ms of service time.
            UserAuth user = null;
            try
            {
                user = await Registry.OnAuth(token, configs.timeService.Now, logger);
            }
            catch (Exception e)
            {
                if (logLevel > 0)
                {
                    Platform.Instance.logger.Log(StringTable.GetString340() + e.Message);
                }
            }
            await configs.timeService.Delay(100);
            var success = user != null;
            var message = success ? StringTable.GetString341() : StringTable.GetString342();
            var authDown = new AuthDownMsg
            {
                success = success,
                message = message
            };
            if (success)
            {
                // clientSessions is indexed directly, so the socket must still be connected when
                // authentication finishes.
                clientSessions[webSocket].userAuth = user;
                AuthenticateAllSavedServerObjects(webSocket, user);
            }
            var msg = new DownCommand
            {
                Type = DownCommandType.Auth,
                Msg = authDown
            };
            SendDownCommand(msg, webSocket.SendMessageToClient);
        }

        private async void CheckVersion(MockWebSocket webSocket, string versionJson)
        {
            // Only the Library field is compared. The reply goes out before versionMatches is set,
            // and a socket that has already disconnected gets no session update.
            var clientVersions = JsonConvert.DeserializeObject<ServerObjectsVersion>(versionJson);
            var serverVersions = configs.versions;
            await configs.timeService.Delay(100);
            var success = clientVersions.Library == serverVersions.Library;
            var message = StringTable.GetString349();
            if (success)
            {
                message = StringTable.GetString350();
            }
            var versionDown = new VersionDownMsg
            {
                success = success,
                message = message
            };
            SendDownCommand(new DownCommand
            {
                Type = DownCommandType.Version,
                Msg = versionDown
            }, webSocket.SendMessageToClient);
            if (clientSessions.ContainsKey(webSocket))
            {
                clientSessions[webSocket].versionMatches = success;
            }
        }

        private void AuthenticateAllSavedServerObjects(MockWebSocket webSocket, UserAuth user)
        {
            // Walks every bound object and claims those this socket listens to that are
            // DELAYED_OWN and still have no owner.
            foreach (var kv in serverObserversListeners)
            {
                var id = kv.Key;

                // Delegate equality compares target and method, so Contains finds this socket's
                // own SendMessageToClient.
                if (kv.Value.Contains(webSocket.SendMessageToClient) && IsUnclaimedDelayedOwn(id))
                {
                    AuthenticateServerObject(id, user);
                }
            }
        }

        private bool IsUnclaimedDelayedOwn(SOID id)
        {
            var info = Registry.GetInfo(id);
            if (info.AuthType == SOAuth.DELAYED_OWN && string.IsNullOrWhiteSpace(savedSOsOwners[id].owner))
            {
                return true;
            }
            return false;
        }

        private void AuthenticateServerObject(SOID soid, UserAuth user)
        {
            // Writes the new owner and then stores the object, so savedSOs keeps the claim.
            savedSOsOwners[soid].owner = user.UniqueId;
            var so = savedServerObjects[soid];
            SaveServerObjectToStorage(so.serializedBytes, so.id, so.updateOrder);
        }

        private async void EnqueueOutcome(PendingOutcome queueItem)
        {
            // Waits for startup, then for outcome.delaySeconds plus the item's own delay on the
            // time service, and then runs ProcessNext. For example, a delaySeconds of 0.2 and a
            // client delay of 50 ms give 250 ms. A shutdown during the wait drops the item, and
            // items with different delays can finish in a different order than they were queued.
            if (startupCompletion.Task.Status != TaskStatus.RanToCompletion)
            {
                await startupCompletion.Task;
            }
            if (isShutDown) return;
            try
            {
                var totalDelay = TimeSpan.FromSeconds(queueItem.outcome.delaySeconds) + queueItem.delay;
                if (totalDelay.TotalMilliseconds <= 0)
                {
                    ProcessNext(queueItem, configs.timeService.Now);
                }
                else
                {
                    // The milliseconds are truncated to int, so any fraction of a millisecond is
                    // dropped.
                    await configs.timeService.Delay((int)totalDelay.TotalMilliseconds);
                    if (!isShutDown)
                    {
                        ProcessNext(queueItem, configs.timeService.Now);
                    }
                }
            }
            catch (Exception e)
            {
                Platform.Instance.logger.Exception(e);
            }
        }
        
        private void SendDownCommand(DownCommand command, WebSocketMessageEventHandler handler)
        {
            // Handler errors are logged, not thrown, so one failing socket does not stop the
            // caller.
            try
            {
                var bytes = command.ToBytes();
                handler(bytes);
            }
            catch (Exception e)
            {
                Platform.Instance.logger.Exception(e);
            }
        }


        public static bool AreSOsEqual(ServerObject so1, ServerObject so2)
        {
            // Two objects count as equal when their serialized bytes are identical; each side is
            // serialized with its own Registry info.
            var info = Registry.GetInfo(so1.Id);
            var bytes = ServerObject.Serialize(so1, info);

            var info2 = Registry.GetInfo(so2.Id);
            var bytes2 = ServerObject.Serialize(so2, info2);
            return bytes.SequenceEqual(bytes2);
        }
        public static bool AreSOsEqual(ServerObject so1, byte[] so2Bytes)
        {
            var info = Registry.GetInfo(so1.Id);
            var bytes = ServerObject.Serialize(so1, info);
            return bytes.SequenceEqual(so2Bytes);
        }
        public static bool AreSOsEqual(byte[] so1Bytes, ServerObject so2)
        {
            var info2 = Registry.GetInfo(so2.Id);
            var bytes2 = ServerObject.Serialize(so2, info2);
            return so1Bytes.SequenceEqual(bytes2);
        }

        public static bool AreSOsEqual(byte[] so1Bytes, byte[] so2Bytes)
        {
            return so1Bytes.SequenceEqual(so2Bytes);
        }

        public static void inspect(ServerObject obj)
        {
            foreach (var v in obj.GetType().GetFields(System.Reflection.BindingFlags.DeclaredOnly |
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))   // Used to inspect the values that compose an SO
            {

            }
        }

        /// <summary>
        /// Queues every outcome with the given source and reports whether a REST caller still waits
        /// for a default success reply. Once a REST-bound outcome is seen, isSenderRest becomes
        /// false, because that outcome will answer the caller through ProcessNext. If no outcome
        /// answers a REST sender, a successful update returns true, so UpdateSo sends a default
        /// RESTResponseMessage (200 OK), and a failed update answers with a 500 at once.
        /// </summary>
        private bool GenerateOutcomes(List<Outcome> outcomes, MessageDest source, bool isSenderRest = false, bool ok = true)
        {
            // fan out
            foreach (var outcome in outcomes)
            {
                var queueItem = new PendingOutcome()
                {
                    outcome = outcome,
                    source = source,
                };
                EnqueueOutcome(queueItem);
                if (outcome.target.IsRest)
                {
                    if (isSenderRest)
                    {
                        isSenderRest = false; // prevent REST from triggering REST again
                    }
                    else
                    {
                        // having a second REST message out will cause the REST sending socket to fail one time out of two, as the RESTWebSocket.Close() config forces the socket closing every REST response message
                        Platform.Instance.logger.Warning(StringTable.GetString206());
                    }
                }
            }

            if (isSenderRest)
            {
                if (ok) return true;
                restResponseSource.SetResult(new RESTResponseMessage()
                {
                    httpStatusCode = System.Net.HttpStatusCode.InternalServerError
                });
            }
            return false;
        }


        private async void ProcessUpdateQueue(CachedServerObject savedSo, UpdateObj update, string clientId, ushort requestId, bool isSessionUpdate) // inner function, only updates one SO at a time
        {
            // Serializes updates per object. The caller that finds the queue empty becomes the
            // runner and processes heads until the queue is empty, while callers arriving in the
            // meantime only enqueue. The head stays queued during UpdateSo, so Count stays above 0
            // and no second runner starts; it is dequeued only after it finishes or fails.
            var shouldCall = savedSo.updateQueue.Count == 0;
            savedSo.updateQueue.Enqueue(new QueuedObjectUpdate { update = update, sourceId = clientId, queuedRequestId = requestId, isSessionUpdate = isSessionUpdate });
            if (shouldCall)
            {
                do
                {
                    var head = savedSo.updateQueue.Peek();
                    try
                    {
                        await UpdateSo(savedSo, head.update, head.sourceId, head.queuedRequestId, head.isSessionUpdate);
                    }
                    catch (Exception e)
                    {
                        Platform.Instance.logger.Exception(e);
                        // A failing REST update still answers the REST caller with a 500;
                        // TrySetResult leaves an answer that is already set in place.
                        if (head.update.source.IsRest)
                            restResponseSource.TrySetResult(new RESTResponseMessage { httpStatusCode = System.Net.HttpStatusCode.InternalServerError });
                    }
                    savedSo.updateQueue.Dequeue();

                    // try again until no item is removed from the queue (every one has been processed)

                } while (savedSo.updateQueue.Count > 0);
            }
        }

        private async Task UpdateSo(CachedServerObject savedSo, UpdateObj update, string clientId, ushort requestId, bool isSessionUpdate)
        {
            // Hooks run on a fresh copy and must leave its state unchanged. Then the session
            // sender is answered, the update applied, the order advanced and the bytes cached,
            // hook inputs refreshed, the update optionally replayed, listeners notified, outcomes
            // queued, the object stored and REST answered.
            var info = Registry.GetInfo(savedSo.id);
            var so = savedSo.Deserialize();
            // soString is taken before the hooks run, so the error below shows the state from
            // before any change.
            var soString = so.ToString();
            var message = ServerObjectMessage.DeserializeFromBytes(update.value, update.source);
            var type = message.GetType();
            info.GetMessageHandlerInfo(message);
            try
            {
                var okFromHook = await Registry.RunMessageHooks(message, so, logger, configs.timeService);
                if (okFromHook)
                {
                    // A hook that reports true must not alter the object: the object's bytes are
                    // compared with the cached bytes, and any difference throws.
                    if (!AreSOsEqual(so, savedSo.serializedBytes))
                        throw new Exception(StringTable.GetString352() + type.Name +
                                           StringTable.GetString60() + soString +
                                           StringTable.GetString353() + so.GetType().Name);
                }
            }
            catch (Exception e)
            {
                // Only a RESTException found as the inner exception becomes the REST reply, built
                // from its Response fields, or a 500 when it has no Response.
                if (update.source.IsRest && (e.InnerException as RESTException) != null)
                {
                    RESTResponseMessage restResponse;
                    var restException = (RESTException)e.InnerException;
                    if (restException.Response == null)
                    {
                        restResponse = new RESTResponseMessage
                        {
                            httpStatusCode = System.Net.HttpStatusCode.InternalServerError
                        };
                    }
                    else
                    {
                        restResponse = new RESTResponseMessage()
                        {
                            Headers = restException.Response.Headers,
                            httpStatusCode = restException.Response.httpStatusCode,
                            Body = restException.Response.Body,
                            ContentType = restException.Response.ContentType,
                        };
                    }
                    restResponseSource.SetResult(restResponse);
                }
                else if (update.source.IsClient)
                {
                    // For session updates the client sender gets a Session_Error first, then a
                    // Server_exception built from the inner exception when there is one.
                    var webSocket = GetWebSocketById(clientId);
                    var exception = e.InnerException ?? e;
                    if (isSessionUpdate)
                    {
                        var sessionError = new SessionErrorDownMsg
                        {
                            RequestId = requestId,
                            message = StringTable.GetString354()
                        };
                        var command = new DownCommand
                        {
                            Type = DownCommandType.Session_Error,
                            Msg = sessionError
                        };
                        SendDownCommand(command, webSocket.SendMessageToClient);
                    }

                    DealWithServerSideException(exception, webSocket);
                }
                else
                {
                    // Errors from other sources rethrow to ProcessUpdateQueue, which logs them.
                    throw;
                }

                // After any hook failure the update is skipped: the order does not advance, and
                // nothing is stored or sent to listeners.
                return;
            }

            var messageBytes = ServerObjectMessage.SerializeToBytes(message);
            // The session sender gets the message bytes as a Session_Update before the update is
            // applied. Only the socket whose Id equals clientId receives it.
            if (isSessionUpdate)
            {
                foreach (var kv in clientSessions)
                {
                    var userWebsocket = kv.Key;
                    if (userWebsocket.Id == clientId)
                    {
                        var sessionUpdate = new SessionUpdateDownMsg
                        {
                            Value = messageBytes,
                            RequestId = requestId
                        };
                        var command = new DownCommand
                        {
                            Type = DownCommandType.Session_Update,
                            Msg = sessionUpdate
                        };
                        SendDownCommand(command, userWebsocket.SendMessageToClient);
                    }
                }
            }
            // The verification copy comes from the cache before the update changes anything, so
            // both runs start from the same state.
            var verificationSo = savedSo.Deserialize();

            // Syncer.SoEnv is static: it is set to CLOUD for the real run, VERIFICATION for the
            // replay and TASK after the replay.
            Syncer.SoEnv = Syncer.Env.CLOUD;
            var result = await ServerObject.UpdateAsync(so, message, logger);
            // Outcomes are read and cleared before serialization; they are queued later through
            // GenerateOutcomes.
            var outcomesInfo = ServerObject.GetOutcomes(so);
            ServerObject.ClearOutcomes(so);
            // Each applied update advances the order by one: a cached order of 7 becomes 8, and 8
            // goes to the object, the listeners and storage.
            savedSo.updateOrder += 1;
            so.UpdateOrder = savedSo.updateOrder;
            var soBytes = ServerObject.Serialize(so, info);
            savedSo.serializedBytes = soBytes;

            // Hook input objects get a fresh copy after every update, so later hooks see the new
            // state.
            if (HookInputSOs.inputSOids.Contains(savedSo.id))
            {
                HookInputSOs.SetSO(savedSo.id, savedSo.Deserialize());
            }
            // The replay runs only for message types that need verification and only when
            // verifyDeterminism is set. It decodes the message again from its bytes so the first
            // run's message instance is not reused, and a byte difference throws after the cache
            // already holds the new state.
            if (info.messageHandlerInfo.NeedsVerification(type) && configs.verifyDeterminism)
            {
                Syncer.SoEnv = Syncer.Env.VERIFICATION;
                var verificationMessage = ServerObjectMessage.DeserializeFromBytes(messageBytes, update.source);
                await ServerObject.UpdateAsync(verificationSo, verificationMessage, verificationLogger);
                // The replay copy's order is raised by one so the two objects are compared at the
                // same order.
                verificationSo.UpdateOrder++;
                Syncer.SoEnv = Syncer.Env.TASK;
                if (!AreSOsEqual(verificationSo, soBytes))
                {
                    throw new Exception(string.Format(StringTable.GetString355(),
                        message.GetType().Name, message, so.Id, so, verificationSo));
                }
            }

            // Listeners are scanned first and the sends are deferred, so handlers of closed
            // sockets can be removed and no send runs while the list is being enumerated.
            if (serverObserversListeners.ContainsKey(so.Id))
            {
                var deferredOutput = new List<PendingSend>();
                var oldHandlersFromDeadConnections = new List<WebSocketMessageEventHandler>();
                foreach (var handler in serverObserversListeners[so.Id])
                {
                    var listenerSocket = (handler.Target as MockWebSocket);
                    var alteredSource = update.source;
                    // The sender's own socket sees SyncerSelf as the source; every other listener
                    // sees the original source.
                    if (update.source.IsClient && listenerSocket.Id == clientId)
                        alteredSource = MessageDest.CreateFromSyncerSelf();

                    if (listenerSocket.State == WebSocketState.Open)
                    {
                        var aliases = clientSessions[listenerSocket].soidAliases;
                        // Types whose handler requires a full sync send the whole object bytes.
                        // Otherwise a listener holding an alias for the id gets the shorter
                        // Aliased_Update, and any other listener gets an Update with the full id
                        // and the message bytes.
                        if (info.messageHandlerInfo.GetFullSyncRequired(type))
                        {
                            var syncMsg = new UpdateWithSyncDownMsg
                            {
                                Id = so.Id,
                                Value = soBytes,
                                Source = MessageDest.SerializeToString(alteredSource),
                                Order = savedSo.updateOrder,
                                success = true
                            };
                            var syncCommand = new DownCommand
                            {
                                Type = DownCommandType.Update_With_Sync,
                                Msg = syncMsg
                            };

                            deferredOutput.Add(new PendingSend() { handler = handler, payload = syncCommand.ToBytes() });
                        }
                        else
                        {
                            if (aliases.ContainsSOID(so.Id))
                            {
                                var alias = aliases.GetAlias(so.Id);
                                var msg = new AliasedUpdateDownMsg
                                {
                                    alias = alias,
                                    Value = messageBytes,
                                    Source = MessageDest.SerializeToString(alteredSource),
                                    Order = savedSo.updateOrder
                                };
                                var aliasedCommand = new DownCommand
                                {
                                    Type = DownCommandType.Aliased_Update,
                                    Msg = msg
                                };
                                deferredOutput.Add(new PendingSend() { handler = handler, payload = aliasedCommand.ToBytes() });
                            }
                            else
                            {
                                var updateOut = new UpdateDownMsg
                                {
                                    Id = so.Id,
                                    Value = messageBytes,
                                    Source = MessageDest.SerializeToString(alteredSource),
                                    Order = savedSo.updateOrder,
                                    success = true
                                };
                                var updateCommand = new DownCommand
                                {
                                    Type = DownCommandType.Update,
                                    Msg = updateOut
                                };
                                deferredOutput.Add(new PendingSend() { handler = handler, payload = updateCommand.ToBytes() });
                            }
                        }
                    }
                    else
                    {
                        oldHandlersFromDeadConnections.Add(handler);
                    }
                }
                foreach (var handler in oldHandlersFromDeadConnections)
                {
                    serverObserversListeners[so.Id].Remove(handler);
                }
                foreach (var item in deferredOutput)
                {
                    item.handler(item.payload);
                }
            }

            // Outcomes are queued before the object is stored, and result.Success decides whether
            // a REST caller with no REST outcome gets the default reply or a 500.
            var hasOutcomesForRestAndOrOtherEntity = GenerateOutcomes(outcomesInfo, MessageDest.CreateFromSOID(so.Id), update.source.IsRest, result.Success);
            SaveServerObjectToStorage(soBytes, savedSo.id, savedSo.updateOrder);
            so.ToString();

            if (hasOutcomesForRestAndOrOtherEntity)
            {
                restResponseSource.SetResult(new RESTResponseMessage());
            }
        }

        private bool CompareByteArrays(byte[] a1, byte[] a2)
        {
            if (a1 == a2)
                return true;
            if (a1 == null || a2 == null)
                return false;
            if (a1.Length != a2.Length)
                return false;
            for (int i = 0; i < a1.Length; i++)
            {
                if (a1[i] != a2[i]) return false;
            }
            return true;
        }

        private void EnqueueUpdate(SOID id, UpdateObj update, string clientId, ushort requestId, bool isSessionUpdate)
        {
            // Sets the shared TimeService.Current to the configured service, loads the object if
            // needed, and records the state before the update in the tracer before passing the
            // update to the object's queue.
            TimeService.Current = configs.timeService;
            var savedSo = GetSaveServerObject(id);
            tracer.Add(savedSo.Deserialize(), update.order, update.source, update.value);
            ProcessUpdateQueue(savedSo, update, clientId, requestId, isSessionUpdate);
        }
        
        public void Cleanup()
        {
            // Marks the instance shut down so pending outcomes are dropped, saves progress in the
            // editor when configured, and writes the tracer's trace to logPath. CreateDefault
            // replaces this instance on its next call if it is the default one.
            if (allMockClouds.Contains(this))
                allMockClouds.Remove(this);
            isShutDown = true;
            if (Platform.Instance.isEditor && configs.saveProgress)
            {
                SaveProgressToDisk();
            }
            SaveTracesCommand.Save(tracer.GetDispatcherTraceString(), logPath);
        }
        
        private void SaveProgressToDisk()
        {
            var fileName = getLoginFilePath();
            var directory = Path.GetDirectoryName(fileName);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // The old file is deleted before the new bytes are written.
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            var saveDataInBytes = SerializeToByteArray();
            File.WriteAllBytes(fileName, saveDataInBytes);
        }

        private void LoadProgressFromDisk()
        {
            var fileName = getLoginFilePath();
            var directory = Path.GetDirectoryName(fileName);
            // A missing folder or file leaves savedSOs as it is; a file that is present replaces
            // the whole dictionary.
            if (Directory.Exists(directory) && File.Exists(fileName))
            {
                var fileData = File.ReadAllBytes(fileName);
                DeserializeFromByteArray(fileData);
            }
        }

        //Serialize to byte array
        private byte[] SerializeToByteArray()
        {
            // The whole savedSOs dictionary is packed with MessagePack, the same format that
            // DeserializeFromByteArray unpacks.
            using (var stream = new MemoryStream())
            {
                MessagePackSerializer.Get<Dictionary<SOID, SavedSO>>().Pack(stream, savedSOs);
                stream.Position = 0;
                return stream.ToArray();
            }
        }

        //Deserialize from byte array
        private void DeserializeFromByteArray(byte[] saveDataInBytes)
        {
            using (Stream stream = new MemoryStream())
            {
                stream.Write(saveDataInBytes, 0, saveDataInBytes.Length);
                var coreSer = MessagePackSerializer.Get<Dictionary<SOID, SavedSO>>();
                stream.Position = 0;
                savedSOs = coreSer.Unpack(stream);
            }
        }

        private void ProcessNext(PendingOutcome queueItem, DateTime started)
        {
            // REST-targeted outcomes answer the pending REST call and go no further; a payload
            // that is not a RESTResponseMessage is logged and dropped. Any other outcome becomes
            // an UpdateObj whose order is one past the cached order, or 1 for an object not yet
            // loaded; a cached order of 3 gives 4.
            var outcome = queueItem.outcome;
            var source = queueItem.source;
            var clientId = queueItem.senderId;
            var soid = outcome.target.GetSOID();
            if (outcome.target.IsRest)
            {
                if (!(ServerObjectMessage.DeserializeFromBytes(queueItem.outcome.value) is RESTResponseMessage rest))
                {
                    Platform.Instance.logger.Warning(StringTable.GetString207());
                    return;
                }
                // TrySetResult keeps the first answer if the call was already answered, and ?.
                // covers the case where no REST call was ever started.
                restResponseSource?.TrySetResult(rest);
                return;
            }
            ulong selfOrder = savedServerObjects.ContainsKey(soid) ? savedServerObjects[soid].updateOrder + 1 : 1;
            EnqueueUpdate(soid, new UpdateObj
            {
                value = outcome.value,
                source = source,
                order = selfOrder,
            }
                , clientId, queueItem.requestId, queueItem.isSessionUpdate);
        }

        public void SaveServerObjectInStorage(ServerObject so)
        {
            // Stores an object given from outside with a fresh SOMeta that holds its order and no
            // owner, replacing any owner record for its id. savedServerObjects is not touched, so
            // a copy that is already loaded is not refreshed.
            var info = Registry.GetInfo(so.Id);
            var soBytes = ServerObject.Serialize(so, info);

            var soMeta = new SOMeta
            {
                UpdateOrder = so.UpdateOrder,
            };
            savedSOsOwners[so.Id] = soMeta;

            SaveServerObjectToStorage(soBytes, so.Id, so.UpdateOrder);
        }

        public async Task<RESTResponseMessage> SendRestAsync(RESTRequestMessage req)
        {
            // The validator may answer the request directly. Otherwise the request must pass the
            // same checks as a client update, and a request that fails them gets a 500 without
            // running anything. The hop limit is then reset, the request goes through ProcessNext,
            // and the call waits on restResponseSource for the answer.
            var validationResult = RequestValidator.Validate(req);
            if (validationResult.Handled)
            {
                return validationResult.Response;
            }
            var soid = validationResult.ObjectId;
            // These bytes are only checked. The request is serialized again below, after
            // remainingHops is set, and those bytes are the ones queued.
            var message = ServerObjectMessage.SerializeToBytes(req);
            string errorMessage;

            if (!ValidDataForType(soid, message, MessageDest.CreateFromREST(), UpCommandType.Update, out errorMessage))
            {
                return new RESTResponseMessage
                {
                    httpStatusCode = System.Net.HttpStatusCode.InternalServerError
                };
            }
            req.remainingHops = ServerObject.DefaultMaxHops;
            var queueItem = new PendingOutcome()
            {
                outcome = new Outcome()
                {
                    target = MessageDest.CreateFromSOID(soid),
                    value = ServerObjectMessage.SerializeToBytes(req)
                },
                source = MessageDest.CreateFromREST()
            };
            restResponseSource = new TaskCompletionSource<RESTResponseMessage>();
            // ProcessNext skips EnqueueOutcome, so a REST request neither waits for startup nor
            // takes any delay.
            ProcessNext(queueItem, configs.timeService.Now);
            await restResponseSource.Task;
            return restResponseSource.Task.Result;
        }

        public async Task<byte[]> Download(string path)
        {
            // Returns the stored bytes after a 50 ms service delay; path is a SOID string, as sent
            // in a Bind's Path. An id that was never stored throws KeyNotFoundException.
            await configs.timeService.Delay(50);
            return savedSOs[SOID.Parse(path)].so;
        }

        private MockWebSocket GetWebSocketById(string clientId)
        {
            // Linear search over the sessions; it returns null once the socket has disconnected.
            foreach (var kv in clientSessions)
            {
                if (kv.Key.Id == clientId) return kv.Key;
            }
            return null;
        }
    }
}
