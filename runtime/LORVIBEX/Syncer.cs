using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Caching;
using App.Text;
using LORVIBEX.ServerObjects;
using LORVIBEX.SyncerInternal;
using LORVIBEX.Networking;
using LORVIBEX.FieldOperations;
using LORVIBEX.Simulation;

namespace LORVIBEX
{
	/// <summary>
	/// Keeps server objects in sync between the cloud and this client.
	/// </summary>
	public sealed class Syncer
	{
		public enum Env
		{
			CLOUD,
			CLIENT,
			VERIFICATION,
			PREDICTION,
			TASK
		}

		public enum AuthState
		{
			NONE,
			AVAILABLE,
			AUTHENTICATING,
			AUTHENTICATED,
			ERROR
		}

		public enum State
		{
			CONNECTING,
			RECONNECTING,
			CONNECTED,
			CLOSED,
			PAUSED
		}

		public enum VersionState
		{
			UNKNOWN,
			MATCH,
			MISMATCH
		}

		/// <summary>
		/// This flag is set on platform sub-class initialisation to identify the application enviornment.
		/// </summary>
		public static Env SoEnv { get; internal set; }

		// The time service being using by this Syncer instance. This will be the default TimeService for all game
		// logic executed concurrently with this Syncer.
		public ITimeService TimeService
		{
			get; private set;
		}

		// DataStore to store this Syncers local state
		private DataStore mDataStore;

		// Tracks the server objects synced by this syncer instance.
		private ServerObjectTracker mrTracker;

		// The debug level for the syncer. This value is read into the DataStore and re-read when the DataStore is re-initialised.
		private int mnSyncerDebugLevel;

		// Traces of received updates that can be referenced in tracing.
		private ServerObjectTracer mrHistoryStore;

		// The number of exceptions raised while storing history. Tracing stops once a few have occurred.
		private int mnHistoryExceptionCount;

		// Cloud side of the syncer. This knows how to authenticate and execute SoRequest messages.
		private SyncSession processor;

		// The shutdown token source
		private CancellationTokenSource mShutdownTokenSource;

		private State mState;
		private AuthState mAuthState;
		private VersionState mVersionState;

		// Name used when saving the traces of this syncer.
		private string mTraceFileName;

		private Dictionary<SOID, TaskCompletionSource<bool>> pendingUnSyncs = new Dictionary<SOID, TaskCompletionSource<bool>>();

		public class DataStoreVariables
		{
			public const string STATE = "syncer.state";
			public const string AUTH_STATE = "syncer.auth_state";
			public const string VERSION_STATE = "syncer.version_state";
		}

		private TimeSpan WaitForTimeout = new TimeSpan(0, 0, 15);

		/// <summary>
		/// Gets the default path attribute for the server object type.
		/// </summary>
		/// <returns>The default path attribute for the specified type.</returns>
		/// <param name="type">Type of the object being serialized into the datastore.</param>
		public static DataStorePathAttribute GetDefaultPathAttribute(Type type)
		{
			//first we look to see if there was a custom name provided
			DataStorePathAttribute pathAttribute = (DataStorePathAttribute)Attribute.GetCustomAttribute(type, typeof(DataStorePathAttribute));

			//if nothing provided we form a reasonable default name
			if (pathAttribute == null)
				pathAttribute = new DataStorePathAttribute(SOData.DataRootName + Constants.DatastorePathSeparator + type.Name + Constants.IDSuffixName);

			return pathAttribute;
		}

		private static string GetDataStorePath(SOID soID)
		{
			return GetDataStorePath(Registry.GetType(soID), soID);
		}

		private static string GetDataStorePath(Type type, SOID soID)
		{
			DataStorePathAttribute pathAttribute = GetDefaultPathAttribute(type);
			return pathAttribute.GetPath(soID.ToString());
		}

		public const string RootDataPath = "server_objects";


		private Syncer(DataStore datastore, SyncSession processor, ITimeService timeService, bool enableLogging)
		{
            mDataStore = datastore;
			mnSyncerDebugLevel = RuntimeSettings.SyncerDebugLevel;
			this.processor = processor;
			TimeService = timeService;
			mShutdownTokenSource = new CancellationTokenSource();
			// This sets a process-wide time service, so the most recently constructed syncer
			// decides the time service used by all server object code.
			LORVIBEX.ServerObjects.TimeService.Current = timeService;
			mrTracker = new ServerObjectTracker(timeService, datastore, mShutdownTokenSource.Token, enableLogging);

			// Registration happens before the processor is started so the syncer can be found by
			// name as soon as connection callbacks begin.
			this.AddToRegistry(mDataStore.Name);
			// Trace name is the data store name plus local wall-clock milliseconds since 1970
			// taken as if UTC, e.g. "main__SYNCER_1700000000000.5"; the fractional part is kept,
			// so two syncers on one store get distinct names only if created at different times.
			this.mTraceFileName = datastore.Name+"__SYNCER_"+(DateTime.Now.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds.ToString());
			this.mrHistoryStore = new ServerObjectTracer(timeService);

			// The sync handler must be set before Start, otherwise callbacks raised by the
			// processor would have no syncer to reach.
			processor.SetSyncHandler(this);
			// Initial states are assigned through the properties so the data store holds all three
			// state variables before any connection event arrives.
			state = State.CONNECTING;
			authState = AuthState.NONE;
			versionState = VersionState.UNKNOWN;
			processor.Start();
		}

