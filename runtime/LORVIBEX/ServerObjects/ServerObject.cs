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
    public abstract partial class ServerObject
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
