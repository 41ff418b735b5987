/*
 * Keeps one websocket session to a server-object sync service and starts a new connection attempt
 * after each close until StopAsync is called. Binds, updates, session requests, version checks and
 * authentication all travel over it. RunConnectionLoop builds and connects a socket; OnOpened
 * sends the version and, on a match, re-authenticates, rebinds tracked objects and resends queued
 * session requests before it completes readySource. Outgoing messages go through SendMessageAsync,
 * which waits on openedSource or readySource and retries, with SendCommandAsync doing the actual
 * write; OnMessageReceived decodes incoming frames and hands them to the Syncer.
 * ResetConnectionState renews the completion sources on each close, and connectionAttempt tags
 * async work so results from an older connection are ignored.
 */
using App.Text;
using LORVIBEX;
using LORVIBEX.Exceptions;
using LORVIBEX.Networking;
using LORVIBEX.ServerObjects;
using LORVIBEX.Simulation;
using LORVIBEX.SyncerInternal;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Authentication;
using System.Threading.Tasks;

namespace App.Caching
{
    internal class SyncSession
    {
        /// <summary>
        /// Replaced on each attempt by ConnectSocketAsync, which detaches its handlers from the old
        /// socket first.
        /// </summary>
        private IWebSocket socket;
        /// <summary>
        /// Incremented at the start of each RunConnectionLoop; async code captures it and compares
        /// it afterwards to drop work that belongs to an earlier connection.
        /// </summary>
        private int connectionAttempt;
        /// <summary>
        /// Attempt number whose close OnSocketClosed has already handled; CloseSocketAsync compares
        /// against it so one close is not processed twice.
        /// </summary>
        private int handledCloseAttempt;
        private DateTime connectStartTime;
        /// <summary>
        /// Values above 1 turn on the trace logging throughout the class.
        /// </summary>
        private int debugLevel;
        /// <summary>
        /// Decides whether an open is reported to the syncer as OnConnected or OnReconnected.
        /// </summary>
        private bool hasConnectedBefore;
        /// <summary>
        /// Set only by StopAsync; after that a close fails the pending waits instead of
        /// reconnecting.
        /// </summary>
        private bool stopped;
        private Syncer syncer;
        /// <summary>
        /// Maps each SOID to the alias the server gave in its Bind reply; rebuilt empty on each
        /// open, so aliases from an old connection are not reused.
        /// </summary>
        private SOIDAliases aliases;
        /// <summary>
        /// Source alias to source name, learned from Update and Aliased_Update frames so FastUpdate
        /// frames, which carry only the alias, can be named.
        /// </summary>
        private Dictionary<ushort, string> sourceNames;
        /// <summary>
        /// Request id counter; as a ushort it wraps from 65535 back to 0.
        /// </summary>
        private ushort nextRequestId;
        private ITimeService timeService;
        private MockCloud mockCloud;
        /// <summary>
        /// Its ConnectionState decides whether RunConnectionLoop connects, and its pause state
        /// suppresses OnReconnecting.
        /// </summary>
        private ConnectionMonitor monitor;
        /// <summary>
        /// Simulated fault armed by InjectDisruptionAsync and acted on by the next
        /// SendCommandAsync.
        /// </summary>
        private DisruptionState disruptionState;
        private UpCommandType disruptionCommandType;
        private IAuthClient authClient;
        /// <summary>
        /// True from the token request until the Auth reply or a close; it keeps a second
        /// AuthenticateAsync from sending a token at the same time.
        /// </summary>
        private bool authInProgress;
        private Syncer.AuthState authState;
        private ServerObjectsVersion version;
        /// <summary>
        /// Lets OnOpened reuse a version send that is still running instead of starting another.
        /// </summary>
        private Task versionTask;
        private IUriProvider uriProvider;
        private bool useSimulation;

        public Syncer.AuthState CurrentAuth
        {
            get
            {
                return authState;
            }
            private set
            {
                // The syncer is told only when the value actually changes, so assigning the same
                // state again is silent.
                Syncer.AuthState previous = authState;
                authState = value;
                if (previous != value)
                {
                    syncer?.SetAuthState(value);
                }
            }
        }

        /// <summary>
        /// Session requests sent on the current connection, keyed by request id until a
        /// Session_Update or Session_Error reply removes them.
        /// </summary>
        private Dictionary<ushort, PendingSessionRequest> pendingRequests = new Dictionary<ushort, PendingSessionRequest>();
        /// <summary>
        /// Requests carried over from a closed connection; SendQueuedRequests resends them under
        /// new ids once the next connection's version matches.
        /// </summary>
        private List<PendingSessionRequest> queuedRequests = new List<PendingSessionRequest>();
        /// <summary>
        /// Completes when the socket opens; only Version messages wait on it.
        /// </summary>
        private TaskCompletionSource<bool> openedSource = new TaskCompletionSource<bool>();
        /// <summary>
        /// Result is true when the server accepted the version and false on a mismatch.
        /// </summary>
        private TaskCompletionSource<bool> versionSource = new TaskCompletionSource<bool>();
        /// <summary>
        /// Gate for every message other than Version; OnOpened completes it after the version
        /// reply, on a mismatch too.
        /// </summary>
        private TaskCompletionSource<bool> readySource = new TaskCompletionSource<bool>();
        /// <summary>
        /// Objects the session should stay bound to; RebindAll sends a Bind for each after a
        /// reconnect.
        /// </summary>
        private HashSet<SOID> boundObjects = new HashSet<SOID>();
        /// <summary>
        /// Bind sends in flight, so a second bind for the same object awaits the first instead of
        /// sending again.
        /// </summary>
        private Dictionary<SOID, Task> bindTasks = new Dictionary<SOID, Task>();
        /// <summary>
        /// Objects whose rebind waits for a successful Auth reply.
        /// </summary>
        private HashSet<SOID> deferredBinds = new HashSet<SOID>();
        /// <summary>
        /// Per-object waits completed by the server's Bind reply; SendMessageAsync holds Update
        /// messages for that object until the wait completes.
        /// </summary>
        private Dictionary<SOID, TaskCompletionSource<bool>> bindAcks = new Dictionary<SOID, TaskCompletionSource<bool>>();
        /// <summary>
        /// Completed by a successful Auth reply, which releases BindDeferred; canceled and replaced
        /// by ResetDeferredBinds.
        /// </summary>
        private TaskCompletionSource<bool> deferredBindSource = new TaskCompletionSource<bool>();
        /// <summary>
        /// Result of the current authentication round: faulted on rejection, and canceled when the
        /// socket closes during authentication.
        /// </summary>
        private TaskCompletionSource<bool> authSource = new TaskCompletionSource<bool>();
        /// <summary>
        /// Completes on a successful Auth reply and is renewed after a close once completed.
        /// </summary>
        private TaskCompletionSource<bool> authorizedSource = new TaskCompletionSource<bool>();
        private IGPFLogger logger = Platform.Instance.logger;