		private static Dictionary<string,WeakReference<Syncer>> s_registry = new Dictionary<string, WeakReference<Syncer>>();

		private void AddToRegistry(string name)
		{
			// Only a weak reference is stored, so the registry never keeps a syncer alive; a later
			// syncer with the same data store name replaces the earlier entry.
			WeakReference<Syncer> weakRef = new WeakReference<Syncer>(this);
			if (s_registry.ContainsKey(name))
			{
				s_registry[name] = weakRef;
				return;
			}
			s_registry.Add(name, weakRef);
		}

		/// <summary>
		/// Creates a syncer for the default data store.
		/// </summary>
		public static Syncer CreateSyncer()
		{
			var datastore = DataStore.Instance;
			return CreateSyncer(new SyncerConfigs()
			{
				DataStore = datastore,
				SimulateBackend = RuntimeSettings.DeployEnv.IsSimulated,
				UriProvider = RuntimeSettings.GetUriProvider()
			});
		}

	    public static Syncer CreateSyncer(SyncerConfigs configs)
	    {
	        LORVIBEX.ServerObjects.ITimeService time = new RealTimeService();
	        if (Platform.Instance.isUnityWebPlayer)
	        {
	            time = new WebGLTimeService();
	        }

	        var versions = RuntimeSettings.DeployEnv.Versions;
            SyncSession session = new SyncSession(time, versions, configs.UriProvider, configs.SimulateBackend, null);

		    // No logging for a simulated backend.
		    bool enableLogging = !configs.SimulateBackend;
            return new Syncer(configs.DataStore, session, time, enableLogging);
        }

	    /// <summary>
		/// Create a test version of a syncer. This version is not convenient for clients and should probably not be used outside
		/// of unit test and yester years api tests.
		/// </summary>
		/// <returns></returns>
		public static Syncer CreateTestSyncer(DataStore datastore, ITimeService timeService, MockCloud mockCloud, ServerObjectsVersion versions, bool enableLogging)
		{
			IUriProvider uriProvider = RuntimeSettings.GetUriProvider();
			SyncSession session = new SyncSession(timeService, versions, uriProvider, RuntimeSettings.DeployEnv.IsSimulated, mockCloud);
			return new Syncer(datastore, session, timeService, enableLogging);
		}

		public event Action<State> OnStateChanged;

		/// <summary>
		/// The syncer's current connection state.
		/// </summary>
		public State state
		{
			get { return mState; }
			private set
			{
				var oldState = mState;
				mState = value;
				if (oldState != value)
				{
					OnStateChanged?.Invoke(value);
				}
				// The data store is written on every assignment, even when the value is unchanged,
				// while the event fires only on an actual change.
				mDataStore.Set(DataStoreVariables.STATE, value);
			}
		}

		public event Action<AuthState> OnAuthStateChanged;
		/// <summary></summary>
		public AuthState authState
		{
			get { return mAuthState; }
			private set
			{
				var oldState = mAuthState;
				mAuthState = value;
				// A throwing subscriber is logged rather than propagated, and the finally block
				// still stores the new value, so the data store never lags behind mAuthState.
				try
				{
					if (oldState != value)
					{
						OnAuthStateChanged?.Invoke(value);
					}
				}
				catch (Exception e)
				{
					Platform.Instance.logger.Exception(e);
				}
				finally
				{
					mDataStore.Set(DataStoreVariables.AUTH_STATE, value);
				}
			}
		}

		public event Action<VersionState> OnVersionStateChanged;

		/// <summary>
		/// The result of the version check against the cloud.
		/// </summary>
		public VersionState versionState
		{
			get { return mVersionState; }
			private set
			{
				var oldState = mVersionState;
				mVersionState = value;
				if (oldState != value)
				{
					OnVersionStateChanged?.Invoke(value);
				}
				mDataStore.Set(DataStoreVariables.VERSION_STATE, value);
			}
		}

		public void SetAuth(IAuthClient authContext)
		{
			authState = AuthState.AVAILABLE;

			this.processor.SetAuthClient(authContext);
		}

		public async Task RequestAuth()
		{
			await processor.AuthenticateAsync();
		}

		public async Task WaitForAuth()
		{
			await processor.WaitForAuthorizedAsync();
		}

		/// <summary>
		/// Pres the sync objects defined in soIDs. If the objects are already in sync or pre-synced they will not be changed.
		/// </summary>
		public void PreSync(params SOID[] soIDs)
		{
			foreach (SOID soID in soIDs)
			{
				// Each id is cast to the base ServerObject type and the returned task is not
				// awaited, so PreSync returns before any object is ready and errors from Sync are
				// not observed here.
				Sync<LORVIBEX.ServerObjects.ServerObject>((SOID<LORVIBEX.ServerObjects.ServerObject>)soID);
			}
		}

