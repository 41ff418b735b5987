using App.Caching;
using App.Text;
using LORVIBEX.Auth;
using LORVIBEX.ServerObjects.HookInputProviders;
using MsgPack.Serialization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;
using Jose;
using UnityEngine;

namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// Static registry filled once by Initialize; lookups call Initialize first, so the first
    /// lookup triggers assembly scanning if nothing has done so yet.
    /// </summary>
    public static class Registry
    {
        ////////////////////////////////////
        // state
        private static Dictionary<IdPrefix, ServerObjInfo> infoByPrefix = new Dictionary<IdPrefix, ServerObjInfo>();
        /// <summary>
        /// Every registered type maps to its prefix, whatever its version.
        /// </summary>
        private static Dictionary<Type, IdPrefix> prefixByType = new Dictionary<Type, IdPrefix>();
        /// <summary>
        /// Keyed by the message type or interface the hook accepts; only the first hook registered
        /// for a message type is kept.
        /// </summary>
        private static Dictionary<Type, HookRegistration> messageHookInfo = new Dictionary<Type, HookRegistration>();
        /// <summary>
        /// Filled only from the ordered message list, so GetMessageType finds only types named in
        /// that list.
        /// </summary>
        private static Dictionary<string, Type> typeByFullName = new Dictionary<string, Type>();

        /// <summary>
        /// A set, so a startup type found twice is created and started only once.
        /// </summary>
        private static HashSet<Type> type_Startup = new HashSet<Type>();
        private static bool _initialized = false;
        /// <summary>
        /// Guards Warm separately from Initialize, so warming can run before or after
        /// initialization.
        /// </summary>
        private static bool warmed = false;
        public static bool Initialized
        {
            get => _initialized;
            private set => _initialized = value;
        }

        private static IGPFLogger logger;


        //////////////////////////////////////////////////////////////////
        // constants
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

        //////////////////////////////////////////////////////////////////
        // Initialization

        private static bool isEditor()
        {
            return false;
        }

        private static void ProcessAssembly(Assembly a)
        {
            try
            {
                // GetTypes throws when any type in the assembly fails to load; the catch below
                // then skips the whole assembly with a warning.
                foreach (var type in a.GetTypes())
                {
                    // Static hook methods may live on abstract or static classes, so hooks are
                    // scanned before the abstract filter.
                    ProcessHookClass(type);

                    // only classes concern us here
                    if (type.IsAbstract || type.IsInterface) continue;

                    ProcessServerObject(type);
                    Processstartup(type);
                    ProcessHookInputType(type);
                }
            }
            catch
            {
                logger.Warning($"LORVIBEX: Failed to Process assembly {a.GetName()}");
            }
        }

        // since messages can have multiple versions the handler registry and
        // hook registry cannot be done at the time of type registration. This
        // needs to be initialized at the loggin after all of the messages have
        // been registered.
        private static void FinalizeMessageHandlerRegistry(IGPFLogger logger)
        {
            foreach (var prefixAndInfo in infoByPrefix)
            {
                ServerObjInfo info = prefixAndInfo.Value;
                // Handler info is taken from the latest type only, so handlers of older versions
                // of a prefix are not consulted here.
                info.messageHandlerInfo = ServerObject.GetHandlerInfo(info.LatestType, logger);
            }
        }

        private static void ProcessServerObject(Type type)
        {
            // IsSubclassOf excludes ServerObject itself; only derived types can be registered.
            if (type.IsSubclassOf(typeof(ServerObject)))
            {
                RegisterAttribute reg = type.GetCustomAttribute<RegisterAttribute>();
                if (reg != null)
                {
                    IdPrefix prefix = reg.Prefix;

                    if (!infoByPrefix.ContainsKey(prefix))
                    {
                        infoByPrefix.Add(prefix, new ServerObjInfo { Prefix = prefix });
                    }
                    ServerObjInfo info = infoByPrefix[prefix];

                    // A duplicate implicit or versioned registration is logged and skipped, but
                    // the type still reaches prefixByType below.
                    if (reg.IsImplicitLatest)
                    {
                        if (info.ImplicitVersion)
                        {
                            string existingType = info.ImplicitLatestType.Name;
                            logger.Error($"The prefix '{prefix}' is set as implicit in multiple types '{existingType}' and '{type.Name}'");
                        }
                        else
                        {
                            info.SetImplicitLatest(type);
                        }
                    }
                    else
                    {
                        if (info.HasVersion(reg.Version))
                        {
                            string existingType = info.GetSoType(reg.Version).Name;
                            logger.Error($"The prefix '{prefix}' is already registered with version '{reg.Version}' to type '{existingType}'. Type '{type.Name}' cannot be registered with the same version");
                        }
                        else
                        {
                            info.SetVersion(reg.Version, type);
                        }
                    }

                    // Add throws on a repeated type, which the catch in ProcessAssembly turns into
                    // a warning that skips the rest of that assembly.
                    prefixByType.Add(type, reg.Prefix);
                }
            }
        }

        private static void Processstartup(Type type)
        {
            if (type.IsSubclassOf(typeof(Startup)))
            {
                if (!type_Startup.Contains(type))
                {
                    type_Startup.Add(type);
                }
            }
        }

        #region MessageHooks

        private static void ProcessHookClass(Type type)
        {
            BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
            foreach (MethodInfo method in type.GetMethods(flags))
            {
                if (method.GetCustomAttribute<MessageHookAttribute>() != null)
                {
                    try
                    {
                        HookRegistration hook = HookRegistration.Create(method, logger);
                        if (!messageHookInfo.ContainsKey(hook.MessageType))
                        {
                            messageHookInfo.Add(hook.MessageType, hook);
                        }
                        else
                        {
                            HookRegistration existingHook = messageHookInfo[hook.MessageType];
                            // Reference comparison, unless HookRegistration defines its own
                            // equality.
                            if (existingHook != hook)
                            {
                                logger.Error($"Attempted to register new MessageHook for '{type.Name}.{method.Name}', but hook already exists for {existingHook.Method.DeclaringType}.{existingHook.Method.Name}");
                            }
                        }
                    }
                    catch (MessageHookException ex)
                    {
                        logger.Error("Exception while processing Message Hook: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Also runs for non-abstract classes that implement the interface, and needs a public
        /// parameterless constructor.
        /// </summary>
        private static void ProcessHookInputType(Type type)
        {
            if (!typeof(IMessageHookInputProvider).IsAssignableFrom(type))
            {
                return;
            }

            IMessageHookInputProvider provider;
            try
            {
                // If the instance does not cast, provider is null and the loop below throws.
                provider = Activator.CreateInstance(type) as IMessageHookInputProvider;
            }
            catch
            {
                logger.Error(StringTable.GetString146() + type.Name + StringTable.GetString147());
                return;
            }

            // Duplicate SOIDs across providers are stored once.
            foreach (SOID soid in provider.SOIDs)
            {
                if (!HookInputSOs.inputSOids.Contains(soid))
                {
                    HookInputSOs.inputSOids.Add(soid);
                }
            }
        }

        /// <summary>
        /// Result order: hooks on interfaces first, then hooks on the class chain from the deepest
        /// ancestor down to the type itself.
        /// </summary>
        private static List<HookRegistration> GetAllHooksForMessage(Type type)
        {
            var list = new List<HookRegistration>();

            IEnumerable<Type> interfaces = type.GetInterfaces();
            foreach (Type inter in interfaces)
            {
                if (messageHookInfo.ContainsKey(inter))
                {
                    HookRegistration i = messageHookInfo[inter];
                    list.Add(i);
                }
            }

            // get parent classes
            var ancestors = new List<HookRegistration>();
            Type cur = type;
            do
            {
                // The loop starts at the type itself, so a hook declared for the exact message
                // type is included.
                if (messageHookInfo.ContainsKey(cur))
                {
                    HookRegistration i = messageHookInfo[cur];
                    ancestors.Add(i);
                }
                cur = cur.BaseType;
            }
            while (cur != null);

            // insert ancestors into the list in reverse order, so that deepest ancestor is listed last
            for (int i = ancestors.Count - 1; i >= 0; --i)
            {
                list.Add(ancestors[i]);
            }

            // now we have a list of hooks that work on the various parents of this object.
            return list;
        }

        #endregion MessageHooks

        private static void RegisterMsgPackForCompileTimeAssembly(Assembly a)
        {
            // Looks up the generated serializer class by its full name; assemblies without it are
            // skipped.
            Type intance = a.GetType($"{Registry.generatedCodeNamespace}.{Registry.registerSerializersClassName}");
            if (intance != null)
            {
                // Server objects and messages each have their own MsgPack context, so both
                // registration methods must run.
                intance.GetMethod(Registry.registerServerObjectSerializersMethodName).Invoke(null, new object[1] { ServerObject.msgPackContext });
                intance.GetMethod(Registry.registerSoMessageSerializersMethodName).Invoke(null, new object[1] { ServerObjectMessage.msgPackContext });
            }
        }

        public static void PutHookInfoInSoHanderInfo()
        {
            foreach (KeyValuePair<IdPrefix, ServerObjInfo> prefixAndInfo in infoByPrefix)
            {
                foreach (KeyValuePair<Type, MessageHandlerInfo.HandlerInfo> messageAndHandlerInfo in prefixAndInfo.Value.messageHandlerInfo.MessageHandlers)
                {
                    Type message = messageAndHandlerInfo.Key;
                    MessageHandlerInfo.HandlerInfo handlerInfo = messageAndHandlerInfo.Value;

                    // Reset first so that running this again does not keep flags from an earlier
                    // pass; the Has flags below are only OR'ed and are not reset.
                    handlerInfo.HookPredictionType = HookPrediction.NO_HOOK;
                    List<HookRegistration> hookInfos = GetAllHooksForMessage(message);
                    handlerInfo.HookRegistrations = hookInfos;
                    foreach (HookRegistration hook in hookInfos)
                    {
                        // UNPREDICTABLE wins over CORRECTABLE: one unpredictable hook makes the
                        // whole message unpredictable, in any order.
                        if (hook.Prediction == HookPrediction.UNPREDICTABLE)
                        {
                            handlerInfo.HookPredictionType = HookPrediction.UNPREDICTABLE;
                        }
                        else if (handlerInfo.HookPredictionType == HookPrediction.NO_HOOK)
                        {
                            handlerInfo.HookPredictionType = HookPrediction.CORRECTABLE;
                        }

                        handlerInfo.HasTaskHook |= hook.ReturnsTask;
                        handlerInfo.HasServerSecretHook |= hook.Security == HookSecurity.SERVER_SECRET;
                        handlerInfo.HookRequiresInputSOs |= hook.UsesInputSOs;
                    }
                }
            }
        }

        //////////////////////////////////////////////////////////////////
        // Client-side message hooking
        public static HookPrediction GetHookPredictionType(ServerObject so, ServerObjectMessage message)
        {
            Type soType = so.GetType();
            // Throws KeyNotFoundException for an unregistered type; this method does not call
            // Initialize.
            IdPrefix prefix = prefixByType[soType];
            var info = infoByPrefix[prefix];
            Type messageType = message.GetType();
            return info.messageHandlerInfo.GetPredictionType(messageType);
        }

        ////////////////////////////////////
        // RINO server-side message hooking
        public static async Task<bool> RunMessageHooks(ServerObjectMessage message, ServerObject so, IGPFLogger logger, ITimeService timeService)
        {
            Type type = message.GetType();
            List<HookRegistration> hooks = GetAllHooksForMessage(type);
            foreach (HookRegistration hook in hooks)
            {
                // Same result for every hook; it depends only on so and message.
                ServerObjInfo info = GetInfo(so.Id);
                bool hasPythonHook = info.messageHandlerInfo.MessageHandlers.ContainsKey(message.GetType()) &&
                                     info.messageHandlerInfo.MessageHandlers[message.GetType()].ClientSession;
                // Objects whose state reaches clients may not run secured hooks.
                bool producesSyncers = info.isSyncable || hasPythonHook;

                // security checks
                if (hook.Security != HookSecurity.NONE && producesSyncers)
                {
                    string receiverName;
                    if (hook.MessageType != message.GetType())
                    {
                        receiverName = $"{message.GetType().Name} (Received as {hook.MessageType.Name})";
                    }
                    else
                    {
                        receiverName = $"{message.GetType().Name}";
                    }
                    string methodName = $"{hook.Method.DeclaringType.Name}.{hook.Method.Name}";
                    throw new SecurityException($"A Syncable ServerObject or ServerResponseMessage is attempting to invoke '{methodName}' MessageHook on '{receiverName}!'\n" +
                        $"Only non-syncable ServerObjects, including ServerMessages, can invoke '{methodName}' because it is level {hook.Security} secure");
                }

                object returnValue;
                // Hooks with a context take exactly two parameters; the indices say where the
                // context and the message go.
                if (hook.ContextIndex >= 0)
                {
                    IHookContext ctx;
                    // The context type depends on whether the hook reads input SOs.
                    if (hook.UsesInputSOs)
                    {
                        ctx = new HookContext { Logger = logger, Self = so, TimeService = timeService };
                    }
                    else
                    {
                        ctx = new HookContextNoInputSOs { Logger = logger, Self = so, TimeService = timeService };
                    }

                    var args = new object[2];
                    args[hook.ContextIndex] = ctx;
                    args[hook.MessageIndex] = message;
                    // Exceptions thrown by the hook come out wrapped in TargetInvocationException.
                    returnValue = hook.Method.Invoke(null, args);
                }
                else
                {
                    returnValue = hook.Method.Invoke(null, new object[] { message });
                }

                if (hook.ReturnsTask)
                {
                    // Hooks run one after another; an async hook must finish before the next one
                    // starts.
                    await (returnValue as Task);
                }
            }

            // True means at least one hook matched, even if it changed nothing.
            return hooks.Count > 0;
        }

        //////////////////////////////////////
        // server auth
        public static async Task<UserAuth> OnAuth(string token, DateTime now, IGPFLogger logger)
        {
            UserAuth auth = await Auth.Auth.Verify(token, now, logger);
            // A null result from verification is turned into an exception, so callers never get a
            // null auth.
            if (auth == null)
            {
                throw new InvalidCredentialException();
            }
            return auth;
        }

        public static List<Startup> GetStartupObjects(ITimeService timeService)
        {
            List<Startup> startupList = new List<Startup>();

            foreach (Type type in type_Startup)
            {
                try
                {
                    // Types without a usable parameterless constructor are logged and left out.
                    var startup = Activator.CreateInstance(type) as Startup;
                    startupList.Add(startup);
                }
                catch (Exception ex)
                {
                    logger.Exception(ex);
                }
            }

            foreach (var startup in startupList)
            {
                // A new ServerEnv for each startup; they all read the same static vars.
                ServerEnv env = new ServerEnv();
                try
                {
                    // A startup whose Start throws is logged but still returned in the list.
                    startup.Start(logger, env, timeService);
                }
                catch (Exception ex)
                {
                    logger.Exception(ex);
                }
            }
            return startupList;
        }

        #region Initialize

        private static void SetOrderedMessagesFromNames(Assembly a)
        {
            Type intance = a.GetType(StringTable.GetString151());
            if (intance != null)
            {
                List<string> orderdMessageTypeNames = intance.GetField(Registry.ORDERED_MESSAGE_TYPES_NAME).GetValue(null) as List<string>;
                var s2c = new List<Type>();
                foreach (string name in orderdMessageTypeNames)
                {
                    Type messageType = a.GetType(name);
                    if (messageType == null)
                    {
                        messageType = Type.GetType(name);
                    }

                    // Unknown names become typeof(object), so the list keeps its length and the
                    // positions of later entries stay in place.
                    if (messageType == null)
                    {
                        messageType = typeof(object);
                    }
                    s2c.Add(messageType);
                    // With several unknown names, the object entry is overwritten but its value
                    // stays the same.
                    typeByFullName[messageType.FullName] = messageType;
                }
                ServerObjectMessage.SetOrderedMessageTypes(s2c);
            }
        }

        private static void InitializeMsgPackerVersionForAssemblyName(string assemblyName, string typeName)
        {
            bool foundAssembly = false;
            foreach (Assembly assem in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Despite the parameter name, assemblyName is looked up as a full type name in
                // each loaded assembly.
                Type intance = assem.GetType(assemblyName);
                if (intance != null)
                {
                    foundAssembly = true;
                    ServerObjectMessage.SetOrderedMessageTypes(intance.GetField(typeName).GetValue(null) as List<Type>);
                    break;
                }
            }

            if (!foundAssembly)
            {
                // Without an ordered message list, message serialization cannot proceed, so
                // startup fails hard.
                throw new Exception($"Could not find required ServerObjectMessage sorting assembly {assemblyName}. ");
            }
        }

        /// <summary>
        /// find all the server objects and message types in this assembly registering prefixes
        /// </summary>
        public static void Initialize(IGPFLogger logger = null, AuthServerConfigs authServerConfigs = null)
        {
            if (logger == null)
            {
                logger = new LORVIBEX.Unity.UnityLogger();
            }

            // The logger is replaced on every call, even after initialization.
            Registry.logger = logger;

            if (Initialized) { return; }

            // Set before scanning so that lookups made during the scan do not start initialization
            // again.
            Initialized = true;

            // Must be set before any serializer is registered; messages are sent as maps with
            // enums written by name.
            SerializationContext.Default.SerializationMethod = SerializationMethod.Map;
            SerializationContext.Default.EnumSerializationOptions.SerializationMethod = EnumSerializationMethod.ByName;

            // This branch never runs because isEditor always returns false.
            if (isEditor())
            {
                // loads hook infos
                ProcessHookClass(typeof(MessageHooks));
                var asm = Assembly.Load(new AssemblyName(customerLibName));
                ProcessAssembly(asm);
                FinalizeMessageHandlerRegistry(logger);
                RegisterMsgPackForCompileTimeAssembly(asm);
                SetOrderedMessagesFromNames(asm);
                PutHookInfoInSoHanderInfo();
                Auth.Auth.Initialize(asm, authServerConfigs, logger);
            }
            else
            {
                foreach (Assembly assem in AppDomain.CurrentDomain.GetAssemblies())
                {
                    ProcessAssembly(assem);
                    RegisterMsgPackForCompileTimeAssembly(assem);
                    Auth.Auth.Initialize(assem, authServerConfigs, logger);
                }
                // Only after every assembly is scanned, because a prefix's versions may come from
                // several assemblies.
                FinalizeMessageHandlerRegistry(logger);

                // when running under unity's editing mode the compile-time messages that always
                // send ALL messages doesn't really work. The syncers are sent using the generated format and
                // cannot be fully deserialized.
                if (Application.isEditor)
                {
                    // only init from sorting messages in dev mode
                    InitializeMsgPackerVersionForAssemblyName(StringTable.GetString156(), Registry.ORDERED_MESSAGE_TYPES_NAME);
                }
                else
                {
                    // prod
                    InitializeMsgPackerVersionForAssemblyName(StringTable.GetString157(), Registry.ORDERED_MESSAGE_TYPES_NAME);
                }

                PutHookInfoInSoHanderInfo(); // must initialize after all the assemblies are loaded
            }
        }

        #endregion Initialize

        public static List<string> GetAllAuthServerIds()
        {
            var allServerIds = new List<string>();
            if (isEditor())
            {
                var asm = Assembly.Load(new AssemblyName(customerLibName));
                allServerIds.AddRange(LORVIBEX.Auth.Auth.ListAllAuthServerIds(asm));
            }
            else
            {
                foreach (Assembly assem in AppDomain.CurrentDomain.GetAssemblies())
                {
                    allServerIds.AddRange(LORVIBEX.Auth.Auth.ListAllAuthServerIds(assem));
                }
            }
            return allServerIds;
        }

        public static List<SOID> GetHookInputSoids()
        {
            // Hook input SOIDs are collected during assembly scanning, so initialization must
            // happen first.
            Initialize();
            // Returns a copy, so callers cannot change the shared set.
            return new List<SOID>(HookInputSOs.inputSOids);
        }

        public static void Warm()
        {
            if (warmed) { return; }
            warmed = true;
            if (isEditor())
            {
                RegisterMsgPackForCompileTimeAssembly(Assembly.Load(new AssemblyName(customerLibName)));
            }
        }

        public static IdPrefix GetPrefix(Type t)
        {
            Initialize();
            if (!prefixByType.ContainsKey(t))
            {
                throw new Exception($"Unable to find Registry prefix for {t}");
            }

            return prefixByType[t];
        }

        public static IdPrefix GetPrefix<T>()
        {
            return Registry.GetPrefix(typeof(T));
        }

        public static Type GetType(SOID soID)
        {
            IdPrefix prefix = soID.Prefix;
            Initialize();
            // Throws KeyNotFoundException for an unknown prefix, unlike GetInfo, which throws
            // ArgumentException.
            var info = infoByPrefix[prefix];
            return info.LatestType;
        }

        public static ServerObjInfo GetInfo(IdPrefix prefix)
        {
            Initialize();
            if (!infoByPrefix.ContainsKey(prefix))
            {
                throw new System.ArgumentException($"Attempted to get ServerObject Info for unknown Prefix '{prefix}'");
            }

            return infoByPrefix[prefix];
        }

        public static ServerObjInfo GetInfo(SOID soID)
        {
            IdPrefix prefix = soID.Prefix;
            return GetInfo(prefix);
        }

        public static ServerObjInfo GetInfo(System.Type type)
        {
            Initialize();
            if (!prefixByType.ContainsKey(type))
            {
                throw new System.ArgumentException("Attempted to get ServerObject Info for unknown type '" + type.Name);
            }
            IdPrefix prefix = prefixByType[type];
            return infoByPrefix[prefix];
        }

        public static string CombineFields(string token, ICollection<string> keys)
        {
            // Reads the token payload only; the signature is not checked here.
            var payload = JsonConvert.DeserializeObject<Dictionary<string, object>>(Jose.JWT.Payload(token));
            var items = new List<object>();
            foreach (string key in keys)
            {
                if (!payload.ContainsKey(key))
                {
                    throw new System.ArgumentException("Could not find " + key + " in OpenID authorization tokenId");
                }
                items.Add(payload[key]);
            }
            // Example: keys ["iss","sub"] with values a and b give "a, b"; key order sets the
            // result.
            return string.Join(", ", items);
        }

        public static T GetField<T>(string token, string key)
        {
            var payload = JsonConvert.DeserializeObject<Dictionary<string, object>>(Jose.JWT.Payload(token));
            if (payload.ContainsKey(key))
            {
                object value = payload[key];
                try
                {
                    // Only an unboxing cast, no conversion; for example, a JSON number comes back
                    // as long, so GetField<int> returns 0.
                    return (T)value;
                }
                catch
                {
                    return default(T);
                }
            }
            return default(T);
        }

        public static IdSuffix HashSuffix(string suffix)
        {
            using (var md5 = MD5.Create())
            {
                // ASCII encoding turns characters outside ASCII into '?', so different inputs can
                // hash the same.
                var hash = md5.ComputeHash(System.Text.Encoding.ASCII.GetBytes(suffix));
                return IdSuffix.Clean(Convert.ToBase64String(hash));
            }
        }

        public static string UncleanId(string cleanedId)
        {
            // Reverses the Base64 cleaning: "_Sl_" is replaced before "_" so the slash marker is
            // not split.
            return cleanedId.Replace("_Sl_", "/").Replace("_", "+").Replace(".", "=");
        }

        public static string GetUniqueSuffix(string token, ICollection<string> keys)
        {
            return Registry.HashSuffix(Registry.CombineFields(token, keys)).ToString();
        }

        private static Dictionary<string, string> ParseQueryString(string requestQueryString)
        {
            var rc = new Dictionary<string, string>();
            // Needs an absolute URI; a relative string throws UriFormatException.
            string query = new Uri(requestQueryString).GetComponents(UriComponents.Query, UriFormat.UriEscaped);
            if (!String.IsNullOrEmpty(query))
            {
                foreach (string row in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Pairs with no '=' or with more than one are dropped; a later duplicate key
                    // overwrites an earlier one.
                    string[] kvpair = row.Split('=');
                    if (kvpair.Length == 2 && !String.IsNullOrEmpty(kvpair[0]))
                    {
                        rc[kvpair[0]] = kvpair[1];
                    }
                }
            }
            return rc;
        }
        public static Type GetMessageType(string fullName)
        {
            if (typeByFullName.TryGetValue(fullName, out var type))
            {
                return type;
            }

            return null;
        }
    }
}