        /// <summary>
        /// In simulation a default MockCloud is built when none is passed; a passed one is kept
        /// even without simulation, but only simulation creates a MockWebSocket.
        /// </summary>
        public SyncSession(ITimeService timeService, ServerObjectsVersion version, IUriProvider uriProvider, bool useSimulation, MockCloud mockCloud = null)
        {
            this.version = version;
            debugLevel = RuntimeSettings.SyncerDebugLevel;
            this.uriProvider = uriProvider;
            this.useSimulation = useSimulation;
            if (mockCloud == null && this.useSimulation)
            {
                this.mockCloud = MockCloud.CreateDefault(timeService, RuntimeSettings.DeployEnv.Versions, RuntimeSettings.DeployEnv.VerifyDeterminismInSimulation);
            }
            else
            {
                this.mockCloud = mockCloud;
            }
            this.timeService = timeService;
            monitor = new ConnectionMonitor(timeService);
        }

        internal void SetSyncHandler(Syncer handler)
        {
            syncer = handler;
        }

        /// <summary>
        /// Builds the socket for the next attempt without connecting it. An existing socket means
        /// an earlier attempt, so state is reset and its handlers are detached, and late events
        /// from it cannot reach this session. Simulation uses MockWebSocket; otherwise the URI
        /// scheme must equal one of two accepted strings, WebGL builds get a WebGLSocket and other
        /// platforms a WebSocket, with a pinned certificate policy only when pinning is enabled. A
        /// null URI, or a UriFormatException while building the socket, is logged and leaves socket
        /// null.
        /// </summary>
        private async Task ConnectSocketAsync()
        {
            if (socket != null)
            {
                ResetConnectionState();
                socket.OnOpen -= OnOpened;
                socket.OnError -= OnSocketError;
                socket.OnClose -= OnSocketClosed;
                socket.OnMessage -= OnMessageReceived;
                socket = null;
            }
            ConnectionInfo info = await uriProvider.GetConnectionInfo();
            Uri uri = info.Uri;
            LorvibexSslPinning pinning = info.SslPinning;
            if (useSimulation)
            {
                socket = new MockWebSocket(timeService, mockCloud);
            }
            if (socket == null)
            {
                if (uri == null)
                {
                    Platform.Instance.logger.Error(StringTable.GetString282());
                    return;
                }
                string scheme = uri.Scheme;
                if (scheme != StringTable.GetString283() && scheme != StringTable.GetString284())
                {
                    throw new Exception(StringTable.GetString285() + uri.Scheme);
                }
                try
                {
                    if (Platform.Instance.isUnityWebPlayer)
                    {
                        socket = new WebGLSocket(uri);
                    }
                    else
                    {
                        ICertificatePolicy policy = null;
                        if (pinning != null && pinning.UsePinning)
                        {
                            policy = new LorvibexPinnedCertificatePolicy(pinning);
                        }
                        socket = new WebSocket(uri, policy);
                    }
                }
                catch (UriFormatException)
                {
                    Platform.Instance.logger.Error(StringTable.GetString286() + uri);
                    return;
                }
            }
            // Handlers are attached only after the socket is chosen, so a socket from the
            // simulation branch and a platform socket are wired the same way.
            socket.OnOpen += OnOpened;
            socket.OnError += OnSocketError;
            socket.OnClose += OnSocketClosed;
            socket.OnMessage += OnMessageReceived;
        }

        public void Start()
        {
            RunConnectionLoop();
        }

        /// <summary>
        /// One connection attempt. It increments connectionAttempt, waits for the monitor, builds
        /// the socket, and connects only while the monitor state is Ready. Any other state is
        /// handled like an abnormal close, and OnSocketClosed then starts this loop again unless
        /// the session has stopped. A failing Connect is only logged.
        /// </summary>
        private async void RunConnectionLoop()
        {
            connectionAttempt++;
            await monitor.RunAsync();
            connectStartTime = timeService.Now;
            await ConnectSocketAsync();
            if (monitor.ConnectionState == SessionState.Ready)
            {
                try
                {
                    await socket.Connect();
                }
                catch (Exception ex)
                {
                    Platform.Instance.logger.Exception(ex);
                }
            }
            else
            {
                Platform.Instance.logger.Warning(StringTable.GetString281());
                OnSocketClosed(WebSocketCloseCode.Abnormal);
            }
        }

        /// <summary>
        /// Runs on each successful open. If StopAsync came first, the new socket is closed at once.
        /// Otherwise fresh alias tables are made, openedSource lets the Version message through,
        /// and the method waits for the version answer. It stops there if a reconnect happened
        /// during the wait or readySource is already complete. On a match it re-authenticates,
        /// rebinds and resends queued requests before readySource completes, so those sends are
        /// already waiting on that gate when it opens.
        /// </summary>
        private async void OnOpened()
        {
            if (stopped)
            {
                CloseSocketAsync(WebSocketCloseCode.Normal);
                return;
            }
            if (debugLevel > 1)
            {
                TimeSpan elapsed = timeService.Now.Subtract(connectStartTime);
                Platform.Instance.logger.Log(string.Format(StringTable.GetString310(), connectionAttempt, elapsed));
            }
            aliases = new SOIDAliases();
            // Source aliases 0 and 1 are preset to two fixed names; the rest are learned from
            // Update frames.
            sourceNames = new Dictionary<ushort, string>
            {
                [0] = StringTable.GetString102(),
                [1] = StringTable.GetString101()
            };
            openedSource.SetResult(true);
            if (versionTask == null || versionTask.IsCompleted)
            {
                versionTask = SendVersionAsync();
            }
            int attempt = connectionAttempt;
            bool versionMatches = await versionSource.Task;
            if (attempt != connectionAttempt || readySource.Task.IsCompleted)
            {
                return;
            }
            // Retries are reset only once the version reply has arrived on this same attempt.
            monitor.ResetRetries();
            if (versionMatches)
            {
                RetryAuthentication();
                RebindAll();
                SendQueuedRequests();
            }
            readySource.SetResult(true);
            if (hasConnectedBefore)
            {
                syncer?.OnReconnected();
            }
            else
            {
                hasConnectedBefore = true;
                syncer?.OnConnected();
            }
        }