        public async Task<T> Sync<T>(LORVIBEX.ServerObjects.SOID<T> soID) where T : LORVIBEX.ServerObjects.ServerObject
        {
            // soID is known to be null here, so the formatted message always reports "True".
            if (soID == null)
            {
                throw new ArgumentException(String.Format("ArgumentNull: Unable to sync as soID was null (= {0})", soID==null));
            }
            var info = Registry.GetInfo(soID);
            // The requested type must be the latest registered type or a base of it; a request for
            // a type the object used to have but no longer does is reported separately below.
            if (!(info.LatestType == typeof(T) || typeof(T).IsAssignableFrom(info.LatestType)))
            {
                if (info.HasType(typeof(T)) && info.LatestType != typeof(T))
                {
                    throw new ArgumentException(String.Format("Type mismatch. You requested:{2} as {0} but the {0} defines this object as {1}", typeof(T).Name, info.LatestType.Name, soID));
                }
                else if (!typeof(T).IsAssignableFrom(info.LatestType))
                {
                    throw new ArgumentException(String.Format("Type mismatch. You requested:{3} as {0} but the latest definition specifies the {1} prefix as {2}", new object[] {typeof(T).Name,info.Prefix, info.LatestType.Name, soID}));
                }
            }
            if (!info.isSyncable)
            {
                throw new ArgumentException(String.Format("The server object {0} of type {1} is not syncable - it is not necessary to call the Sync function for this server object.", soID, info.LatestType.Name));
            }

            // if not already syncing...
            if (!mrTracker.IsTracked(soID))
			{
				if (this.mnSyncerDebugLevel > 1) Platform.Instance.logger.Log(mDataStore.Name + " unsynced: " + soID);
				mrTracker.Track(soID, info.LatestType);

				// The ready wait is started before the subscription is sent so the initial state
				// cannot arrive and be missed between subscribing and waiting.
				var initialDatabaseRequestTask = mrTracker.WaitUntilReady(soID,false);

				await this.processor.SubscribeAsync(soID);

				if (this.mnSyncerDebugLevel > 1) Platform.Instance.logger.Log(mDataStore.Name + " got result from sync request for: " + soID);
				await initialDatabaseRequestTask;
			}
			else
			{
				if (!mrTracker.IsReady(soID))
				{
					if (this.mnSyncerDebugLevel > 1) Platform.Instance.logger.Log(mDataStore.Name + " syncing: " + soID);
					await mrTracker.WaitUntilReady(soID, false);
				}
			}

			if (this.mnSyncerDebugLevel > 1) Platform.Instance.logger.Log(mDataStore.Name + " got serverobject for: " + soID);
			// The "as" cast yields null instead of throwing if the stored object is not a T.
			return mrTracker.GetObject(soID) as T;
		}

		/// <summary>
		/// Releases a server object that was previously synced by the Syncer.Sync(<see cref="LORVIBEX.ServerObjects.SOID"/>) function.
		/// </summary>
		/// <returns>A task to wait on.</returns>
		/// <param name="soID">The id of the server object to un-sync.</param>
		public async Task UnSyncWait(LORVIBEX.ServerObjects.SOID soID)
		{
			if (mrTracker.IsTracked(soID))
			{
				// Only the first caller for an id sends the unsubscribe and untracks; concurrent
				// callers share the same completion source and just wait for the confirmation.
				bool isFirstRequest = false;
				if (!this.pendingUnSyncs.ContainsKey(soID))
				{
					this.pendingUnSyncs.Add(soID, new TaskCompletionSource<bool>());
					isFirstRequest = true;
				}

				TaskCompletionSource<bool> setter = this.pendingUnSyncs[soID];

				if (isFirstRequest)
				{
					await this.processor.UnsubscribeAsync(soID);
				}

				// This completes only when OnSyncConfirmed sets the result for this id, so if no
				// confirmation arrives every waiter stays suspended.
				await setter.Task;

				if (isFirstRequest)
				{
					mrTracker.Untrack(soID);
				}
			}
		}

		public async Task UnSyncWait(LORVIBEX.ServerObjects.ServerObject so)
		{
			await UnSyncWait(so.Id);
		}

		/// <summary>
		/// Releases a server object that was previously synced by the Syncer.Sync(<see cref="LORVIBEX.ServerObjects.SOID"/>) function.
		/// </summary>
		/// <param name="soID">The id of the server object to un-sync.</param>
		public async void UnSync(LORVIBEX.ServerObjects.SOID soID)
        {
            await UnSyncWait(soID);
		}

		/// <summary>
		/// WARNING: Fire and forget version
		/// </summary>
		/// <param name="so">So.</param>
		public async void UnSync(LORVIBEX.ServerObjects.ServerObject so)
		{
			await UnSyncWait(so.Id);
        }

        /// <summary>
        /// Sends a message to the cloud version of the specified SOID synced ServerObject.
        /// </summary>
        /// <param name="soID">The SOID of the synced ServerObject.</param>
        public async void Send(LORVIBEX.ServerObjects.SOID soID, LORVIBEX.ServerObjects.ServerObjectMessage message)
        {
            await this.SendSessionMessage(soID, message, false);
        }

        /// <summary>
        /// Sends a message to the cloud version of the specified SO synced ServerObject.
        /// </summary>
        /// <param name="so">So.</param>
        public async void Send(LORVIBEX.ServerObjects.ServerObject so, LORVIBEX.ServerObjects.ServerObjectMessage message)
        {
            await this.SendSessionMessage(so.Id, message, false);
        }

        /// <summary>
        /// Sends a message to the cloud version of the specified SO synced ServerObject. Waits until the issued change has been processed.
        /// </summary>
        /// <returns>A task object to wait on for the issued change.</returns>
        /// <param name="so">The synced ServerObject to send the message to.</param>
        /// <param name="message">The message to operate</param>
        public async Task SendWait(LORVIBEX.ServerObjects.ServerObject so, LORVIBEX.ServerObjects.ServerObjectMessage message)
        {
            await this.SendWait(so.Id, message);
        }

