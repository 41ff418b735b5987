/*
 * Builds a registry of server object types, message hooks, startup objects and message order by
 * reflecting over the customer assembly once per process, then answers lookups from static
 * dictionaries. Initialize scans the types, builds each registered object's handler info,
 * registers the generated MessagePack serializers, reads the generated message order, and then
 * copies hook traits into the handler infos. That order matters, because later steps read what
 * earlier ones filled. At run time RunMessageHooks gathers the hooks that match a message through
 * its interfaces and base classes and invokes them one after another. GetPrefix, GetType and
 * GetInfo call Initialize first, and a set of helpers turns JWT payload fields into hashed ID
 * suffixes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Security.Authentication;
using System.Reflection;
using System.Security;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;
using MsgPack.Serialization;
namespace LORVIBEX.ServerObjects
{
    public static partial class Registry
    {
        /// <summary>
        /// Assembly name that Initialize, GetAllAuthServerIds and Warm pass to Assembly.Load; the
        /// generated-code constants below are joined with generatedCodeNamespace into full type
        /// names.
        /// </summary>
        public const string customerLibName = "customerServerObjects";
        public const string generatedCodeNamespace = "LORVIBEX.Generated";
        public const string registerSerializersClassName = "MessagePackRegistration";
        public const string registerServerObjectSerializersMethodName = "RegisterServerObjectSerializers";
        public const string registerSoMessageSerializersMethodName = "RegisterSoMessageSerializers";
        public const string pregeneratedMapsClassName = "GeneratedServerObjectInfo";
        public const string ORDERED_MESSAGE_TYPES_NAME = "orderedMessageTypes";
        public const string serverOrderedMessagesClassName = "ServerMessageList";
        public const string clientOrderedMessagesClassName = "ClientMessageList";
        public const string serverObjectMessageMapFilename = "ServerObjectMessageMap.cs";
        public const string serverObjectMessageMapClassname = "ServerObjectMessageMap";

        /// <summary>
        /// One ServerObjInfo per IdPrefix, holding the versioned and implicit-latest types and,
        /// after BuildMessageHandlerInfos, the handler info.
        /// </summary>
        static Dictionary<IdPrefix, ServerObjInfo> infoDict = new Dictionary<IdPrefix, ServerObjInfo>();
        /// <summary>
        /// Reverse map from each registered ServerObject subclass to its prefix. Lookups need the
        /// exact runtime type, so base types are not searched.
        /// </summary>
        static Dictionary<Type, IdPrefix> typeIdDict = new Dictionary<Type, IdPrefix>();
        /// <summary>
        /// At most one hook per message type, where the key may be a class or an interface. The
        /// first hook registered for a key is kept.
        /// </summary>
        static Dictionary<Type, HookMethodMetaData> hookDict = new Dictionary<Type, HookMethodMetaData>();
        /// <summary>
        /// Filled by the two message-order readers and keyed by Type.FullName; GetMessageType reads
        /// it.
        /// </summary>
        static Dictionary<string, Type> messageTypeDict = new Dictionary<string, Type>();
        static HashSet<Type> startupObjectsToInitialize = new HashSet<Type>(); 
        static bool warmDone = false;
        static IGPFLogger logger;

        public static bool Initialized { get; private set; } = false;
        
        /// <summary>
        /// Always reports true, so Initialize, GetAllAuthServerIds and Warm take the branch that
        /// loads customerLibName by name.
        /// </summary>
        static bool IsCustomerServerObjAssemblyPresent()
        {
            return true;
        }

        static void AddInfo(Assembly assembly)
        {
            // Any exception, whether from GetTypes or from one of the Add helpers, ends the walk
            // for this assembly and is logged as this warning. Types processed before it stay
            // registered.
            try
            {
                foreach (var type in assembly.GetTypes())
                {
                    // Runs before the abstract and interface filter, because static hook methods
                    // may live on abstract or static classes.
                    AddHooks(type);
                    if (!type.IsAbstract && !type.IsInterface)
                    {
                        AddSO(type);
                        AddStartupObj(type);
                        AddHookInputProvider(type);
                    }
                }
            }
            catch
            {
                logger.Warning("Skipping inspection of assembly without valid permissions: " + assembly.GetName());
            }
        }

        static void BuildMessageHandlerInfos(IGPFLogger logger)
        {
            // Needs a complete infoDict, because each info's LatestType depends on every version
            // registered for its prefix.
            foreach (var kv in infoDict)
            {
                var info = kv.Value;
                info.messageHandlerInfo = ServerObject.GetHandlerInfo(info.LatestType, logger);
            }
        }

        static void AddSO(Type t)
        {
            if (!t.IsSubclassOf(typeof(ServerObject)))
            {
                return;
            }

            // Subclasses without RegisterAttribute are ignored, so they get no prefix and
            // GetInfo(Type) rejects them.
            var attr = t.GetCustomAttribute<RegisterAttribute>();
            if (attr != null)
            {
                var prefix = attr.Prefix;
                if (!infoDict.ContainsKey(prefix))
                {
                    infoDict.Add(prefix, new ServerObjInfo { Prefix = prefix });
                }

                var info = infoDict[prefix];
                if (attr.IsImplicitLatest)
                {
                    // Only one implicit-latest type is allowed per prefix. A second one is logged,
                    // and the first stays.
                    if (info.ImplicitVersion)
                    {
                        var existingType = info.ImplicitLatestType.Name;
                        logger.Error($"Multiple types registered as implicitLatest with IdPrefix {prefix}: {existingType} and {t.Name}. Message types must be unique.");
                    }
                    else
                    {
                        info.SetImplicitLatest(t);
                    }
                }
                else
                {
                    // Same rule per explicit version: a duplicate version is logged and the first
                    // type keeps the slot.
                    if (info.HasVersion(attr.Version))
                    {
                        var existingType = info.GetSoType(attr.Version).Name;
                        logger.Error($"Multiple types registered with IdPrefix : {prefix}, Version: {attr.Version}. Message types must be unique: {existingType} and {t.Name}");
                    }
                    else
                    {
                        info.SetVersion(attr.Version, t);
                    }
                }

                // Runs even when the type was rejected as a duplicate above, so typeIdDict still
                // maps that type to the prefix.
                typeIdDict.Add(t, attr.Prefix);
            }
        }

        static void AddStartupObj(Type t)
        {
            if (t.IsSubclassOf(typeof(Startup)) && !startupObjectsToInitialize.Contains(t))
            {
                startupObjectsToInitialize.Add(t);
            }
        }

        static void AddHooks(Type t)
        {
            // Only static methods declared on t are returned, because FlattenHierarchy is absent.
            // Each class is therefore scanned for its own hooks only.
            var methods = t.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            foreach (var m in methods)
            {
                var attr = m.GetCustomAttribute<MessageHookAttribute>();
                if (attr != null)
                {
                    try
                    {
                        var hookInfo = HookMethodMetaData.ExtractMetaData(m, logger);
                        // Initialize scans MessageHooks before the customer assembly, so a
                        // built-in hook wins any clash over the same message type.
                        if (!hookDict.ContainsKey(hookInfo.MessageType))
                        {
                            hookDict.Add(hookInfo.MessageType, hookInfo);
                        }
                        else
                        {
                            var existingHook = hookDict[hookInfo.MessageType];
                            // A second hook for the same message type is only logged. The hook
                            // stored first stays in hookDict.
                            if (existingHook != hookInfo)
                            {
                                logger.Error($"Duplicate hook implementation: type={t.Name}, method={m.Name}. Already defined in overridden class: type={existingHook.HookMethod.DeclaringType}, method={existingHook.HookMethod.Name}");
                            }
                        }
                    }
                    catch (InvalidHookException e)
                    {
                        logger.Error("Ignoring custom hook: " + e.Message);
                    }
                }
            }
        }

        static void AddHookInputProvider(Type t)
        {
            // Filters on the interface, not on a base class; AddInfo has already dropped abstract
            // types and interfaces.
            if (!typeof(IMessageHookInputProvider).IsAssignableFrom(t))
            {
                return;
            }

            IMessageHookInputProvider provider;
            try
            {                
                // Needs a parameterless constructor. Any failure, including an exception thrown
                // inside that constructor, is reported as a missing default constructor.
                provider = Activator.CreateInstance(t) as IMessageHookInputProvider;
            }
            catch
            {
                logger.Error($"Type: {t.Name} has no default constructor.");
                return;
            }

            // Merges this provider's SOIDs into the shared HookInputSOs list and skips IDs that
            // are already there.
            foreach (var soid in provider.SOIDs)
            {
                if (!HookInputSOs.inputSOids.Contains(soid))
                {
                    HookInputSOs.inputSOids.Add(soid);
                }
            }
        }

        /// <summary>
        /// Must run after BuildMessageHandlerInfos, since it reads messageHandlerInfo from every info.
        /// </summary>
        public static void PutHookInfoInSoHandlerInfo()
        {
            foreach (var kv in infoDict)
            {
                var info = kv.Value;
                var soMessageTypes = info.messageHandlerInfo.MessageHandlers;
                foreach (var soMessageType in soMessageTypes)
                {
                    var messageType = soMessageType.Key;
                    var handlerInfo = soMessageType.Value;
                    // Resets the prediction for each handler before adding up its hooks. Any one
                    // UNPREDICTABLE hook makes the result UNPREDICTABLE, and otherwise any hook
                    // makes it CORRECTABLE. For example, hooks [CORRECTABLE, UNPREDICTABLE] and
                    // [UNPREDICTABLE, CORRECTABLE] both end as UNPREDICTABLE, because the else-if
                    // only moves away from NO_HOOK.
                    handlerInfo.HookPredictionType = HookPrediction.NO_HOOK;
                    var messageTypeHooks = GetHookInfoPerType(messageType);
                    handlerInfo.hooks = messageTypeHooks;
                    foreach (var hook in messageTypeHooks)
                    {
                        if (hook.Prediction == HookPrediction.UNPREDICTABLE) handlerInfo.HookPredictionType = HookPrediction.UNPREDICTABLE;
                        else if (handlerInfo.HookPredictionType == HookPrediction.NO_HOOK) handlerInfo.HookPredictionType = HookPrediction.CORRECTABLE;
                        // The three flags are combined with OR, so a single hook that returns a
                        // Task, needs server secrets or uses input SOs sets the flag for the whole
                        // handler.
                        handlerInfo.HasTaskHook |= hook.ReturnsTask;
                        handlerInfo.HasServerSecretHook |= hook.Security == HookSecurity.SERVER_SECRET;
                        handlerInfo.HookRequiresInputSOs |= hook.UsesInputSOs;
                    }
                }
            }
        }

        /// <summary>
        /// Does not call Initialize and uses the dictionary indexers directly, so an unregistered
        /// object type throws KeyNotFoundException.
        /// </summary>
        public static HookPrediction GetHookPredictionType(ServerObject so, ServerObjectMessage message)
        {
            var soType = so.GetType();
            var soTypePrefix = typeIdDict[soType];
            var info = infoDict[soTypePrefix];
            var messageType = message.GetType();
            return info.messageHandlerInfo.GetPredictionType(messageType);
        }

        public static async Task<bool> RunMessageHooks(
            ServerObjectMessage message, ServerObject so, IGPFLogger logger, ITimeService timeService)
        {
            var messageType = message.GetType();
            // Hooks run in the order GetHookInfoPerType returns them. Each one is awaited before
            // the next starts, and an exception stops the rest.
            var messageTypeHooks = GetHookInfoPerType(messageType);
            foreach (var messageTypeHook in messageTypeHooks)
            {
                // Server-secret hooks are refused for syncable objects or
                // client-session handlers, so secret-only logic never runs where clients could see
                // it.
                var info = GetInfo(so.Id);
                var isClientSessionHandler = false;
                if (info.messageHandlerInfo.MessageHandlers.ContainsKey(message.GetType()))
                {
                    var handler = info.messageHandlerInfo.MessageHandlers[message.GetType()];
                    isClientSessionHandler = handler.ClientSession;
                }
                if (messageTypeHook.Security == HookSecurity.SERVER_SECRET && (info.isSyncable || isClientSessionHandler))
                {
                    var subclassMessageTypeName = (messageTypeHook.MessageType == message.GetType()) ? message.GetType().Name : (message.GetType().Name + " (extends " + messageTypeHook.MessageType.Name + ")");
                    var hookName = messageTypeHook.HookMethod.DeclaringType.Name + "." + messageTypeHook.HookMethod.Name;
                    var msg = $"Security violation. Attempt to handle non server secret kind message (type={subclassMessageTypeName}) in hook({hookName}/{messageTypeHook.Security}).";
                    throw new SecurityException(msg);
                }
                object[] args;
                // A hook that takes a context gets a two-element array with context and message at
                // the indexes ExtractMetaData recorded. Without a context, the message is the only
                // argument.
                if (messageTypeHook.HookContextParamIndex >= 0)
                {
                    IHookContext context;
                    // Hooks that declare they use input SOs get a HookContext, and the others get
                    // HookContextNoInputSOs. Both carry the same logger, object and time service.
                    if (messageTypeHook.UsesInputSOs)
                    {
                        context = new HookContext
                        {
                            Logger = logger,
                            Self = so,
                            TimeService = timeService
                        };
                    }
                    else
                    {
                        context = new HookContextNoInputSOs
                        {
                            Logger = logger,
                            Self = so,
                            TimeService = timeService
                        };
                    }
                    args = new object[2];
                    args[messageTypeHook.HookContextParamIndex] = context;
                    args[messageTypeHook.MessageParamIndex] = message;
                }
                else
                {
                    args = new object[] { message };
                }
                // Static invocation with a null target, which works because AddHooks collects only
                // static methods.
                var hookResult = messageTypeHook.HookMethod.Invoke(null, args);
                if (messageTypeHook.ReturnsTask)
                {
                    await (hookResult as Task);
                }
            }
            // True whenever at least one hook matched the message type. That stays true when the
            // hooks ran but did nothing.
            return messageTypeHooks.Count > 0;
        }

        /// <summary>
        /// Builds new instances on every call. The HashSet gives no set order for construction or
        /// Start, and it relies on Initialize having set logger.
        /// </summary>
        public static List<Startup> GetStartupObjects(ITimeService timeService)
        {
            var startupObjects = new List<Startup>();
            foreach (var t in startupObjectsToInitialize)
            {
                try
                {
                    // A type whose constructor throws is logged and left out of the returned list.
                    var o = Activator.CreateInstance(t) as Startup;
                    startupObjects.Add(o);
                }
                catch (Exception e)
                {
                    logger.Exception(e);
                }
            }

            foreach (var o in startupObjects)
            {
                // Each startup object gets its own ServerEnv. If Start throws, the error is logged
                // and the object is still returned.
                var env = new ServerEnv();
                try
                {
                    o.Start(logger, env, timeService);
                }
                catch (Exception e)
                {
                    logger.Exception(e);
                }
            }

            return startupObjects;
        }
    
        /// <summary>
        /// Returns hooks registered for the message's interfaces first, then class hooks from the
        /// most basic ancestor down to the message's own type. For example, with C : B : A and
        /// hooks on A and C, the walk collects [C, A] and the reversed loop yields [A, C].
        /// </summary>
        static List<HookMethodMetaData> GetHookInfoPerType(Type messageType)
        {
            var candidates = new List<HookMethodMetaData>();
            var interfaces = messageType.GetInterfaces();
            foreach (var i in interfaces)
            {
                if (hookDict.ContainsKey(i))
                {
                    var hook = hookDict[i];
                    candidates.Add(hook);
                }
            }

            var closestAncestor = messageType;
            var baseHooks = new List<HookMethodMetaData>();
            // Walks up to System.Object, whose BaseType is null, so a hook keyed on object would
            // match every message.
            do
            {
                if (hookDict.ContainsKey(closestAncestor))
                {
                    baseHooks.Add(hookDict[closestAncestor]);
                }

                closestAncestor = closestAncestor.BaseType;
            }
            while (closestAncestor != null);

            for (var i = baseHooks.Count - 1; i >= 0; i--)
            {
                candidates.Add(baseHooks[i]);
            }

            return candidates;
        }

        static void DoWarm(Assembly customerAssembly)
        {
            // The generated registration class is optional. Without it, no MessagePack serializers
            // are registered here.
            var registrationClass = customerAssembly.GetType(generatedCodeNamespace+"."+registerSerializersClassName);
            if (registrationClass != null)
            {
                MethodInfo soSerializerRegistrationMethod = registrationClass.GetMethod(registerServerObjectSerializersMethodName);
                // Server object serializers and message serializers go into two separate contexts:
                // ServerObject.msgPackContext and ServerObjectMessage.msgPackContext.
                soSerializerRegistrationMethod.Invoke(null, new object[] { ServerObject.msgPackContext });
                MethodInfo msgSerializerRegistrationMethod = registrationClass.GetMethod(registerSoMessageSerializersMethodName);
                msgSerializerRegistrationMethod.Invoke(null, new object[] { ServerObjectMessage.msgPackContext });
            }
        }

        static void DoDynamicReadMessageOrder(Assembly customerAssembly)
        {
            var pregeneratedMapsClass = customerAssembly.GetType(generatedCodeNamespace + "." + pregeneratedMapsClassName);
            if (pregeneratedMapsClass != null)
            {
                FieldInfo orderedMessagesFieldInfo = pregeneratedMapsClass.GetField(ORDERED_MESSAGE_TYPES_NAME);
                // The generated field holds type names as strings, which are resolved below in the
                // customer assembly first and then through Type.GetType.
                var orderedMessagesTypeNames = orderedMessagesFieldInfo.GetValue(null) as List<string>;
                var orderedMessages = new List<Type>();
                foreach(var messageTypeName in orderedMessagesTypeNames)
                {
                    var type = customerAssembly.GetType(messageTypeName);
                    if (type == null)
                    {
                        type = Type.GetType(messageTypeName);
                    }
                    if (type == null)
                    {
                        // An unresolved name becomes typeof(object), so the list keeps one entry
                        // per name in the original order. messageTypeDict then maps
                        // "System.Object" to object.
                        type = typeof(object);
                    }
                    orderedMessages.Add(type);
                    messageTypeDict[type.FullName] = type;
                }

                ServerObjectMessage.SetOrderedMessageTypes(orderedMessages);
            }
        }

        private static void DoReadMessageOrder(string className, string fieldName)
        {
            bool isMessageClassFound = false;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Assembly.GetType needs a namespace-qualified name, so this plain class name only
                // matches a class declared outside any namespace. The first assembly that has it
                // wins.
                var messageMapClass = assembly.GetType(className);
                if (messageMapClass != null)
                {
                    isMessageClassFound = true;
                    var fieldInfo = messageMapClass.GetField(fieldName);
                    // Unlike the dynamic reader, this field already holds Type objects, so no name
                    // resolution is needed.
                    var orderedMessages = fieldInfo.GetValue(null) as List<Type>;
                    foreach (var type in orderedMessages)
                    {
                        messageTypeDict[type.FullName] = type;
                    }
                    ServerObjectMessage.SetOrderedMessageTypes(orderedMessages);
                    break;
                }
            }
            if (!isMessageClassFound)
            {
                throw new Exception("Expected class could not be found: " + className + ". Verify that the correct LORVIBEXPackage is being used.");
            }
        }

        /// <summary>
        /// The logger is replaced on every call, even after initialization; callers that omit it
        /// get a new UnityLogger.
        /// </summary>
        public static void Initialize(IGPFLogger logger = null, AuthServerConfigs authServerConfigs = null)
        {
            if (logger == null)
            {
                logger = new LORVIBEX.Unity.UnityLogger();
            }

            // Assigned before the Initialized check, so a later call with a different logger
            // redirects logging for every static helper here.
            Registry.logger = logger;
            if (Initialized)
            {
                return;
            }
            // Set before the work starts, so any call that reaches Initialize again during setup,
            // through GetInfo for example, returns at once. If a later step throws, the flag stays
            // set and later calls do not retry.
            Initialized = true;
            // Switches the default MsgPack-Cli context to map-based objects and enums serialized
            // by name.
            SerializationContext.Default.SerializationMethod = SerializationMethod.Map;
            SerializationContext.Default.EnumSerializationOptions.SerializationMethod = EnumSerializationMethod.ByName;
            if (IsCustomerServerObjAssemblyPresent())
            {
                // The built-in MessageHooks are registered before any customer hook, so they take
                // precedence when both target one message type.
                AddHooks(typeof(MessageHooks));

                var assemblyName = new AssemblyName(customerLibName);
                var customerAssembly = Assembly.Load(assemblyName);

                AddInfo(customerAssembly);
                // Must follow AddInfo and come before PutHookInfoInSoHandlerInfo, which reads
                // every messageHandlerInfo set here.
                BuildMessageHandlerInfos(logger);
                DoWarm(customerAssembly);
                // Fills messageTypeDict and the ordered message list from the customer assembly's
                // pregenerated class.
                DoDynamicReadMessageOrder(customerAssembly);
                PutHookInfoInSoHandlerInfo();
                Auth.Initialize(customerAssembly, authServerConfigs, logger);
            }
            else
            {
                // Scans every loaded assembly. Serializers are registered and Auth is initialized
                // once per assembly before the handler infos are built.
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    AddInfo(assembly);
                    DoWarm(assembly);
                    Auth.Initialize(assembly, authServerConfigs, logger);
                }
                BuildMessageHandlerInfos(logger);
                DoReadMessageOrder(serverObjectMessageMapClassname, ORDERED_MESSAGE_TYPES_NAME);
                PutHookInfoInSoHandlerInfo();
            }
        }

        /// <summary>
        /// Does not call Initialize. It asks Auth for server IDs straight from the assembly or
        /// assemblies.
        /// </summary>
        public static List<string> GetAllAuthServerIds()
        {
            var auths = new List<string>();
            if (IsCustomerServerObjAssemblyPresent())
            {
                var assemblyName = new AssemblyName(customerLibName);
                var customerAssembly = Assembly.Load(assemblyName);

                auths.AddRange(Auth.ListAllAuthServerIds(customerAssembly));
            }
            else
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    auths.AddRange(Auth.ListAllAuthServerIds(assembly));
                }
            }
            return auths;
        }

        public static List<SOID> GetHookInputSoids()
        {
            // Initializes first because HookInputSOs is filled during the type scan. It returns a
            // copy, so callers cannot change the shared list.
            Initialize();
            return new List<SOID>(HookInputSOs.inputSOids);
        }

        public static void Warm()
        {
            // Guarded by its own flag. Initialize calls DoWarm without setting warmDone, so
            // calling Warm after Initialize runs the registration a second time.
            if (warmDone)
            {
                return;
            }
            warmDone = true;
            if (IsCustomerServerObjAssemblyPresent())
            {
                var assemblyName = new AssemblyName(customerLibName);
                var customerAssembly = Assembly.Load(assemblyName);
                DoWarm(customerAssembly);
            }
        }

        public static IdPrefix GetPrefix(Type t)
        {
            Initialize();
            if (!typeIdDict.ContainsKey(t))
            {
                // Throws a plain Exception, whereas GetInfo(Type) throws ArgumentException for the
                // same unregistered-type case.
                throw new Exception($"Type {t} is not registered with an IdPrefix.");
            }
            return typeIdDict[t];
        }

        public static IdPrefix GetPrefix<T>()
        {
            return GetPrefix(typeof(T));
        }

        public static Type GetType(SOID soID)
        {
            var idPrefix = soID.Prefix;
            Initialize();
            // An unknown prefix surfaces as KeyNotFoundException from the indexer, not as the
            // ArgumentException that GetInfo throws.
            return infoDict[idPrefix].LatestType;
        }

        public static ServerObjInfo GetInfo(IdPrefix prefix)
        {
            Initialize();
            if (!infoDict.ContainsKey(prefix))
            {
                throw new ArgumentException("Unknown IdPrefix: " + prefix);
            }
            return infoDict[prefix];
        }

        public static ServerObjInfo GetInfo(SOID soID)
        {
            return GetInfo(soID.Prefix);
        }

        public static ServerObjInfo GetInfo(Type type)
        {
            Initialize();
            // Exact type match only. A subclass of a registered type that has no RegisterAttribute
            // of its own is rejected.
            if (!typeIdDict.ContainsKey(type))
            {
                throw new ArgumentException("Unregistered type passed as ServerObject: " + type.Name);
            }
            var prefix = typeIdDict[type];
            return infoDict[prefix];
        }

        public static string CombineFields(string token, ICollection<string> keys)
        {
            // Decodes the token payload as JSON into a dictionary whose values keep the types
            // Json.NET gives them.
            string json = Jose.JWT.Payload(token, true);
            Dictionary<string, object> decodedToken = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            var fields = new List<object>();
            // Values are joined with ":" in the collection's iteration order. For example, keys
            // [sub, tenant] with values u1 and t9 give "u1:t9", so the order of keys changes the
            // result.
            foreach (var k in keys)
            {
                if (!decodedToken.ContainsKey(k))
                {
                    throw new ArgumentException("Descriminator field " + k + " does not exist in token.");
                }
                fields.Add(decodedToken[k]);
            }
            return string.Join(":", fields);
        }

        public static T GetField<T>(string token, string key)
        {
            string json = Jose.JWT.Payload(token, true);
            Dictionary<string, object> decodedToken = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            // A missing key returns default(T) and does not throw, unlike CombineFields.
            if (!decodedToken.ContainsKey(key))
            {
                return default(T);
            }
            var field = decodedToken[key];
            try
            {
                // An unboxing cast: Json.NET stores whole numbers as long, so GetField<int> on a
                // numeric claim fails here and returns 0.
                return (T)field;
            }
            catch
            {
                return default(T);
            }
        }

        public static IdSuffix HashSuffix(String suffix)
        {
            using (MD5 md5 = MD5.Create())
            {
                // Characters outside ASCII are encoded as '?' before hashing. The 16-byte MD5
                // digest becomes 24 Base64 characters, which IdSuffix.Clean then rewrites.
                byte[] data = Encoding.ASCII.GetBytes(suffix);
                byte[] hash = md5.ComputeHash(data);
                var fullBase64 = Convert.ToBase64String(hash);
                return IdSuffix.Clean(fullBase64);
            }
        }

        public static string UncleanId(string cleanedId)
        {
            // Maps "_" to "/", "-" to "+" and every "col" to ":". For example, "x_y-zcolw" becomes
            // "x/y+z:w".
            return cleanedId.Replace("_", "/").Replace("-", "+").Replace("col", ":");
        }

        public static string GetUniqueSuffix(string token, ICollection<string> keys)
        {
            // Combines the named claims, hashes them and returns the cleaned suffix, so equal
            // claim values always produce the same suffix.
            var combined = CombineFields(token, keys);
            var res = HashSuffix(combined);
            return res.ToString();
        }
        
        private static Dictionary<string, string> GetUrlQueryParams(string uri)
        {
            var res = new Dictionary<string, string>();
            // Needs an absolute URI, since new Uri throws on a relative one. The query is returned
            // still escaped.
            Uri myUri = new Uri(uri);
            string queryStr = myUri.GetComponents(UriComponents.Query, UriFormat.UriEscaped);
            if (!string.IsNullOrEmpty(queryStr))
            {
                string[] queryParams = queryStr.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string param in queryParams)
                {
                    string[] keyValuePair = param.Split('=');
                    // Keeps only parts with exactly one "=" and a non-empty key, and a later
                    // duplicate key overwrites an earlier one. For example, "?a=1&b=&c=x=y" gives
                    // a="1" and b="", and drops c.
                    if (keyValuePair.Length == 2 && !string.IsNullOrEmpty(keyValuePair[0]))
                    {
                        res[keyValuePair[0]] = keyValuePair[1];
                    }
                }
            }
            return res;
        }

        public static async Task<UserAuth> OnAuth(string token, DateTime now, IGPFLogger logger)
        {
            var user = await Auth.Verify(token, now, logger);
            // A null result from Auth.Verify becomes an InvalidCredentialException, so callers
            // never receive a null user.
            if(user == null)
            {
                throw new InvalidCredentialException();
            }
            return user;
        }

        public static Type GetMessageType(string fullName)
        {
            // Returns null for names that neither message-order reader recorded.
            if(messageTypeDict.TryGetValue(fullName, out var type)){
                return type;
            }
            return null;
        }
    }
}