        /// <summary>
        /// A socket error is handled as a normal close, so the reconnect path in OnSocketClosed
        /// runs.
        /// </summary>
        private void OnSocketError(string message)
        {
            Platform.Instance.logger.Warning(StringTable.GetString93() + message + StringTable.GetString94());
            CloseSocketAsync(WebSocketCloseCode.Normal);
        }

        /// <summary>
        /// Called on each close and before a socket is replaced. Requests still awaiting a reply
        /// move to the queue, because their ids mean nothing on a new connection. Completed sources
        /// are renewed and pending ones are kept, so code already waiting on them keeps waiting
        /// into the next connection. AUTHENTICATED drops back to AUTHENTICATING, the state
        /// RetryAuthentication looks for after the next open.
        /// </summary>
        private void ResetConnectionState()
        {
            queuedRequests.AddRange(pendingRequests.Values);
            pendingRequests.Clear();
            if (openedSource.Task.IsCompleted)
            {
                openedSource = new TaskCompletionSource<bool>();
            }
            if (versionSource.Task.IsCompleted)
            {
                versionSource = new TaskCompletionSource<bool>();
            }
            if (readySource.Task.IsCompleted)
            {
                readySource = new TaskCompletionSource<bool>();
            }
            if (authSource.Task.IsCompleted)
            {
                authSource = new TaskCompletionSource<bool>();
            }
            if (authorizedSource.Task.IsCompleted)
            {
                authorizedSource = new TaskCompletionSource<bool>();
            }
            authInProgress = false;
            if (CurrentAuth == Syncer.AuthState.AUTHENTICATED)
            {
                CurrentAuth = Syncer.AuthState.AUTHENTICATING;
            }
            syncer?.SetVersionState(Syncer.VersionState.UNKNOWN);
        }

        /// <summary>
        /// Marks this attempt's close as handled so CloseSocketAsync does not repeat it; an
        /// authentication round in flight is canceled because its reply cannot arrive on this
        /// socket.
        /// </summary>
        private void OnSocketClosed(WebSocketCloseCode closeCode)
        {
            handledCloseAttempt = connectionAttempt;
            if (authInProgress)
            {
                authSource.SetCanceled();
            }
            ResetConnectionState();
            // Unless stopped, every close leads straight into a new connection attempt; only after
            // StopAsync are the open, version, ready and session request waits failed.
            if (!stopped)
            {
                if (!monitor.IsPaused)
                {
                    syncer?.OnReconnecting();
                }
                RunConnectionLoop();
                return;
            }
            // Runs only after StopAsync: the gates that are still pending, and each queued session
            // request, including those just moved from pendingRequests, get a cancellation so
            // their awaiters end.
            string reason = StringTable.GetString95();
            if (!openedSource.Task.IsCompleted)
            {
                openedSource.SetException(new TaskCanceledException(reason));
            }
            if (!versionSource.Task.IsCompleted)
            {
                versionSource.SetException(new TaskCanceledException(reason));
            }
            if (!readySource.Task.IsCompleted)
            {
                readySource.SetException(new TaskCanceledException(reason));
            }
            foreach (PendingSessionRequest request in queuedRequests)
            {
                request.ResponseSource.TrySetException(new TaskCanceledException(reason));
            }
            syncer.OnClosed();
        }