        /// <summary>
        /// Sends a message to the cloud version of the specified SOID synced ServerObject. Waits until the issued change has been processed.
        /// </summary>
        /// <returns>A task object to wait on for the issued change.</returns>
        /// <param name="soID">The SOID synced ServerObject to send the message to.</param>
        /// <param name="message">The message to operate</param>
        public async Task SendWait(LORVIBEX.ServerObjects.SOID soID, LORVIBEX.ServerObjects.ServerObjectMessage message)
        {
            if (this.mnSyncerDebugLevel > 1)
                Platform.Instance.logger.Log(String.Format(StringTable.GetString249(), mDataStore.Name, soID, message.GetType().Name));

            var info = Registry.GetInfo(soID);
            var syncedType = info.LatestType;
            if (info.messageHandlerInfo.MessageHandlers.ContainsKey(message.GetType()))
            {
                if (!info.messageHandlerInfo.MessageHandlers[message.GetType()].AcceptsClientMessage)
                {
                    Platform.Instance.logger.Error("ProcessClientMessage(" + message.GetType().Name + ") handler on Server Object '" + this.GetType().Name + StringTable.GetString250());
                }
            }
            else
            {
                Platform.Instance.logger.Error(StringTable.GetString200() + syncedType.Name + StringTable.GetString251() + message.GetType().Name);
            }

            await this.SendSessionMessage(soID, message, true);
        }

        /// <summary>
        /// Sends a message to the cloud version of a synced server object and, when asked to, waits for the resulting message.
        /// </summary>
        /// <returns>The resulting message, or null when not waiting.</returns>
        /// <param name="soID"></param>
        /// <param name="message"></param>
        /// <param name="shouldWait">Whether to wait for the resulting message.</param>
        private async Task<ServerObjectMessage> SendSessionMessage(SOID soID, ServerObjectMessage message, bool shouldWait)
        {
            if (message == null)
                throw new ArgumentException("Cannot process a null Server Object Message");

            if (soID == null)
                throw new ArgumentException("Cannot process a request to send a message to a null SOID");

            if (!mrTracker.IsTracked(soID))
                throw new ArgumentException("Server Object" + soID + " is not Sync'd and Initialized");

            // The message is serialized once; the bytes go to the cloud and a deserialized copy is
            // registered locally, so later changes to the caller's message object affect neither.
            var messageBytes = ServerObjectMessage.SerializeToBytes(message);
            var returnMessage = ServerObjectMessage.DeserializeFromBytes(messageBytes);//clone the message locally
            returnMessage.Source = MessageDest.CreateFromSyncerOther();

            //register this state change (ready for when new state will come from cloud side)
            var setter = await this.mrTracker.EnqueueMessageAsync(soID, returnMessage);

            var awaitedTask = this.processor.SendUpdateAsync(soID, messageBytes);
            this.mrTracker.AttachTask(soID, awaitedTask);
            // The send itself is always awaited; shouldWait only decides whether to also wait for
            // the processed result.
            await awaitedTask;

            if (shouldWait)
            {
                return await setter.Task;//will throw async exceptions where appropriate
            }
            return null;
        }

	    /// <summary>
        /// Sends a session message to the specified SOID ServerObject and returns the resulting message.
        /// </summary>
        /// <returns>A task that yields the resulting message.</returns>
        /// <param name="soID">So ID.</param>
        /// <param name="message">Message.</param>
        /// <typeparam name="T"></typeparam>
        public async Task<T> SendSessionMessage<T>(SOID soID, T message) where T : LORVIBEX.ServerObjects.ServerObjectMessage
        {
            if(this.mnSyncerDebugLevel > 1)
                Platform.Instance.logger.Log(mDataStore.Name+" sending session message to: "+soID+" message: "+message.GetType().Name);

            var info = Registry.GetInfo(soID);
            var syncedType = info.LatestType;

            MethodInfo handler = ServerObject.GetHandler(syncedType, message.GetType());
            if (handler == null)
            {
                throw new ArgumentException("No ProcessClientMessage handler for '" + message.GetType().Name + "' on Server Object '" + syncedType.Name + "'");
            }

            if (!ServerObject.AllowClientSession(handler))
            {
                throw new ArgumentException("ProcessClientMessage("+message.GetType().Name+") handler on Server Object '"
                    + this.GetType().Name + StringTable.GetString248());
            }

            // While the object is tracked, the message is resent until a non-null result comes
            // back; if the object stops being tracked the loop ends and the request goes to the
            // cloud as a session request instead.
            while (this.mrTracker.IsTracked(soID))
            {
                var sendMessageResult = await this.SendSessionMessage(soID, message, true);
                if (sendMessageResult != null)
                {
                    return sendMessageResult as T;
                }
            }

            //not synced locally so.. ask cloud to traverse down the stack for us.
            var messageBytes = ServerObjectMessage.SerializeToBytes(message);

            // This local copy is built but not passed on; only the serialized bytes are sent.
            var returnMessage = ServerObjectMessage.DeserializeFromBytes(messageBytes);
            returnMessage.Source = MessageDest.CreateFromSyncerOther();

            return await this.processor.SendSessionRequestAsync(soID, messageBytes) as T;
        }

        public async Task<T> SendSessionMessage<T>(LORVIBEX.ServerObjects.ServerObject so, T message) where T : LORVIBEX.ServerObjects.ServerObjectMessage
        {
            return await this.SendSessionMessage<T>(so.Id, message);
        }

