using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Reflection;
using App.Text;
using MsgPack;
using MsgPack.Serialization;

namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// Base class for LORVIBEX Server Objects. All messages go through the execution
    /// methods defined here.  Messages can be dispatched to the message handler
    /// functions defined in subclasses.  They should be named Handler so LORVIBEX
    /// can find them.
    /// </summary>
    /// <example>
    /// o.Handler(AnyMessageSubclass msg) {...}
    /// o.Handler(SpecificMessageSubclass msg) {...}
    /// </example>
    public abstract class ServerObject
    {
        /// <summary>
        /// What methods to call to handle messages.
        /// </summary>
        public const string MessageHandlerFunctionName = "Handler";

        /// <summary>
        /// Default number of hops allowed for a SO message.
        /// </summary>
        public const int DefaultMaxHops = 10;

        /// <summary>
        /// MessagePack serialization method flag for ServerObject.
        /// </summary>
        public const SerializationMethod SoSerializationMethod = SerializationMethod.Map;

        /// <summary>
        /// MessagePack enum serialization method flag for ServerObject.
        /// </summary>
        public const EnumSerializationMethod SoEnumSerializationMethod = EnumSerializationMethod.ByName;

        /// <summary>
        /// MessagePack serialization context for ServerObject.
        /// </summary>
        public static SerializationContext msgPackContext;

        static ServerObject()
        {
            // Map serialization stores members by name and ByName stores enums as names, so
            // reordering fields or enum members keeps stored data readable.
            msgPackContext = new SerializationContext(PackerCompatibilityOptions.None) { SerializationMethod = SoSerializationMethod };
            msgPackContext.EnumSerializationOptions.SerializationMethod = SoEnumSerializationMethod;
        }

        /// <summary>
        /// All outcomes that have been added to this SO via LORVIBEX messages.
        /// </summary>
        private List<Outcome> outcomes = new List<Outcome>();

        /// <summary>
        /// Logger for this object. Available within message handlers.
        /// </summary>
        [DataStoreIgnore]
        [MessagePackIgnore]
        protected IGPFLogger Logger;

        /// <summary>
        /// The global sequential position in which this SO's message was
        /// processed in the Tick cycle.  This is set by the Core before
        /// updates on each object are ran.
        /// </summary>
        [DataStoreIgnore]
        public ulong UpdateOrder;

        /// <summary>
        /// The ID of this SO.
        /// </summary>
        [MessagePackIgnore]
        public SOID Id { get; private set; }

        /// <summary>
        /// The number of hops allowed before the message has to die.
        /// If no more are allowed, the message is not sent and an error is logged.
        /// </summary>
        protected int RemainingHops { get; private set; }

        /// <summary>
        /// Called on every message before all message handlers are invoked.
        /// </summary>
        /// <param name="message"></param>
        protected virtual void PreMessage(ServerObjectMessage message) { }

        /// <summary>
        /// Called on every message before all message handlers are invoked.
        /// </summary>
        /// <param name="message"></param>
        protected virtual async Task PreMessageAsync(ServerObjectMessage message) { }

        /// <summary>
        /// Called on every message after all message handlers are invoked.  Not
        /// guaranteed to run if the server goes down for other reasons after
        /// handling the message.  For example, the server could receive a
        /// message telling it to stop.
        /// </summary>
        /// <param name="message"></param>
        protected virtual void PostMessage(ServerObjectMessage message) { }

        /// <summary>
        /// Called on every message after all message handlers are invoked.  Not
        /// guaranteed to run if the server goes down for other reasons after
        /// handling the message.  For example, the server could receive a
        /// message telling it to stop.
        /// </summary>
        /// <param name="message"></param>
        protected virtual async Task PostMessageAsync(ServerObjectMessage message) { }


        /// <summary>
        /// Called when an exception is caught inside a message handler.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="exception"></param>
        protected virtual void OnMessageException(ServerObjectMessage message, Exception exception)
        {
            Logger.Exception(exception);
            Logger.Error(string.Format(StringTable.GetString172(), GetType(), Id, exception.GetType(), message.GetType(), exception.Message, exception.StackTrace));
        }

        /// <summary>
        /// Update method called when message is delivered to the object.  Our
        /// dispatch pattern checks for an object method with this object's
        /// class, Handler(T) where T is a subclass of ServerMethod.  This
        /// allows us to override the Dispatch call for other objects with
        /// specialized dispatch requirements.
        /// </summary>
        /// <param name="so"></param>
        /// <param name="msg"></param>
        public static SOUpdateResult UpdateBlocking(ServerObject so, ServerObjectMessage msg, IGPFLogger Logger)
        {
            // Blocks the calling thread on the async path; exceptions inside handlers are already
            // caught in UpdateAsync.
            return UpdateAsync(so, msg, Logger).Result;
        }

        /// <summary>
        /// Asynchronous version of <see cref="UpdateBlocking(ServerObject, ServerObjectMessage, IGPFLogger)"/>.
        /// See that method's documentation.
        /// Note that all of the handlers that return Task will be waited,
        /// but any that are void will not be waited.  So if you have
        /// some setters or getters that are one way calls, no tasks are started.
        /// </summary>
        /// <param name="so"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static async Task<SOUpdateResult> UpdateAsync(ServerObject so, ServerObjectMessage msg, IGPFLogger Logger)
        {
            // Update references that come with the deserialization, since some
            // implementations (DataManager) store these
            so.Logger = Logger;

            // Outcomes from the previous update are dropped before handling, so GetOutcomes
            // afterwards returns only what this message produced.
            ClearOutcomes(so);

            // Client messages always start with the full hop budget, so a client cannot choose its
            // own hop count; server messages carry theirs forward.
            if (msg.Source.IsClient)
            {
                so.RemainingHops = DefaultMaxHops;
                msg.remainingHops = DefaultMaxHops;
            }
            else
            {
                so.RemainingHops = msg.remainingHops;
            }

            bool isSuccess = false;

            try
            {
                ServerObjInfo info = Registry.GetInfo(so.GetType());
                MessageHandlerInfo mhi = info.messageHandlerInfo;

                // The hook flags are set only when a subclass overrides the hook, so the empty
                // base versions are skipped.
                if (mhi.HasPreMessage)
                {
                    // Call base-class PreMessage
                    so.PreMessage(msg);
                }
                if (mhi.HasPreMessageAsync)
                {
                    // Call base-class PreMessage
                    await so.PreMessageAsync(msg);
                }

                // Find and call the correct overloaded message handler.
                // Exceptions are raised inside this call.
                await so.HandleMessage(msg, info);
                

                if (mhi.HasPostMessage)
                {
                    // Call base-class PostMessage
                    so.PostMessage(msg);
                }
                if (mhi.HasPostMessageAsync)
                {
                    // Call base-class PostMessage
                    await so.PostMessageAsync(msg);
                }

                // Reached only if the pre hooks, handler and post hooks all finished without
                // throwing; any exception leaves the result unsuccessful.
                isSuccess = true;

            }
            catch (System.Reflection.TargetInvocationException e)
            {
                // Reflection wraps handler exceptions, so the inner exception is unwrapped to
                // report the real error type and stack.
                var ex = e as Exception;
                if (ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                // We gotta catch it all to make sure there's no bad output from bad server objects!
                so.OnMessageException(msg, ex);
            }
            catch (Exception e)
            {
                // We gotta catch it all to make sure there's no bad output from bad server objects!
                so.OnMessageException(msg, e);
            }

            return new SOUpdateResult { Success = isSuccess };
        }

        /// <summary>
        /// Called exactly once on every ServerObject when it is first created
        /// and before any other methods are called.  Use this in addition to
        /// C-tors to set up server object state.
        /// To get the ID of the object, use <see cref="Id"/>.
        /// </summary>
        /// <param name="context"></param>
        public virtual void Init(InitContext context) { }

        /// <summary>
        /// Adds an outcome to this SO.
        /// </summary>
        /// <param name="outcome">The outcome to add.</param>
        protected void AddOutcome(Outcome outcome)
        {
            outcomes.Add(outcome);
        }

        /// <summary>
        /// Sends a message to the server object with the given ID.
        /// </summary>
        /// <param name="soid">ID of the target server object.</param>
        /// <param name="obj">The message to send.</param>
        /// <param name="delaySeconds">Delay before the message is delivered.</param>
        protected void Send(SOID soid, ServerObjectMessage obj, float delaySeconds = 0f)
        {
            if (!soid.IsValid)
            {
                throw new ArgumentException(string.Format(StringTable.GetString173(), GetType().FullName, Id, obj.GetType().FullName, soid));
            }
            Send(MessageDest.CreateFromSOID(soid), obj, delaySeconds);
        }

        /// <summary>
        /// Sends a message to the given destination.  The message is dropped
        /// if it has run out of hops.
        /// </summary>
        /// <param name="dest">Destination of the message.</param>
        /// <param name="obj">The message to send.</param>
        /// <param name="delaySeconds">Delay before the message is delivered.</param>
        protected void Send(MessageDest dest, ServerObjectMessage obj, float delaySeconds = 0f)
        {
            // A zero hop count means the message was never stamped, so it inherits this object's
            // remaining hops minus one. Example: an object handling a client message has 10, so a
            // fresh outgoing message gets 9.
            if (obj.remainingHops == 0)
            {
                obj.remainingHops = RemainingHops - 1;
            }
            // Negative only when this object was already at 0 hops, so the chain is cut here and
            // nothing is queued; a message built with a positive count keeps it as given.
            if (obj.remainingHops < 0)
            {
                Logger.Error(string.Format(StringTable.GetString174(), DefaultMaxHops, dest));
                return;
            }
            byte[] bytes = ServerObjectMessage.SerializeToBytes(obj);
            AddOutcome(new Outcome { target = dest, delaySeconds = delaySeconds, value = bytes });
        }

        private async Task HandleMessage(ServerObjectMessage message, ServerObjInfo info)
        {
            var handlerInfo = info.GetMessageHandlerInfo(message);
            if (handlerInfo == null)
            {
                throw new MissingHandlerException(GetType(), message.GetType());
            }
            // An async void handler cannot be awaited and its exceptions would escape the catch in
            // UpdateAsync, so it is rejected.
            if (handlerInfo.IsAsync && !handlerInfo.IsTask)
            {
                throw new NoAsyncVoidHandlersException(GetType(), message.GetType());
            }
            // extra check for client messages: check if the handler tagged with one of
            // the FromClient/ClientSession attributes
            bool isFromClient = message.Source.IsClient;
            // A client message reaches a handler only if it carries FromClient or ClientSession;
            // otherwise it is dropped with a warning and still counts as a successful update.
            if (!(handlerInfo.FromClient || handlerInfo.ClientSession) && isFromClient)
            {
                // we don't want to call this handler because it wasn't flagged /w
                // FromClient attribute.  simply log a warning message!
                this.Logger.Warning(StringTable.GetString247() + message.GetType().Name + StringTable.GetString125() + GetType().Name + StringTable.GetString250());
            }
            else
            {
                var result = handlerInfo.Method.Invoke(this, new object[] { message });
                // special case: if handler returns a Task, wait for its completion
                if (handlerInfo.IsTask)
                {
                    // Void handlers are not awaited; only Task-returning handlers finish before
                    // the post hooks run.
                    await (result as Task);
                }
            }
        }

        /// <summary>
        /// Detects if a method is marked with the async state machine attribute.
        /// </summary>
        /// <param name="methodInfo">The method to inspect.</param>
        /// <returns>True, if the method is tagged with the async state machine attribute.</returns>
        private static bool IsAsyncMethod(MethodInfo methodInfo)
        {
            Type attributeType = typeof(AsyncStateMachineAttribute);
            return methodInfo.GetCustomAttribute(attributeType) != null;
        }

        /// <summary>
        /// Finds the message handler of the SO type that takes exactly the given message type.
        /// </summary>
        /// <param name="soType">Server object type to inspect.</param>
        /// <param name="messageType">Message type the handler takes.</param>
        /// <returns>The handler method, or null if there is none.</returns>
        public static MethodInfo GetHandler(Type soType, Type messageType)
        {
            Type instType = soType;
            do
            {
                MethodInfo[] methodInfos = instType.
                    GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                foreach (MethodInfo mi in methodInfos)
                {
                    if (mi.Name == StringTable.GetString175())
                    {
                        ParameterInfo[] pis = mi.GetParameters();
                        // Matches the exact parameter type only; a handler for a base message type
                        // is not returned.
                        if (pis.Length == 1 && pis[0].ParameterType == messageType)
                        {
                            return mi;
                        }
                    }
                }
                instType = instType.BaseType;
            } while (instType != typeof(ServerObject));

            return null;
        }

        /// <summary>
        /// Scans the SO subclass with reflection to find message handlers with
        /// the correct names and parameter types.
        /// </summary>
        /// <param name="soType">Server object type to inspect.</param>
        /// <param name="logger">Logger for logging issues during inspection.</param>
        /// <returns>Mapping from handled message types to handler methods.</returns>
        public static MessageHandlerInfo GetHandlerInfo(Type soType, IGPFLogger logger)
        {
            MessageHandlerInfo info = new MessageHandlerInfo();
            Type instType = soType;
            do
            {
                MethodInfo[] methodInfos = instType.
                    GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                foreach (MethodInfo mi in methodInfos)
                {
                    // This is convoluted, but we need to test
                    // how the method returns information "return 1;"
                    // vs "return task;".  So returnType has what we want to return, and returns
                    // has what is actually returned from the function, a "task" or literally void
                    var returnType = mi.ReturnType;
                    bool isTask = returnType != null && typeof(Task).IsAssignableFrom(returnType);
                    // returns is for detecting void returns
                    var returns = returnType == typeof(void);
                    bool isAsyncMethod = IsAsyncMethod(mi);

                    if (mi.Name == StringTable.GetString175())
                    {
                        ParameterInfo[] pis = mi.GetParameters();
                        if (pis.Length == 1)
                        {
                            Type paramType = pis[0].ParameterType;
                            // Only parameters deriving from ServerObjectMessage become handlers;
                            // other single-parameter methods of that name are ignored.
                            if (typeof(ServerObjectMessage).IsAssignableFrom(paramType))
                            {
                                // The scan starts at the most derived type, so the first handler
                                // found for a message type wins and base-class handlers with the
                                // same parameter are ignored.
                                if (!info.MessageHandlers.ContainsKey(paramType))
                                {
                                    info.AddHandler(mi, paramType, isTask, isAsyncMethod);
                                }
                                // Handlers returning a value that is not a Task still get
                                // registered, but the returned value is discarded, hence the
                                // warning.
                                if (!isTask && !returns)
                                {
                                    logger.Warning(string.Format(StringTable.GetString130(), soType.FullName, mi));
                                }
                            }
                        }
                    }
                    else
                    {
                        info.HasPreMessage |= HasOverridenHandler(mi, StringTable.GetString176());
                        info.HasPreMessageAsync |= HasOverridenHandler(mi, StringTable.GetString177());

                        info.HasPostMessage |= HasOverridenHandler(mi, StringTable.GetString178());
                        info.HasPostMessageAsync |= HasOverridenHandler(mi, StringTable.GetString179());
                    }
                }
                instType = instType.BaseType;
            } while (instType != typeof(ServerObject));

            return info;
        }

        /// <summary>
        /// Determines whether message handlers flagged with this attribute can receive
        /// client messages (i.e. from clients).
        /// </summary>
        /// <param name="methodInfo">The method to inspect.</param>
        /// <returns>True, if it should be able to handle client messages.</returns>
        public static bool AllowFromClient(MethodInfo methodInfo)
        {
            return Attribute.GetCustomAttribute(methodInfo, typeof(FromClientAttribute)) != null;
        }

        /// <summary>
        /// Determines whether message handlers flagged with this attribute can receive
        /// client session messages (i.e. from clients that have an active session).
        /// </summary>
        /// <param name="methodInfo">The method to inspect.</param>
        /// <returns>True, if it should be able to handle client session messages from a client that has a session.</returns>
        public static bool AllowClientSession(MethodInfo methodInfo)
        {
            return Attribute.GetCustomAttribute(methodInfo, typeof(ClientSessionAttribute)) != null;
        }
        /// <summary>
        /// Determines if the given messsageHandler has that defined in this class.
        /// </summary>
        /// <param name="method">The method to test.</param>
        /// <param name="methodName">The method name use as a reflection key.</param>
        /// <returns>True, if the method is defined in this class.</returns>
        public static bool HasOverridenHandler(MethodInfo method, string methodName)
        {
            if (method.Name == methodName)
            {
                ParameterInfo[] pi = method.GetParameters();
                if (pi.Length == 1 && pi[0].ParameterType == typeof(ServerObjectMessage))
                {
                    // Hook flags are true only when a subclass declares the hook, so the empty
                    // base implementations never count.
                    return method.DeclaringType != typeof(ServerObject);
                }
            }
            return false;
        }

        /// <summary>
        /// Gets all outcomes that have been added to this SO via LORVIBEX messages.
        /// </summary>
        /// <param name="so"></param>
        /// <returns></returns>
        public static List<Outcome> GetOutcomes(ServerObject so)
        {
            return so.outcomes;
        }

        /// <summary>
        /// Clears all outcomes that have been added to this SO via LORVIBEX messages.
        /// </summary>
        /// <param name="so"></param>
        /// <returns></returns>
        public static void ClearOutcomes(ServerObject so)
        {
            // A new list is assigned rather than cleared, so a list previously returned by
            // GetOutcomes keeps its contents.
            so.outcomes = new List<Outcome>();
        }

        /// <summary>
        /// Should only be called by a Core.  Set the ID of this ServerObject.
        /// </summary>
        /// <param name="ID"></param>
        public static void SetID(ServerObject so, SOID ID)
        {
            so.Id = ID;
        }

        /// <summary>
        /// Create a copy of a server object, keeping the source's ID.
        /// Useful in Local Mode and caching.
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static ServerObject Copy(ServerObject source)
        {
            if (source == null)
            {
                return null;
            }

            ServerObject value;
            var ser = MessagePackSerializer.Get(source.GetType(), msgPackContext);
            using (MemoryStream stream = new MemoryStream())
            {
                ser.Pack(stream, source);
                stream.Position = 0;
                value = ser.Unpack(stream) as ServerObject;
            }

            // Copying through MessagePack drops Id because it is marked MessagePackIgnore, so it
            // is restored here.
            SetID(value, source.Id);

            return value;
        }

        /// <summary>
        /// Serializes the SO to send over the network. Prepends a 4-byte version number
        /// of the object type, and then the serialized bytes.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static byte[] Serialize(ServerObject obj, ServerObjInfo info)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The version is taken from the registry for this exact type, so an older
                // registered type is stored with its own version number.
                byte[] versionBytes = BitConverter.GetBytes(info.GetVersion(obj.GetType()));
                stream.Write(versionBytes, 0, versionBytes.Length);

                var ser = MessagePackSerializer.Get(obj.GetType(), msgPackContext);
                ser.Pack(stream, obj);

                stream.Position = 0;
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Create a default server object from a type.
        /// </summary>
        /// <param name="type">Type to create.</param>
        /// <returns>Instance of the type created through the default constructor.</returns>
        public static ServerObject CreateDefault(Type type)
        {
            try
            {
                return Activator.CreateInstance(type) as ServerObject;
            }
            catch (TargetInvocationException te)
            {
                var e = te as Exception;
                if (e.InnerException != null)
                {
                    e = e.InnerException;
                }
                // Reports the constructor's own exception instead of the reflection wrapper.
                throw new Exception(StringTable.GetString180() + type.Name + StringTable.GetString181() + e.GetType().Name + StringTable.GetString182() + e.Message + StringTable.GetString182() + e.StackTrace);
            }
        }

        /// <summary>
        /// Deserializes a server object from the buffer.  Expects a 4-byte
        /// version number in the buffer before the serialized SO data.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="info"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public static ServerObject Deserialize(byte[] data, ServerObjInfo info, IGPFLogger logger)
        {
            var latestType = info.LatestType;
            // Missing or too-short data yields a fresh latest-version object instead of an error,
            // so never-saved objects start from defaults.
            if (data == null || data.Length < 4)
            {
                return CreateDefault(latestType);
            }

            ServerObject value;

            // Read with the platform byte order, matching BitConverter.GetBytes in Serialize; data
            // written on a machine of the other byte order would not round-trip.
            int version = BitConverter.ToInt32(data, 0);

            var prefix = info.Prefix;

            // read the version from the object state
            if (info.HasVersion(version))
            {
                var objType = info.GetSoType(version);

                try
                {
                    using (Stream stream = new MemoryStream())
                    {
                        // Skips the 4-byte version prefix written by Serialize.
                        stream.Write(data, 4, data.Length - 4);
                        stream.Position = 0;

                        var ser = MessagePackSerializer.Get(objType, msgPackContext);
                        value = ser.Unpack(stream) as ServerObject;

                        // should automatically update the version to latest type
                        if (objType == latestType)
                        {
                            // Data already at the latest version needs no migration.
                            return value;
                        }

                        // if we need to migrate the type
                        var migrated = AutoMigrate(value, info);
                        if (migrated != null)
                        {
                            return migrated;
                        }
                        logger.Error(string.Format(StringTable.GetString183(), prefix, version, info.LatestVersion, latestType.Name));
                    }
                }
                catch (Exception e)
                {
                    logger.Exception(e);
                }
            }
            else
            {
                logger.Error(string.Format(StringTable.GetString184(), version, prefix, latestType.Name));
            }

            // failsafe
            return CreateDefault(latestType);
        }

        /// <summary>
        /// Automigrates the server object to the latest version using migrator functions.
        /// </summary>
        /// <param name="fromObject">The object to convert to the latest version.</param>
        /// <param name="info">The server object information required for migration functions.</param>
        /// <returns>The migrated server object.</returns>
        private static ServerObject AutoMigrate(ServerObject fromObject, ServerObjInfo info)
        {
            // get the migrators needed to get from version to version!
            var migratorsNeeded = GetUpgradePath(fromObject.GetType(), info);
            // An empty path means no migrator chain reaches the stored type; null lets the caller
            // log it and fall back to a default object.
            if (migratorsNeeded.Count == 0)
            {
                return null;
            }
            var prev = (object)fromObject;

            // Migrators are collected from the latest type backwards, so the list is applied in
            // reverse. Example: for v1 to v3 the list holds [Migrate(v2)->v3, Migrate(v1)->v2],
            // and index 1 runs first.
            for (int i = migratorsNeeded.Count - 1; i >= 0; --i)
            {
                // apply the migrator method to upgrade from version to version
                prev = (migratorsNeeded[i].Invoke(null, new object[] { prev }));
            }
            // The final migrator returns the latest type, so this cast yields null only if the
            // chain returns something else.
            return prev as ServerObject;
        }

        /// <summary>
        /// Finds all SO migrator methods needed to migrate an SO from one version to another.
        /// </summary>
        /// <param name="fromObjectType">The SO instance type.</param>
        /// <param name="info">The server object information, required to determine which migration methods to find.</param>
        /// <returns>A list of migrator methods describing how to get from the fromObjectType version to the latest version of the SO.</returns>
        internal static List<MethodInfo> GetUpgradePath(Type fromObjectType, ServerObjInfo info)
        {
            List<MethodInfo> migrateMethods = new List<MethodInfo>();

            Dictionary<Type, int> versionDict = new Dictionary<Type, int>();
            foreach (int version in info.versions)
            {
                Type type = info.GetSoType(version);
                // Each registered type may appear under one version only; a duplicate type throws
                // on Add.
                versionDict.Add(type, version);
            }

            var toType = info.LatestType;

            FindMigratorsRecur(migrateMethods, toType, fromObjectType, versionDict);

            return migrateMethods;
        }

        /// <summary>
        /// Automatically finds migrator functions needed to migrate an SO to the latest version.
        /// This is a recursive function that walks the migrator chain backwards from latest type
        /// to the type of the SO currently.
        /// </summary>
        /// <param name="migrateMethods">The list of migrate methods to build up as the recursion happens.</param>
        /// <param name="currentType">The "to" type for the migration sequence.  Is the source type at the end of a complete migration function,
        /// and will eventually be the latest version of the SO.</param>
        /// <param name="fromType">The original SO type that we are migrating from.</param>
        /// <param name="versionDict">A dictionary of version numbers keyed by their SO type.</param>
        /// <returns>Returns true if fromType can be migrated to the currentType.</returns>
        private static bool FindMigratorsRecur(List<MethodInfo> migrateMethods, Type currentType, Type fromType, Dictionary<Type, int> versionDict)
        {
            // Both types must be registered versions of this prefix; an unregistered type throws
            // KeyNotFoundException here.
            var fromVersion = versionDict[fromType];
            var currentVersion = versionDict[currentType];

            var methodInfos = currentType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            foreach (var m in methodInfos)
            {
                // we want to look for Migrate_fromType methods only
                if (m.Name != StringTable.GetString185() ||
                    m.ReturnType != currentType)
                {
                    continue;
                }

                var parameters = m.GetParameters();

                // we want to look for methods with 1 parameter only.  it is the
                // object to convert to the target SO type.  we also
                // want the type to be a server object type that is registered.
                if (parameters.Length != 1)
                {
                    continue;
                }

                var paramType = parameters[0].ParameterType;
                if (!versionDict.ContainsKey(paramType))
                {
                    continue;
                }

                // skip migrators that aren't in the fromVersion <= version <= currentVersion
                // range.  note that since we are iterating over everything (static methods
                // in this type only), we run into all kinds of migration methods that
                // aren't relevant.
                var paramVersion = versionDict[paramType];

                // Only steps whose input version lies between the stored version and the current
                // target are considered, which keeps the search moving towards the stored type and
                // bounds the recursion.
                if (currentVersion < paramVersion || paramVersion < fromVersion)
                {
                    continue;
                }

                migrateMethods.Add(m);

                // we have a match!
                if (paramType == fromType)
                {
                    return true;
                }

                // try to go deeper!
                var needMigrate = FindMigratorsRecur(migrateMethods, paramType, fromType, versionDict);
                if (needMigrate)
                {
                    return true;
                }

                // undo the last step because this chain didn't work
                migrateMethods.RemoveAt(migrateMethods.Count - 1);
            }

            return false;
        }

    }

    /// <summary>
    /// Attribute for specifying a prefix and version on an SO.  Examples:
    /// [Register("p")]: this should be the latest implmentation of an SO with prefix, "p"
    /// [Register("p", 1)]: this should be registered with prefix "p", and version 1
    /// </summary>
    public class RegisterAttribute : Attribute
    {
        /// <summary>
        /// When used as [Register(prefix)], IsImplicitLatest is set to true.
        /// When used as [Register(prefix, version)], IsImplicitLatest is set to false.
        /// Implicit latest means this SO is the latest version.
        /// </summary>
        public IdPrefix Prefix { get; private set; }
        public int Version { get; private set; }
        public bool IsImplicitLatest { get; private set; }

        /// <summary>
        /// Use this constructor as [Register("prefix")] to specify the latest
        /// version SO.  Registry will use Activator to make one of these in 
        /// the database when it's asked to create the prefix.
        /// </summary>
        /// <param name="prefix">Prefix of the SO id eg [p1]</param>
        public RegisterAttribute(String prefix)
        {
            // Version 0 is passed for the implicit latest form; IsImplicitLatest marks it as
            // latest.
            this.SetValues(prefix, 0, true);
        }

        /// <summary>
        /// Use this constructor as as [Register("prefix", version)] to specify that 
        /// this SO is a plugin version, and these will be registered with the registry.
        /// Activator will not work on these types because they aren't attached to
        /// an ID.  They are only created during auto-upgrade of older SOs.
        /// </summary>
        /// <param name="prefix">Prefix of the SO id eg [p1]</param>
        /// <param name="version">Plugin version</param>
        public RegisterAttribute(String prefix, int version)
        {
            this.SetValues(prefix, version, false);
        }

        /// <summary>
        /// Constructor helper.
        /// </summary>
        /// <param name="prefix">ID prefix.</param>
        /// <param name="version">Plugin version, can be implicit if the SO is registered as latest.</param>
        /// <param name="isImplicitLatest">Is the SO is registered as latest.</param>
        private void SetValues(String prefix, int version, bool isImplicitLatest)
        {
            this.Prefix = new IdPrefix(prefix);
            this.Version = version;
            this.IsImplicitLatest = isImplicitLatest;
        }
    }

    /// <summary>
    /// Marks a server object handler as client-invokable via a normal
    /// decorator, e.g. [FromClient].  Otherwise, the server object will refuse
    /// to call the handler, or even send the message if it's never been called
    /// by the server before.
    /// </summary>
    public class FromClientAttribute : Attribute { }

    /// <summary>
    /// Marks a server object handler as client-invokable via a normal
    /// decorator, e.g. [ClientSession].  Otherwise, the server object will refuse
    /// to call the handler, or even send the message if it's never been called
    /// by the server before.
    /// </summary>
    public class ClientSessionAttribute : Attribute { }

    /// <summary>
    /// Marks a server object can be synced via sync middleware.
    /// </summary>
    public class SyncableAttribute : Attribute { }

    /// <summary>
    /// Marks a server object handler as running in the middleware
    /// <b>before</b> other handlers are called.  May return false to
    /// stop the call.
    /// </summary>
    public class MessageHookAttribute : Attribute
    {
        public bool isClientPredictable = false;
        public bool useInputSOs = false;
        public HookSecurity security;


        /// <summary>
        /// Marks a server object handler as running in the middleware
        /// <b>before</b> other handlers are called, enabling the handler to do powerful things, 
        /// like pipe, chain or block further handlers in the SO from receiving the message.
        /// </summary>
        /// <param name="hookSecurity">Defines the security rights of the handler.</param>
        /// <param name="isClientPredictable">True if the client is able to predict this hook running.</param>
        /// <param name="useInputSOs">True if the hook will need to take owned SO copies as input.  False
        /// if the owned SO copies are calculated "on the fly".</param>
        public MessageHookAttribute(HookSecurity hookSecurity, bool isClientPredictable = false, bool useInputSOs = false)
        {
            security = hookSecurity;
            this.isClientPredictable = isClientPredictable;
            this.useInputSOs = useInputSOs;
        }
    }

    /// <summary>
    /// Attribute used to specify which connection details to use for the server object's SO database.
    /// </summary>
    public class ServerObjectAuthAttribute : Attribute
    {
        /// <summary>
        /// The name of the SO database.
        /// </summary>
        public SOAuth soAuthType;

        /// <summary>
        /// The list of groups to share this sever object's SO database with.
        /// </summary>
        public string[] groups;

        /// <summary>
        /// Using this constructor, specifies that the server object can
        /// use the APIKeys.SO auth key for the SO database.
        /// </summary>
        /// <param name="soAuthType">See <see cref="SOAuth" /></param>
        public ServerObjectAuthAttribute(SOAuth soAuthType)
        {
            this.soAuthType = soAuthType;
        }

        /// <summary>
        /// Using this constructor, specifies that the server object can
        /// use the APiKeys.SO auth key for the SO database but has access
        /// to share with some groups. This could be used, for instance,
        /// if the over all SO database are the quests of the game but
        /// it is difficult or impossible to specify objects owned in
        /// arrays using client permissions so each quest has their own group.
        /// </summary>
        /// <param name="soAuthType">See <see cref="SOAuth" /></param>
        /// <param name="groups">A params array.  The groups to share the resulting server object database with.</param>
        public ServerObjectAuthAttribute(SOAuth soAuthType, params string[] groups)
        {
            this.soAuthType = soAuthType;
            this.groups = groups;
        }
    }

    /// <summary>
    /// Indicates that this field should have sub-fields loaded when the SO is initially fetched.
    /// This uses database-level lookup, like as if the field was [AssignId] before normalization.
    /// Only works with SO-ID-based properites: SOID, List&lt;SOID&gt;, Dictionary&lt;string, SOID&gt;, or Dictionary&lt;int, SOID&gt;.
    /// </summary>
    public class ExpandDataAttribute : Attribute
    {
        /// <summary>
        /// If set to true, collection types like List&lt;SOID&gt; or 
        /// Dictionary&lt;string, SOID&gt; will recursively find all downstream
        /// ID objects and fetch the data until the max recursion depth
        /// is reached.  If false, will only expand one level. The 
        /// maximum recursion depth is 100.
        /// </summary>
        public bool recursiveCollection = false;

        /// <summary>
        /// Max recursion depth of the expansion.  Doesn't matter with
        /// simple SOIDs.  -1 means to expand all the way until
        /// 100 hops have been made.  0 stops the expansion from
        /// happening at all.
        /// </summary>
        public int maxDepth = -1;

        /// <summary>
        /// Expands any child SO IDs up to 100 hops if they are all of the consistent SO type.
        /// </summary> 
        public ExpandDataAttribute() { }

        /// <summary>
        /// Sets the recursion options for expanding the SO IDs in this SO.
        /// </summary>
        /// <param name="recursiveCollection">If true, will recursively expand top-level collections of IDs.</param>
        /// <param name="maxDepth">How many hops to expand.</param>
        public ExpandDataAttribute(bool recursiveCollection, int maxDepth = -1)
        {
            this.recursiveCollection = recursiveCollection;
            this.maxDepth = maxDepth;
        }
    }

    /// <summary>
    /// Marks a field in a server object as ignored by the automatic database store / retrieval.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class DataStoreIgnoreAttribute : Attribute { }

    /// <summary>
    /// Marks a message as not predictable. Reasons for this might include
    /// randomness or arbitrary timing-related considerations.
    /// </summary>
    public class UnpredictableAttribute : Attribute { }
}