        /// <summary>
        /// Decodes one frame and dispatches it by command type. It is async void because a Bind
        /// reply may await a download before it returns. Frames of an unknown type are reported to
        /// the syncer as a connection error and logged.
        /// </summary>
        private async void OnMessageReceived(byte[] bytes)
        {
            DownCommand command = DownCommand.CreateFromBytes(bytes);
            if (debugLevel > 1)
            {
                Platform.Instance.logger.Log(string.Format(StringTable.GetString298(), command.Type));
            }
            switch (command.Type)
            {
                case DownCommandType.Bind:
                {
                    SyncDownMsg msg = command.Msg as SyncDownMsg;
                    if (debugLevel > 1)
                    {
                        Platform.Instance.logger.Log(string.Format(StringTable.GetString299(), msg.Id, msg.alias));
                    }
                    // A refused bind drops the object from boundObjects, so RebindAll will not try
                    // it again, faults any update waiting on its ack, and passes the server's
                    // message to the syncer.
                    if (!msg.success)
                    {
                        if (boundObjects.Contains(msg.Id))
                        {
                            boundObjects.Remove(msg.Id);
                        }
                        if (bindAcks.ContainsKey(msg.Id))
                        {
                            bindAcks[msg.Id].SetException(new Exception(msg.message));
                            bindAcks.Remove(msg.Id);
                        }
                        syncer.HandleFieldUpdate(msg.Id, msg.message);
                        break;
                    }
                    // On success the alias is recorded first, so Fast_Update sends and FastUpdate
                    // frames can use it, and the ack is released before the object data is loaded.
                    aliases.Add(msg.Id, msg.alias);
                    if (bindAcks.ContainsKey(msg.Id))
                    {
                        bindAcks[msg.Id].SetResult(true);
                        bindAcks.Remove(msg.Id);
                    }
                    // The data comes inline, from a path (read from the mock cloud when the socket
                    // is a MockWebSocket, otherwise downloaded by the platform), or not at all, in
                    // which case only the revision is checked.
                    if (msg.inlineData != null)
                    {
                        ApplyInlineData(msg.inlineData, msg.Id, msg.Order);
                    }
                    else if (!string.IsNullOrEmpty(msg.Path))
                    {
                        if (socket is MockWebSocket)
                        {
                            await DownloadFromCloudAsync(msg.Path, msg.Id, msg.Order);
                        }
                        else
                        {
                            await DownloadObjectAsync(msg.Path, msg.Id, msg.Order);
                        }
                    }
                    else
                    {
                        CheckRevision(msg.Id, msg.Order);
                    }
                    break;
                }
                case DownCommandType.Server_exception:
                {
                    ExceptionAtServerSideDownMsg msg = command.Msg as ExceptionAtServerSideDownMsg;
                    Platform.Instance.logger.Error(StringTable.GetString300() + msg.Id + StringTable.GetString60() + msg.message + StringTable.GetString301() + msg.Path);
                    break;
                }
                case DownCommandType.Update:
                {
                    UpdateDownMsg msg = command.Msg as UpdateDownMsg;
                    // Remembers the name for this source alias so later FastUpdate frames can name
                    // their source.
                    sourceNames[msg.SourceAlias] = msg.Source;
                    if (debugLevel > 1)
                    {
                        Platform.Instance.logger.Log(string.Format(StringTable.GetString302(), new object[] { msg.Id, msg.Source, msg.success, msg.message }));
                    }
                    ReceivedUpdate update = new ReceivedUpdate
                    {
                        Id = msg.Id,
                        Order = msg.Order,
                        SerializedMessage = msg.Value,
                        Source = msg.Source,
                        SourceAlias = msg.SourceAlias,
                        success = msg.success,
                        message = msg.message
                    };
                    syncer.HandleReceivedUpdate(update);
                    break;
                }
                case DownCommandType.Aliased_Update:
                {
                    AliasedUpdateDownMsg msg = command.Msg as AliasedUpdateDownMsg;
                    sourceNames[msg.SourceAlias] = msg.Source;
                    // An unknown alias is logged and the update is still forwarded, with a null
                    // Id.
                    SOID id = null;
                    try
                    {
                        id = aliases.GetSOID(msg.alias);
                    }
                    catch (Exception)
                    {
                        Platform.Instance.logger.Error(string.Format(StringTable.GetString303(), msg.alias));
                    }
                    ReceivedUpdate update = new ReceivedUpdate
                    {
                        Id = id,
                        Order = msg.Order,
                        SerializedMessage = msg.Value,
                        Source = msg.Source,
                        success = true
                    };
                    syncer.HandleReceivedUpdate(update);
                    break;
                }
                case DownCommandType.FastUpdate:
                {
                    FastUpdateDownMsg msg = command.Msg as FastUpdateDownMsg;
                    SOID id = null;
                    // Falls back to a fixed source name when the source alias has not been seen on
                    // this connection.
                    string source = StringTable.GetString38();
                    try
                    {
                        id = aliases.GetSOID(msg.alias);
                    }
                    catch (Exception)
                    {
                        Platform.Instance.logger.Error(string.Format(StringTable.GetString303(), msg.alias));
                    }
                    if (sourceNames.ContainsKey(msg.SourceAlias))
                    {
                        source = sourceNames[msg.SourceAlias];
                    }
                    else
                    {
                        Platform.Instance.logger.Error(string.Format(StringTable.GetString304(), msg.SourceAlias));
                    }
                    ReceivedUpdate update = new ReceivedUpdate
                    {
                        Id = id,
                        Order = msg.Order,
                        SerializedMessage = msg.Value,
                        Source = source,
                        success = true
                    };
                    syncer.HandleReceivedUpdate(update);
                    break;
                }
                case DownCommandType.Update_With_Sync:
                {
                    UpdateWithSyncDownMsg msg = command.Msg as UpdateWithSyncDownMsg;
                    // Carries the state in SerializedState, where the other update kinds fill
                    // SerializedMessage.
                    ReceivedUpdate update = new ReceivedUpdate
                    {
                        Id = msg.Id,
                        SerializedState = msg.Value,
                        Order = msg.Order,
                        Source = msg.Source,
                        success = msg.success,
                        message = msg.message,
                        SourceAlias = msg.SourceAlias
                    };
                    syncer.HandleReceivedUpdate(update);
                    break;
                }
                case DownCommandType.Session_Update:
                {
                    SessionUpdateDownMsg msg = command.Msg as SessionUpdateDownMsg;
                    // Replies whose id is no longer pending are logged and dropped.
                    if (!pendingRequests.ContainsKey(msg.RequestId))
                    {
                        Platform.Instance.logger.Warning(string.Format(StringTable.GetString305(), msg.RequestId));
                        break;
                    }
                    PendingSessionRequest request = pendingRequests[msg.RequestId];
                    pendingRequests.Remove(msg.RequestId);
                    // A payload that fails to deserialize faults the caller's task instead of
                    // leaving it waiting.
                    try
                    {
                        ServerObjectMessage response = ServerObjectMessage.DeserializeFromBytes(msg.Value);
                        if (debugLevel > 1)
                        {
                            Platform.Instance.logger.Log(string.Format(StringTable.GetString306(), response.GetType().Name, request.ObjectId));
                        }
                        request.ResponseSource.SetResult(response);
                    }
                    catch (Exception ex)
                    {
                        Platform.Instance.logger.Exception(ex);
                        request.ResponseSource.TrySetException(ex);
                    }
                    break;
                }
                case DownCommandType.Session_Error:
                {
                    SessionErrorDownMsg msg = command.Msg as SessionErrorDownMsg;
                    if (!pendingRequests.ContainsKey(msg.RequestId))
                    {
                        Platform.Instance.logger.Error(string.Format(StringTable.GetString307(), msg.RequestId));
                        break;
                    }
                    PendingSessionRequest request = pendingRequests[msg.RequestId];
                    pendingRequests.Remove(msg.RequestId);
                    request.ResponseSource.SetException(new SessionMessageException(msg.message));
                    break;
                }
                case DownCommandType.Unsubscribe:
                {
                    UnsubDownMsg msg = command.Msg as UnsubDownMsg;
                    // The server's confirmation drops the alias and tells the syncer the
                    // unsubscribe is complete.
                    if (aliases.ContainsSOID(msg.Id))
                    {
                        aliases.Remove(msg.Id);
                    }
                    syncer.OnSyncConfirmed(msg.Id);
                    break;
                }
                case DownCommandType.Auth:
                {
                    AuthDownMsg msg = command.Msg as AuthDownMsg;
                    OnAuthResult(msg.success, msg.message);
                    break;
                }
                case DownCommandType.Version:
                {
                    VersionDownMsg msg = command.Msg as VersionDownMsg;
                    OnVersionResult(msg.success, msg.message);
                    break;
                }
                default:
                {
                    string error = string.Format(StringTable.GetString308(), command.Type);
                    syncer?.OnConnectionError(error);
                    Platform.Instance.logger.Warning(StringTable.GetString309() + command.Type.ToString());
                    break;
                }
            }
        }

        /// <summary>
        /// Re-authenticates after an open only when a client is set and the state is
        /// AUTHENTICATING, which ResetConnectionState sets for a session that was authenticated.
        /// Rejections and cancellations are swallowed here; a rejection has already set ERROR in
        /// OnAuthResult.
        /// </summary>
        private async void RetryAuthentication()
        {
            bool authenticating = CurrentAuth == Syncer.AuthState.AUTHENTICATING;
            if (authClient != null && authenticating)
            {
                try
                {
                    await AuthenticateAsync();
                }
                catch (InvalidCredentialException)
                {
                }
                catch (TaskCanceledException)
                {
                }
            }
        }