		public async Task<VersionState> WaitForVersion()
		{
			return await versionStateTaskSource.Task;
		}

		internal void OnConnected()
		{
			state = State.CONNECTED;
		}

		internal void OnReconnecting()
		{
			state = State.RECONNECTING;
			mrTracker.ResetQueuedCalls();
		}

		internal void OnReconnected()
		{
			state = State.CONNECTED;
			mrTracker.RequeueAll();
		}

		internal void SetAuthState(AuthState state)
		{
			this.authState = state;
		}

		internal void SetVersionState(VersionState versionState)
		{
			this.versionState = versionState;
			// A completed source is replaced when the state returns to UNKNOWN so later
			// WaitForVersion calls wait for the next check instead of getting the old result.
			if(versionState == VersionState.UNKNOWN && versionStateTaskSource.Task.IsCompleted){
				versionStateTaskSource = new TaskCompletionSource<VersionState>();
			}
			if(versionState != VersionState.UNKNOWN)
				versionStateTaskSource.SetResult (versionState);

		}

		private TaskCompletionSource<VersionState> versionStateTaskSource = new TaskCompletionSource<VersionState>();

		// Signals the comms channel to perform a disconnect.
		public async Task Disconnect()
		{
			// The processor is stopped first and the shutdown token is cancelled afterwards, so
			// the tracker's token-bound work is ended only after the session has stopped.
			await processor.StopAsync();
			mShutdownTokenSource.Cancel();
		}

		private async Task DisruptConnection(SimulatedDisruption disruptionType)
		{
			await processor.InjectDisruptionAsync(disruptionType, default(UpCommandType));
		}

		private async Task DisruptConnectionAfterCommand(SimulatedDisruption disruptionType, UpCommandType cmdType)
		{
			await processor.InjectDisruptionAsync(disruptionType, cmdType);
		}

		private void RestoreConnection()
		{
			processor.ResetSessionState();
		}

		internal void OnConnectionError(string message)
		{
			state = State.RECONNECTING;
			Platform.Instance.logger.Error(message);
		}

		internal void OnClosed()
		{
			state = State.CLOSED;

			// Traces are saved under mTraceFileName each time the connection closes.
			SaveTracesCommand.Save(mrHistoryStore.GetDispatcherTraceString(), this.mTraceFileName);
		}

		internal void ApplyLocalUpdate(ServerObject so)
		{
			if (this.mrTracker.IsTracked(so.Id))
			{
				this.mrTracker.UpdateObject(so);
				return;
			}
			if (this.mnSyncerDebugLevel > 0)
				Platform.Instance.logger.Warning(mDataStore.Name + " received NewSync for unrequested server object:" + so.Id);
		}

		internal void OnSyncConfirmed(SOID soID)
		{
			if (this.mnSyncerDebugLevel > 1)
				Platform.Instance.logger.Log(this.mDataStore.Name + " received unhandled up command for " + soID);
			
			// A pending UnSyncWait is completed and then does the untrack itself; without a waiter
			// the object is untracked here directly.
			if(this.pendingUnSyncs.ContainsKey(soID)){
				this.pendingUnSyncs[soID].SetResult (true);
				this.pendingUnSyncs.Remove (soID);
			}else{
				this.mrTracker.Untrack(soID);
			}

		}


        /// <summary>Receives the update from the cloud server - will internally dispatch a StateChange or wait on initialization appropriately..</summary>
        /// <param name="update">Update.</param>
        internal void HandleReceivedUpdate(ReceivedUpdate update)
        {
            if (update.Id == null){
                throw new Exception("An update with no Server Object ID was received: "+update);
            }
            var soID = update.Id;
            if (this.mnSyncerDebugLevel > 1)
                Platform.Instance.logger.Log(this.mDataStore.Name + " received update for " + soID);

			LORVIBEX.ServerObjects.ServerObjInfo info = Registry.GetInfo(soID);

			if (!info.isSyncable)
			{
                return; //skip client concerns of client server stuffs, its not syncable...
			}

			if (!this.mrTracker.IsTracked(soID))
			{
				if (this.mnSyncerDebugLevel > 1) Platform.Instance.logger.Warning(this.mDataStore.Name + " received un-requested update for " + soID + " source: " + update.Source);
				return;
			}
            var currentSo = mrTracker.GetObject(soID);
            ServerObjectMessage syncMessage = null;
            if (update.SerializedMessage != null)
            {
                MessageDest source = MessageDest.CreateFromString(update.Source);
                syncMessage = ServerObjectMessage.DeserializeFromBytes(update.SerializedMessage, source);
            }

            ServerObject newSo = null;
            if (update.SerializedState != null)
                newSo = ServerObject.Deserialize(update.SerializedState, info, Platform.Instance.logger);

            bool isSelf = NetworkConstants.IsSelf(update.Source);
            // The update is applied to the tracked object before history is recorded, so a failure
            // while tracing cannot stop the state change.
            mrTracker.ApplyUpdate(soID, syncMessage, update.Order, update.success, update.message, newSo, isSelf);

            // History tracing stops for good after four failures, since mnHistoryExceptionCount is
            // never reset.
            if (mnHistoryExceptionCount < 4)
            {
                // catch crashes here, since there is a catch-all further up the pipeline
                try
                {
                    MessageDest source = MessageDest.CreateFromString(update.Source);
                    mrHistoryStore.Add(currentSo, update.Order, source, update.SerializedMessage);
                }
                catch (Exception e)
                {
                    Platform.Instance.logger.Warning("Error Occurred trying to read history, in terms of debug tracing the history will be flawed: " + e);
                    mnHistoryExceptionCount++;
                }
            }
        }

        internal void HandleFieldUpdate(SOID soID, string field)
        {
			if(mrTracker.IsTracked(soID)){
				mrTracker.UntrackWithReason(soID, field);
				return;
			}
			if(this.mnSyncerDebugLevel > 0){
				Platform.Instance.logger.Warning(this.mDataStore.Name+" received un-requested field-write notification for "+soID+" field "+field);
			}
        }

        internal ulong GetSyncRevision(SOID soID)
        {
            return mrTracker.GetOrder(soID);
        }

        /// <summary>
        /// Wait for a field on a ServerObject to have a value, using the specified IFieldOperation
        /// </summary>
        /// <param name="so">The ServerObject containing the field you wish to observe</param>
        /// <param name="fieldname">The field name you wish to observe</param>
        /// <param name="operation">the IFieldOperation callback that will test the desired value of the field. 
        /// Factories for the built-in IFieldOperations can be found on classes defined in FieldOperations namespace.
        /// </param>
        /// <returns></returns>
        public async Task WaitFor(
            LORVIBEX.ServerObjects.ServerObject so, 
            string fieldname, 
            IFieldOperation operation)
		{
			await this.WaitFor(so, fieldname, operation, this.WaitForTimeout);
		}

        /// <summary>
        /// Wait for a field on a ServerObject to have a value, using the specified IFieldOperation
        /// </summary>
        /// <param name="so">The ServerObject containing the field you wish to observe</param>
        /// <param name="fieldname">The field name you wish to observe</param>
        /// <param name="operation">the IFieldOperation callback that will test the desired value of the field. 
        /// Factories for the built-in IFieldOperations can be found on classes defined in FieldOperations namespace.
        /// </param>
        /// <param name="timeout">How long to wait before just giving up and returning</param>
        /// <returns></returns>
        public async Task WaitFor(
			LORVIBEX.ServerObjects.ServerObject so, 
			string fieldname, 
			IFieldOperation operation, 
			TimeSpan timeout)
		{
			await this.WaitFor (
				so,
				fieldname,
				operation,
				timeout,
				new CancellationToken()
			);
		}


        /// <summary>
        /// Wait for a field on a ServerObject to have a value, using the specified IFieldOperation
        /// </summary>
        /// <param name="so">The ServerObject containing the field you wish to observe</param>
        /// <param name="fieldname">The field name you wish to observe</param>
        /// <param name="operation">the IFieldOperation callback that will test the desired value of the field. 
		/// Factories for the built-in IFieldOperations can be found on classes defined in FieldOperations namespace.
        /// </param>
        /// <param name="cancellationToken">Cancellation token for cancelling the wait operation</param>
        /// <returns></returns>
        public async Task WaitFor(LORVIBEX.ServerObjects.ServerObject so,
            string fieldname,
            IFieldOperation operation,
            CancellationToken cancellationToken)
        {
            await this.WaitFor(
                so,
                fieldname,
                operation,
                new TimeSpan(),
                cancellationToken
            );
        }

        /// <summary>
        /// Wait for a field on a ServerObject to have a value, using the specified IFieldOperation
        /// </summary>
        /// <param name="so">The ServerObject containing the field you wish to observe</param>
        /// <param name="fieldname">The field name you wish to observe</param>
        /// <param name="operation">the IFieldOperation callback that will test the desired value of the field. 
		/// Factories for the built-in IFieldOperations can be found on classes defined in FieldOperations namespace.
        /// </param>
        /// <param name="timeout">How long to wait before just giving up and returning</param>
        /// <param name="cancellationToken">Cancellation token for cancelling the wait operation</param>
        /// <returns></returns>
        public async Task WaitFor( 
            LORVIBEX.ServerObjects.ServerObject so, 
            string fieldname, 
			IFieldOperation operation,
			TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            // A zero timeout means no time limit: the wait only ends on a match or on
            // cancellation.
            if (timeout.TotalSeconds == 0)
            {
                await mrTracker.WaitForFieldValueAsync(so.Id, fieldname, operation, cancellationToken);
                return;
            }

            var fieldWait = mrTracker.WaitForFieldValueAsync(so.Id, fieldname, operation, cancellationToken);
            // The delay shares the caller's token, so a cancelled caller ends the delay as
            // canceled and no timeout error is raised.
            var delay = TimeService.Delay(timeout, cancellationToken);

            var completed = await Task.WhenAny(fieldWait, delay);
            if (completed == fieldWait)
            {
                await fieldWait;
            }
            else
            {
                if (!delay.IsCanceled)
                {
                    Type type = so.GetType();
                    object fieldValue;
                    // The field is looked up first and then a property of the same name; only
                    // public instance members are found with these lookups.
                    FieldInfo fieldInfo = type.GetField(fieldname);
                    if (fieldInfo == null)
                    {
                        PropertyInfo propInfo = type.GetProperty(fieldname);
                        if (propInfo == null)
                        {
                            throw new ArgumentException("Field not found: " + fieldname + " on type + " +
                            type.Name);
                        }
                        fieldValue = propInfo.GetValue(so);
                    }
                    else
                    {
                        fieldValue = fieldInfo.GetValue(so);
                    }
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine(String.Format("A wait command timed out because it failed to match the predicate:\n     field:{0} op:{1}\n     Type:{2}\n     SOID:{3}\n     Value:{4}", fieldname, operation, so.GetType(), so.Id, fieldValue));
					sb.AppendLine(String.Format("     Here is a dump of the complete server object at the time of the exception:\n{0}", so));
					// The reported maximum is the default WaitForTimeout, not the timeout passed
					// to this call.
					sb.AppendLine(String.Format("     Max time {0} secs", (int)WaitForTimeout.TotalSeconds));
					sb.AppendLine("Consider using Task.wait.");
					throw new TimeoutException(sb.ToString());
                }
            }
        }