        /// <summary>
        /// Rebinds each tracked object on a fresh connection. Old acks are canceled, and so is the
        /// previous deferred wait, so an older BindDeferred returns without binding. Each object
        /// gets a new ack, so its updates wait for the new Bind reply. Objects that need
        /// authorization wait for the Auth reply, except DELAYED_OWN objects while the state is
        /// neither AUTHENTICATED nor AUTHENTICATING, which bind at once. Example: a DELAYED_OWN
        /// object under AVAILABLE binds now, but under AUTHENTICATING it is deferred.
        /// </summary>
        private async void RebindAll()
        {
            CancelBindAcks();
            ResetDeferredBinds();
            List<SOID> ids = new List<SOID>(boundObjects);
            List<Task> tasks = new List<Task>();
            foreach (SOID id in ids)
            {
                bindAcks.Add(id, new TaskCompletionSource<bool>());
                ServerObjInfo info = Registry.GetInfo(id);
                if (info.AuthType != SOAuth.NONE && !authorizedSource.Task.IsCompleted)
                {
                    if (info.AuthType != SOAuth.DELAYED_OWN || (info.AuthType == SOAuth.DELAYED_OWN && (CurrentAuth == Syncer.AuthState.AUTHENTICATED || CurrentAuth == Syncer.AuthState.AUTHENTICATING)))
                    {
                        deferredBinds.Add(id);
                        continue;
                    }
                }
                tasks.Add(BindObjectAsync(id, false));
            }
            BindDeferred();
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Waits until a successful Auth reply completes deferredBindSource, then binds the objects
        /// deferred at that moment; if ResetDeferredBinds cancels the wait first, it returns
        /// without binding.
        /// </summary>
        private async void BindDeferred()
        {
            try
            {
                await deferredBindSource.Task;
            }
            catch (TaskCanceledException)
            {
                return;
            }
            List<SOID> ids = new List<SOID>(deferredBinds);
            List<Task> tasks = new List<Task>();
            foreach (SOID id in ids)
            {
                tasks.Add(BindObjectAsync(id, false));
            }
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Cancels the current wait only if it has not fired, then installs a new source, so each
        /// RebindAll starts with an empty deferred set and an unfired wait.
        /// </summary>
        private void ResetDeferredBinds()
        {
            deferredBinds.Clear();
            if (!deferredBindSource.Task.IsCompleted)
            {
                deferredBindSource.SetCanceled();
            }
            deferredBindSource = new TaskCompletionSource<bool>();
        }

        /// <summary>
        /// Canceling an ack makes an Update that waits on it skip that try in SendMessageAsync
        /// instead of going out before the rebind.
        /// </summary>
        private void CancelBindAcks()
        {
            foreach (KeyValuePair<SOID, TaskCompletionSource<bool>> pair in bindAcks)
            {
                pair.Value.SetCanceled();
            }
            bindAcks.Clear();
        }

        /// <summary>
        /// Each resend gets a new id and is added to pendingRequests before the queue is cleared.
        /// </summary>
        private void SendQueuedRequests()
        {
            for (int i = 0; i < queuedRequests.Count; i++)
            {
                SendPendingRequest(queuedRequests[i]);
            }
            queuedRequests.Clear();
        }

        /// <summary>
        /// Binds with an ack, so later updates for the object are held until the server answers the
        /// Bind; the returned task ends once the Bind message is sent, not when it is acknowledged.
        /// </summary>
        public async Task SubscribeAsync(SOID objectId)
        {
            await BindObjectAsync(objectId, true);
        }

        /// <summary>
        /// Tracks the object for future rebinds and creates an ack only if asked and only the first
        /// time the object is tracked. A bind already in flight is awaited instead of sending a
        /// duplicate. The Bind carries the syncer's current revision for the object, or 0 without a
        /// syncer.
        /// </summary>
        public async Task BindObjectAsync(SOID objectId, bool waitForAck)
        {
            if (!boundObjects.Contains(objectId))
            {
                boundObjects.Add(objectId);
                if (waitForAck && !bindAcks.ContainsKey(objectId))
                {
                    bindAcks.Add(objectId, new TaskCompletionSource<bool>());
                }
            }
            if (bindTasks.ContainsKey(objectId))
            {
                await bindTasks[objectId];
                return;
            }
            ulong updateOrder = 0ul;
            if (syncer != null)
            {
                updateOrder = syncer.GetSyncRevision(objectId);
            }
            Task task = SendMessageAsync(UpCommandType.Bind, new BindUpMsg { Id = objectId, updateOrder = updateOrder }, null);
            bindTasks.Add(objectId, task);
            await task;
            bindTasks.Remove(objectId);
        }

        /// <summary>
        /// Stops tracking the object. With no open socket the confirmation is given locally after a
        /// yield, so it still arrives asynchronously; otherwise the server's Unsubscribe frame
        /// brings it through OnMessageReceived.
        /// </summary>
        public async Task UnsubscribeAsync(SOID objectId)
        {
            if (boundObjects.Contains(objectId))
            {
                boundObjects.Remove(objectId);
            }
            if (socket.State != WebSocketState.Open)
            {
                await Task.Yield();
                syncer.OnSyncConfirmed(objectId);
                return;
            }
            await SendMessageAsync(UpCommandType.Unsubscribe_route_key, new UnsubscribeUpMsg { Id = objectId }, null);
        }

        /// <summary>
        /// Built as a plain Update; SendMessageAsync sends it as Fast_Update instead once the
        /// object has an alias.
        /// </summary>
        public async Task SendUpdateAsync(SOID objectId, byte[] payload)
        {
            UpdateUpMsg message = new UpdateUpMsg { Id = objectId, Value = payload };
            await SendMessageAsync(UpCommandType.Update, message, objectId);
        }

        /// <summary>
        /// Registers the request under a fresh id before sending, so a reply that arrives quickly
        /// finds it in pendingRequests.
        /// </summary>
        public async Task<ServerObjectMessage> SendSessionRequestAsync(SOID objectId, byte[] payload)
        {
            ushort requestId = nextRequestId++;
            SessionUpdateUpMsg message = new SessionUpdateUpMsg { Id = objectId, Value = payload, RequestId = requestId };
            PendingSessionRequest request = new PendingSessionRequest
            {
                ObjectId = objectId,
                Payload = payload,
                RequestId = requestId
            };
            pendingRequests.Add(requestId, request);
            await SendMessageAsync(UpCommandType.Session_Update, message, objectId);
            // Completes from a Session_Update or Session_Error reply; if the socket closes first,
            // the request is resent under a new id and this wait continues, and StopAsync fails it.
            return await request.ResponseSource.Task;
        }

        /// <summary>
        /// Resends a request carried over from a closed connection; the same request object, and so
        /// the caller's awaited task, is kept, and only the id changes.
        /// </summary>
        private async void SendPendingRequest(PendingSessionRequest request)
        {
            ushort requestId = nextRequestId++;
            request.RequestId = requestId;
            pendingRequests.Add(requestId, request);
            SessionUpdateUpMsg message = new SessionUpdateUpMsg { Id = request.ObjectId, Value = request.Payload, RequestId = request.RequestId };
            await SendMessageAsync(UpCommandType.Session_Update, message, request.ObjectId);
        }

        /// <summary>
        /// The version object is sent as JSON; the reply settles versionSource through
        /// OnVersionResult.
        /// </summary>
        public async Task SendVersionAsync()
        {
            string versionJson = JsonConvert.SerializeObject(version);
            await SendMessageAsync(UpCommandType.Version, new VersionUpMsg { VersionJson = versionJson }, null);
        }

        /// <summary>
        /// Moves the sign-out subscription to the new client. If the old client was authenticating
        /// or authenticated, OnSignedOut runs and closes the socket. The state then becomes
        /// AVAILABLE with a client and NONE without one.
        /// </summary>
        public void SetAuthClient(IAuthClient client)
        {
            IAuthClient previous = authClient;
            authClient = client;
            if (authClient != null)
            {
                authClient.signOut += OnSignedOut;
            }
            if (previous != null)
            {
                previous.signOut -= OnSignedOut;
                Syncer.AuthState state = CurrentAuth;
                if (state == Syncer.AuthState.AUTHENTICATING || state == Syncer.AuthState.AUTHENTICATED)
                {
                    OnSignedOut();
                }
            }
            if (authClient != null)
            {
                CurrentAuth = Syncer.AuthState.AVAILABLE;
                return;
            }
            CurrentAuth = Syncer.AuthState.NONE;
        }

        /// <summary>
        /// Completes after a successful Auth reply; a caller that starts waiting while it is
        /// pending keeps that same wait across reconnects, since a pending source is not replaced.
        /// </summary>
        public async Task WaitForAuthorizedAsync()
        {
            await authorizedSource.Task;
        }

        /// <summary>
        /// Writes one command and returns success instead of throwing; any exception is logged and
        /// gives false, which SendMessageAsync counts as a failed try. Armed disruptions act here:
        /// RecoverableMessage fails this send once and disarms, NonRecoverableMessage stays armed
        /// and fails each send, and the after-message kinds start the send and then close the
        /// socket abnormally, leaving the monitor Interrupted, or Ready for the temporary kind.
        /// </summary>
        private async Task<bool> SendCommandAsync(UpCommand command)
        {
            bool sent = false;
            try
            {
                if (disruptionState == DisruptionState.RecoverableMessage)
                {
                    disruptionState = DisruptionState.None;
                    throw new SimulatedRecoverableSocketException(StringTable.GetString295());
                }
                if (disruptionState == DisruptionState.NonRecoverableMessage)
                {
                    throw new SimulatedIrrecoverableSocketException(StringTable.GetString296());
                }
                byte[] bytes = command.ToBytes();
                Task sendTask = socket.Send(bytes);
                if (disruptionState == DisruptionState.AfterMessage || (disruptionState == DisruptionState.AfterMessageType && command.Type == disruptionCommandType))
                {
                    disruptionState = DisruptionState.None;
                    await AbnormalCloseAsync(SessionState.Interrupted);
                }
                if (disruptionState == DisruptionState.AfterMessageTemporary)
                {
                    disruptionState = DisruptionState.None;
                    await AbnormalCloseAsync(SessionState.Ready);
                }
                await sendTask;
                sent = true;
            }
            catch (Exception ex)
            {
                Platform.Instance.logger.Warning(StringTable.GetString297() + ex.Message);
            }
            return sent;
        }

        /// <summary>
        /// Returns at once if already authenticated. A token is sent only when no other round is
        /// running, the socket is open, the version reply has arrived and a client is set. If a
        /// client is set but one of the others fails, the method just waits on authSource, which
        /// the round in progress or RetryAuthentication after the next open settles. Without a
        /// client it sets NONE and throws.
        /// </summary>
        public async Task AuthenticateAsync()
        {
            if (CurrentAuth == Syncer.AuthState.AUTHENTICATED)
            {
                return;
            }
            CurrentAuth = Syncer.AuthState.AUTHENTICATING;
            // A finished round is replaced, so this call waits for a new result and not the
            // previous one.
            if (authSource.Task.IsCompleted)
            {
                authSource = new TaskCompletionSource<bool>();
            }
            if ((authInProgress || socket.State != WebSocketState.Open || !versionSource.Task.IsCompleted || authClient == null) && CurrentAuth != Syncer.AuthState.AUTHENTICATED)
            {
                if (authClient == null)
                {
                    CurrentAuth = Syncer.AuthState.NONE;
                    throw new InvalidCredentialException(StringTable.GetString294());
                }
            }
            else
            {
                int attempt = connectionAttempt;
                TaskCompletionSource<bool> source = authSource;
                authInProgress = true;
                string token;
                try
                {
                    token = await authClient.GetAuthToken();
                }
                catch
                {
                    authInProgress = false;
                    throw;
                }
                // The token goes out only if no close canceled the round while it was fetched and
                // no reconnect happened; otherwise nothing is sent and the method awaits whatever
                // authSource holds at that point.
                if (!source.Task.IsCompleted && attempt == connectionAttempt)
                {
                    UpCommand command = new UpCommand { Type = UpCommandType.Auth, Msg = new AuthUpMsg { Token = token } };
                    await SendCommandAsync(command);
                }
            }
            await authSource.Task;
        }

        /// <summary>
        /// A success settles the round, marks the connection authorized and releases the deferred
        /// binds; a rejection sets ERROR and faults the round with the server's message.
        /// </summary>
        private void OnAuthResult(bool success, string message)
        {
            authInProgress = false;
            if (success)
            {
                CurrentAuth = Syncer.AuthState.AUTHENTICATED;
                authSource.SetResult(true);
                authorizedSource.SetResult(true);
                deferredBindSource.SetResult(true);
                return;
            }
            CurrentAuth = Syncer.AuthState.ERROR;
            authSource.SetException(new InvalidCredentialException(message));
        }

        /// <summary>
        /// A mismatch still completes versionSource, with false, so OnOpened goes on to complete
        /// readySource but skips re-authentication, rebinds and queued requests.
        /// </summary>
        private void OnVersionResult(bool success, string message)
        {
            Syncer.VersionState state;
            if (success)
            {
                state = Syncer.VersionState.MATCH;
                versionSource.SetResult(true);
            }
            else
            {
                state = Syncer.VersionState.MISMATCH;
                versionSource.SetResult(false);
            }
            syncer?.SetVersionState(state);
        }

        /// <summary>
        /// Sends one message in up to three tries, calling timeService.Delay(500) after each try
        /// that did not send. Each try first waits for its gate, openedSource for Version and
        /// readySource for the rest; a gate that faults, as after StopAsync, fails the try. Updates
        /// must name an object and also wait for its bind ack, and they are skipped when a close
        /// canceled that ack or left readySource incomplete.
        /// </summary>
        private async Task SendMessageAsync(UpCommandType commandType, IUpMsg message, SOID objectId = null)
        {
            bool sent = false;
            int retries = 3;
            bool isUpdate = commandType == UpCommandType.Update;
            int attempt = connectionAttempt;
            if (debugLevel > 1)
            {
                Platform.Instance.logger.Log(string.Format(StringTable.GetString289(), commandType));
            }
            while (retries-- > 0)
            {
                if (stopped)
                {
                    break;
                }
                bool canSend = true;
                TaskCompletionSource<bool> gate = commandType == UpCommandType.Version ? openedSource : readySource;
                if (!gate.Task.IsCompleted)
                {
                    try
                    {
                        await gate.Task;
                    }
                    catch
                    {
                        if (debugLevel > 1)
                        {
                            Platform.Instance.logger.Log(StringTable.GetString290());
                        }
                        canSend = false;
                    }
                }
                if (canSend && isUpdate)
                {
                    if (objectId == null)
                    {
                        throw new Exception(StringTable.GetString291());
                    }
                    if (bindAcks.ContainsKey(objectId))
                    {
                        try
                        {
                            await bindAcks[objectId].Task;
                        }
                        catch (TaskCanceledException)
                        {
                            canSend = false;
                        }
                    }
                    if (canSend && !readySource.Task.IsCompleted)
                    {
                        canSend = false;
                    }
                }
                // A session request that a close moved to the queue is sent by SendQueuedRequests
                // under a new id, so this send is dropped.
                if (canSend && message is SessionUpdateUpMsg request && !pendingRequests.ContainsKey(request.RequestId))
                {
                    return;
                }
                if (canSend)
                {
                    // A try that runs on a newer connection than the one before gives its count
                    // back, so reconnects do not use up the tries. Example: retries goes from 3 to
                    // 2 at the loop test, and if connectionAttempt has moved it goes back to 3.
                    if (attempt != connectionAttempt)
                    {
                        retries++;
                    }
                    attempt = connectionAttempt;
                    // Once the Bind reply has given the object an alias, the update goes out as
                    // Fast_Update with the alias in place of the id.
                    if (isUpdate && aliases.ContainsSOID(objectId))
                    {
                        ushort aliasId = aliases.GetAlias(objectId);
                        UpdateUpMsg update = message as UpdateUpMsg;
                        UpCommand fastCommand = new UpCommand
                        {
                            Type = UpCommandType.Fast_Update,
                            Msg = new FastUpdateUpMsg { alias = aliasId, Value = update.Value }
                        };
                        sent = await SendCommandAsync(fastCommand);
                    }
                    else
                    {
                        UpCommand command = new UpCommand { Type = commandType, Msg = message };
                        sent = await SendCommandAsync(command);
                    }
                    if (sent)
                    {
                        break;
                    }
                }
                await timeService.Delay(500);
            }
            // After a stop, a failure is only logged; otherwise it is reported to the syncer
            // unless openedSource is faulted.
            if (!sent && stopped)
            {
                Platform.Instance.logger.Warning(string.Format(StringTable.GetString292(), message));
            }
            else if (!sent && !openedSource.Task.IsFaulted)
            {
                syncer?.OnConnectionError(StringTable.GetString293());
            }
        }

        /// <summary>
        /// Sets stopped before closing, so OnSocketClosed fails the waits instead of reconnecting,
        /// then cancels outstanding bind acks so updates waiting on them give up.
        /// </summary>
        public async Task StopAsync()
        {
            stopped = true;
            if (socket != null)
            {
                await CloseSocketAsync(WebSocketCloseCode.Normal);
            }
            CancelBindAcks();
        }

        /// <summary>
        /// The default disruption closes the socket abnormally at once and marks the monitor
        /// Broken; the others only arm a fault for the next SendCommandAsync, and
        /// AFTER_MESSAGE_TYPE also records the command type that triggers it.
        /// </summary>
        public async Task InjectDisruptionAsync(SimulatedDisruption disruption, UpCommandType commandType)
        {
            if (disruption == default(SimulatedDisruption))
            {
                await AbnormalCloseAsync(SessionState.Broken);
            }
            if (disruption == SimulatedDisruption.AFTER_MESSAGE)
            {
                disruptionState = DisruptionState.AfterMessage;
            }
            if (disruption == SimulatedDisruption.AFTER_MESSAGE_TYPE)
            {
                disruptionState = DisruptionState.AfterMessageType;
                disruptionCommandType = commandType;
            }
            if (disruption == SimulatedDisruption.AFTER_MESSAGE_TEMPORARY)
            {
                disruptionState = DisruptionState.AfterMessageTemporary;
            }
            if (disruption == SimulatedDisruption.RECOVERABLE_MESSAGE)
            {
                disruptionState = DisruptionState.RecoverableMessage;
            }
            if (disruption == SimulatedDisruption.NON_RECOVERABLE_MESSAGE)
            {
                disruptionState = DisruptionState.NonRecoverableMessage;
            }
        }

        /// <summary>
        /// The monitor state is set before closing, so the next RunConnectionLoop sees it; any
        /// state but Ready makes that loop skip connecting.
        /// </summary>
        private async Task AbnormalCloseAsync(SessionState sessionState)
        {
            monitor.ConnectionState = sessionState;
            await CloseSocketAsync(WebSocketCloseCode.Abnormal);
        }

        /// <summary>
        /// The attempt number is taken before closing, and OnSocketClosed is called only if the
        /// socket's own OnClose has not already handled that attempt. Example: on attempt 4, if
        /// OnClose already ran, handledCloseAttempt is 4, which is not below 4, so nothing more is
        /// done.
        /// </summary>
        private async Task CloseSocketAsync(WebSocketCloseCode closeCode = WebSocketCloseCode.Normal)
        {
            int attempt = connectionAttempt;
            await socket.Close();
            if (handledCloseAttempt < attempt)
            {
                OnSocketClosed(closeCode);
            }
        }

        /// <summary>
        /// Pausing first makes OnSocketClosed skip OnReconnecting; ResumeConnecting resumes the
        /// monitor.
        /// </summary>
        public async Task ShutdownAsync()
        {
            monitor.Pause();
            await CloseSocketAsync(WebSocketCloseCode.Normal);
        }

        public void ResumeConnecting()
        {
            monitor.Resume();
        }

        /// <summary>
        /// Puts the monitor back to Ready, so the next connection loop connects again after a
        /// simulated disruption left it Interrupted or Broken.
        /// </summary>
        public void ResetSessionState()
        {
            monitor.ConnectionState = SessionState.Ready;
        }

        public override string ToString()
        {
            return StringTable.GetString96() + socket.State.ToString();
        }

        /// <summary>
        /// A failed read or deserialize is logged and the update is skipped, so the message handler
        /// goes on.
        /// </summary>
        private async Task DownloadFromCloudAsync(string path, SOID objectId, ulong updateOrder)
        {
            try
            {
                byte[] data = await mockCloud.Download(path);
                ServerObject serverObject = DeserializeObject(objectId, data, updateOrder);
                syncer.ApplyLocalUpdate(serverObject);
            }
            catch (Exception ex)
            {
                Platform.Instance.logger.Exception(ex);
            }
        }

        /// <summary>
        /// A malformed URI, a failed download or a failed deserialize is logged, and the object is
        /// not updated.
        /// </summary>
        private async Task DownloadObjectAsync(string uriText, SOID objectId, ulong updateOrder)
        {
            Uri uri = null;
            try
            {
                uri = new Uri(uriText);
                byte[] data = await Platform.Instance.Download(uri);
                TimeSpan elapsed = timeService.Now.Subtract(connectStartTime);
                if (debugLevel > 1)
                {
                    Platform.Instance.logger.Log(string.Format(StringTable.GetString287(), objectId, elapsed, data.Length));
                }
                ServerObject serverObject = DeserializeObject(objectId, data, updateOrder);
                syncer.ApplyLocalUpdate(serverObject);
            }
            catch (WebException ex)
            {
                Platform.Instance.logger.Error(string.Format(StringTable.GetString288(), objectId, ex, uri));
            }
            catch (Exception ex)
            {
                Platform.Instance.logger.Exception(ex);
            }
        }

        /// <summary>
        /// Same path as the downloads but with bytes from the Bind reply; errors are logged, not
        /// thrown.
        /// </summary>
        private void ApplyInlineData(byte[] data, SOID objectId, ulong updateOrder)
        {
            try
            {
                ServerObject serverObject = DeserializeObject(objectId, data, updateOrder);
                syncer.ApplyLocalUpdate(serverObject);
            }
            catch (Exception ex)
            {
                Platform.Instance.logger.Exception(ex);
            }
        }

        /// <summary>
        /// A Bind reply without data is expected only when the local copy is not older than the
        /// server's order; a higher server order is logged as an error and nothing is loaded.
        /// </summary>
        private void CheckRevision(SOID objectId, ulong updateOrder)
        {
            if (syncer.GetSyncRevision(objectId) < updateOrder)
            {
                Platform.Instance.logger.Error(string.Format(StringTable.GetString97(), objectId, updateOrder));
            }
        }

        /// <summary>
        /// Builds the object from bytes using the registry info for its id, then stamps it with the
        /// server order and id before the syncer applies it; a null result becomes an exception.
        /// </summary>
        private ServerObject DeserializeObject(SOID objectId, byte[] data, ulong updateOrder)
        {
            ServerObjInfo info = Registry.GetInfo(objectId);
            ServerObject serverObject = ServerObject.Deserialize(data, info, logger);
            if (serverObject == null)
            {
                throw new Exception(string.Format(StringTable.GetString98(), objectId));
            }
            serverObject.UpdateOrder = updateOrder;
            ServerObject.SetID(serverObject, objectId);
            return serverObject;
        }

        /// <summary>
        /// Keeps the state AVAILABLE while a client is set and closes the socket; unless stopped,
        /// that close starts a new connection attempt.
        /// </summary>
        private async void OnSignedOut()
        {
            if (authClient != null)
            {
                CurrentAuth = Syncer.AuthState.AVAILABLE;
            }
            await CloseSocketAsync(WebSocketCloseCode.Undefined);
        }

        /// <summary>
        /// Reports the mock cloud whether it came from the constructor or was built for simulation.
        /// </summary>
        internal bool TryGetMockCloud(out MockCloud cloud)
        {
            cloud = null;
            if (mockCloud == null)
            {
                return false;
            }
            cloud = mockCloud;
            return true;
        }

        /// <summary>
        /// The response source lives across resends, while RequestId changes each time the request
        /// is sent on a new connection.
        /// </summary>
        private class PendingSessionRequest
        {
            public ushort RequestId;
            public byte[] Payload;
            public SOID ObjectId;
            public TaskCompletionSource<ServerObjectMessage> ResponseSource = new TaskCompletionSource<ServerObjectMessage>();
        }

        /// <summary>
        /// Fault kinds armed by InjectDisruptionAsync and acted on in SendCommandAsync.
        /// </summary>
        public enum DisruptionState
        {
            None = 0,
            AfterMessage = 1,
            RecoverableMessage = 2,
            NonRecoverableMessage = 3,
            AfterMessageTemporary = 4,
            AfterMessageType = 5,
        }

        /// <summary>
        /// Monitor states; only Ready lets RunConnectionLoop connect.
        /// </summary>
        public enum SessionState
        {
            Ready = 0,
            Interrupted = 1,
            Broken = 2,
        }
    }
}