        public void Alias(SOID soID, string alias)
		{
			// The alias links to the object's data store path, e.g. the default
			// "<DataRootName><separator><TypeName><IDSuffixName>" path filled in with the id text.
			// It is also given to the history store so traces name the object by it.
			mDataStore.Link(GetDataStorePath(soID),alias);
			mrHistoryStore.SetSimLivingObjectIdsStringForTrace(soID, alias);
		}

		public void Alias(SOID soID, string field, string alias)
		{
			mDataStore.Link(GetDataStorePath(soID)+"/"+field,alias);
		}

		public void Alias(LORVIBEX.ServerObjects.ServerObject so, string alias)
		{
			Alias(so.Id, alias);
		}

		public void Alias(LORVIBEX.ServerObjects.ServerObject so, string field, string alias)
		{
			Alias(so.Id, field, alias);
		}

		public void RemoveAlias(string alias)
		{
			mDataStore.Unlink(alias);
		}

		/// <summary>
		/// Pause this instance. Stops syncing
		/// </summary>
		public async void Pause()
		{
            // The state is set to PAUSED before shutdown starts; as async void, shutdown errors
            // are not returned to the caller.
            state = State.PAUSED;
			await processor.ShutdownAsync();
		}
		public void Resume()
		{
            // Resume does not restart the processor itself; it lets its connection loop run again
            // and sets the state to CONNECTING.
            state = State.CONNECTING;
			this.processor.ResumeConnecting();
		}

        #region listener api >> connects a method on the client to a synced server object inside/on cloud
        /// <summary>
        /// Add a listener method to a specific SOID - by SOID.
        /// </summary>
        public void AddListener(SOID soID, Action listener, bool initialize=true)
        {
            this.mrTracker.AddCallback(soID, listener, initialize);
        }
        public bool HasListener(SOID soID, Action listener)
        {
           return this.mrTracker.HasCallback(soID, listener);
        }
        public void RemoveListener(SOID soID, Action<LORVIBEX.ServerObjects.ServerObject> listener)
        {
            this.mrTracker.ClearCallback<LORVIBEX.ServerObjects.ServerObject>(soID, listener);
        }

        public void AddListener(SOID soID, Action<LORVIBEX.ServerObjects.ServerObject> listener, bool initialize = true)
        {
            this.mrTracker.AddCallback<LORVIBEX.ServerObjects.ServerObject>(soID, listener, initialize);
        }
        public bool HasListener(SOID soID, Action<LORVIBEX.ServerObjects.ServerObject> listener)
        {
            return this.mrTracker.HasCallback<LORVIBEX.ServerObjects.ServerObject>(soID, listener);
        }
        public void RemoveListener(SOID soID, Action listener)
        {
            this.mrTracker.ClearCallback(soID, listener);
        }

        /// <summary>
        /// Add a method listener to a specific SOID - by SOID
        /// </summary>
        public void AddListener<TServerObjectType>(SOID<TServerObjectType> soID, Action<TServerObjectType> listener, bool initialize=true) where TServerObjectType : LORVIBEX.ServerObjects.ServerObject
        {
            this.mrTracker.AddCallback<TServerObjectType>(soID, listener, initialize);
        }
        public bool HasListener<TServerObjectType>(SOID<TServerObjectType> soID, Action<TServerObjectType> listener) where TServerObjectType : LORVIBEX.ServerObjects.ServerObject
        {
            return this.mrTracker.HasCallback<TServerObjectType>(soID, listener);
        }
        public void RemoveListener<TServerObjectType>(SOID<TServerObjectType> soID, Action<TServerObjectType> listener) where TServerObjectType : LORVIBEX.ServerObjects.ServerObject
        {
            this.mrTracker.ClearCallback<TServerObjectType>(soID, listener);
        }

        /// <summary>
        /// Add a method listener to a specific SOID - by SOID
        /// </summary>
        public void AddListener<TServerObjectType, TFieldType>(SOID soID, string field, Action<TServerObjectType, string, TFieldType, TFieldType> listener, bool initialize=true) where TServerObjectType : LORVIBEX.ServerObjects.ServerObject
        {
            this.mrTracker.AddFieldCallback<TServerObjectType, TFieldType>(soID, field, listener, initialize);
        }
        public bool HasListener<TServerObjectType, TFieldType>(SOID soID, string field, Action<TServerObjectType, string, TFieldType, TFieldType> listener) where TServerObjectType : LORVIBEX.ServerObjects.ServerObject
        {
            return this.mrTracker.HasFieldCallback<TServerObjectType, TFieldType>(soID, field, listener);
        }
        public void RemoveListener<TServerObjectType, TFieldType>(SOID soID, string field, Action<TServerObjectType, string, TFieldType, TFieldType> listener) where TServerObjectType : LORVIBEX.ServerObjects.ServerObject
        {
            this.mrTracker.ClearFieldCallback<TServerObjectType, TFieldType>(soID, field, listener);
        }

        /// <summary>
        /// Add a method listener by using a reference sample of the server object to target its SOID.
        /// The remove functions are the inverse of the add functions.
        /// </summary>
        public void AddListener<TServerObjectType>(TServerObjectType so, Action listener, bool initialize=true) where TServerObjectType : LORVIBEX.ServerObjects.ServerObject
        {
            this.mrTracker.AddCallback(so.Id,listener, initialize);
        }
        public bool HasListener<TServerObjectType>(TServerObjectType so, Action listener) where TServerObjectType : LORVIBEX.ServerObjects.ServerObject
        {
           return this.mrTracker.HasCallback(so.Id, listener);
        }
        public void RemoveListener<TServerObjectType>(TServerObjectType so, Action listener) where TServerObjectType : LORVIBEX.ServerObjects.ServerObject
        {
            this.mrTracker.ClearCallback(so.Id, listener);
        }
        public void AddListener<TServerObjectType>(TServerObjectType so, Action<TServerObjectType> listener, bool initialize=true) where TServerObjectType : LORVIBEX.ServerObjects.ServerObject
        {
            this.mrTracker.AddCallback<TServerObjectType>(so.Id, listener, initialize);
        }
        public bool HasListener<TServerObjectType>(TServerObjectType so, Action<TServerObjectType> listener) where TServerObjectType : LORVIBEX.ServerObjects.ServerObject
        {
             return this.mrTracker.HasCallback<TServerObjectType>(so.Id, listener);
        }
        public void RemoveListener<TServerObjectType>(TServerObjectType so, Action<TServerObjectType> listener) where TServerObjectType : LORVIBEX.ServerObjects.ServerObject
        {
            this.mrTracker.ClearCallback<TServerObjectType>(so.Id, listener);
        }

        public void AddFieldListener<TServerObjectType, TFieldType>(TServerObjectType so, string field, Action<TServerObjectType, string, TFieldType, TFieldType> listener, bool initialize=true) where TServerObjectType : LORVIBEX.ServerObjects.ServerObject
        {
            this.mrTracker.AddFieldCallback<TServerObjectType, TFieldType>(so.Id, field, listener, initialize);
        }
        public bool HasFieldListener<TServerObjectType, TFieldType>(TServerObjectType so, string field, Action<TServerObjectType, string, TFieldType, TFieldType> listener) where TServerObjectType : LORVIBEX.ServerObjects.ServerObject
        {
             return this.mrTracker.HasFieldCallback<TServerObjectType, TFieldType>(so.Id, field, listener);
        }
        public void RemoveFieldListener<TServerObjectType, TFieldType>(TServerObjectType so, string field, Action<TServerObjectType, string, TFieldType, TFieldType> listener) where TServerObjectType : LORVIBEX.ServerObjects.ServerObject
        {
            this.mrTracker.ClearFieldCallback<TServerObjectType, TFieldType>(so.Id, field, listener);
        }
        #endregion

        public override string ToString()
		{
			return "== SYNCER ==\n" + mrTracker;
		}

		/// <summary>
		/// Get a list of names for all Syncers that have been created but are not disposed
		/// </summary>
		/// <returns>list of names</returns>
		public static List<string> GetAvailableSyncers()
		{
			// Keys of collected syncers are collected first and removed after the loop, because
			// removing from the dictionary while enumerating its keys would throw.
			List<string> purge = new List<string>();
			List<string> result = new List<string>();
			foreach (var syncerName in s_registry.Keys)
			{
				Syncer target;
				if (s_registry[syncerName].TryGetTarget(out target))
				{
					result.Add(syncerName);
				}
				else
				{
					purge.Add(syncerName);
				}
			}
			foreach (string syncerName in purge)
			{
				s_registry.Remove(syncerName);
			}
			return result;
		}

		/// <summary>
		/// Try to get a named Syncer instance
		/// </summary>
		/// <param name="name">name to search for</param>
		/// <param name="syncer">output target, only valid if function returns "true"</param>
		/// <returns>true if the named Syncer was found</returns>
		public static bool TryGetSyncer(string name, out Syncer syncer)
		{
			syncer = null;
			if (!s_registry.ContainsKey(name))
			{
				return false;
			}
			// An entry whose syncer has been collected is removed on lookup, so later lookups fail
			// fast at the key check.
			if (!s_registry[name].TryGetTarget(out syncer))
			{
				s_registry.Remove(name);
				return false;
			}
			return true;
		}

		public static bool TryGetMockCloud(Syncer syncer, out MockCloud mockCloud)
		{
			return syncer.processor.TryGetMockCloud(out mockCloud);
		}

		/// <summary>
		/// The data-path token the editor's autocomplete offers to link to the server session (AutoCompleteGUI.HasLinkOption).
		/// </summary>
		public static class HttpClient
		{
			public const string ACTIVE_OBJECT = "ActiveObject";
		}
	}

	// The parts of a server object's default data-store path, "Sync.<TypeName>{}"
	// (GetDefaultPathAttribute; the editor's fallback in SyncerAutocomplete builds the same path).
	internal static class SOData
	{
		public const string DataRootName = "Sync";
	}

	internal static class Constants
	{
		public const string DatastorePathSeparator = ".";
		public const string IDSuffixName = "{}";
	}
}
