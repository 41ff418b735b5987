/*
 * Scans assemblies by reflection to fill the registry's static lookup tables. ServerObject
 * subclasses carrying RegisterAttribute are grouped by prefix and version, Startup subclasses are
 * collected, static methods marked MessageHook are stored by the message type they handle, and
 * input-provider types are instantiated so their SOIDs can be gathered. ProcessAssembly runs the
 * per-type steps. FinalizeMessageHandlerRegistry has to run after every assembly is processed,
 * because it reads each prefix's latest type. Other helpers resolve hooks for a message through
 * its interfaces and base classes, load generated MsgPack serializers and message ordering, and
 * parse URL query strings.
 */
using App.Caching;
using App.Text;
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
    public static partial class Registry
    {
        ////////////////////////////////////
        // state
        private static Dictionary<IdPrefix, ServerObjInfo> infoByPrefix = new Dictionary<IdPrefix, ServerObjInfo>();
        /// <summary>
        /// Maps each registered ServerObject type back to its prefix. It is filled with Add, so
        /// seeing a type a second time throws ArgumentException, which ProcessAssembly's catch
        /// turns into a warning.
        /// </summary>
        private static Dictionary<Type, IdPrefix> prefixByType = new Dictionary<Type, IdPrefix>();
        /// <summary>
        /// Keyed by the message type a hook handles, so each type has one hook and the first
        /// registration is kept.
        /// </summary>
        private static Dictionary<Type, HookRegistration> messageHookInfo = new Dictionary<Type, HookRegistration>();
        /// <summary>
        /// Filled by SetOrderedMessagesFromNames, from a full type name to the resolved type.
        /// </summary>
        private static Dictionary<string, Type> typeByFullName = new Dictionary<string, Type>();

        private static HashSet<Type> startupTypes = new HashSet<Type>();
        private static bool _initialized = false;
        private static bool warmed = false;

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
                // GetTypes can throw when types fail to load. Because the catch wraps the whole
                // loop, one failure skips all remaining types of the assembly and only logs a
                // warning.
                foreach (var type in a.GetTypes())
                {
                    // Hooks are static methods, and static classes are abstract in reflection, so
                    // hook scanning has to come before the abstract filter below.
                    ProcessHookClass(type);

                    // only classes concern us here
                    if (type.IsAbstract || type.IsInterface) continue;

                    ProcessServerObject(type);
                    ProcessStartup(type);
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
                // Handler info is built from LatestType only, so each prefix dispatches through
                // its newest registered version.
                info.messageHandlerInfo = ServerObject.GetHandlerInfo(info.LatestType, logger);
            }
        }

        private static void ProcessServerObject(Type type)
        {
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

                    // Implicit-latest and explicit-version registrations are tracked separately.
                    // In either case a clash is logged and the first type keeps the slot.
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

                    // This runs even when the registration above was rejected as a duplicate, so
                    // the rejected type still maps to the prefix.
                    prefixByType.Add(type, reg.Prefix);
                }
            }
        }

        private static void ProcessStartup(Type type)
        {
            if (type.IsSubclassOf(typeof(Startup)))
            {
                if (!startupTypes.Contains(type))
                {
                    startupTypes.Add(type);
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
                        // Create can throw MessageHookException. The method is then logged and
                        // skipped while scanning continues with the next method.
                        HookRegistration hook = HookRegistration.Create(method, logger);
                        if (!messageHookInfo.ContainsKey(hook.MessageType))
                        {
                            messageHookInfo.Add(hook.MessageType, hook);
                        }
                        else
                        {
                            HookRegistration existingHook = messageHookInfo[hook.MessageType];
                            // An equal registration is ignored without a message. A different one
                            // is logged, and the hook already stored stays in place.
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

        private static void ProcessHookInputType(Type type)
        {
            // Abstract types and interfaces were filtered out earlier. Activator still needs a
            // public parameterless constructor, and any failure is logged before the type is
            // skipped.
            if (!typeof(IMessageHookInputProvider).IsAssignableFrom(type))
            {
                return;
            }

            IMessageHookInputProvider provider;
            try
            {
                provider = Activator.CreateInstance(type) as IMessageHookInputProvider;
            }
            catch
            {
                logger.Error(StringTable.GetString146() + type.Name + StringTable.GetString147());
                return;
            }

            // Each SOID is added only if it is not already present, so providers that share SOIDs
            // add each one once.
            foreach (SOID soid in provider.SOIDs)
            {
                if (!HookInputSOs.inputSOids.Contains(soid))
                {
                    HookInputSOs.inputSOids.Add(soid);
                }
            }
        }

        private static List<HookRegistration> GetAllHooksForMessage(Type type)
        {
            var list = new List<HookRegistration>();

            // Interface hooks come first, in the order GetInterfaces returns them, followed by the
            // hooks found on the class chain.
            IEnumerable<Type> interfaces = type.GetInterfaces();
            foreach (Type interfaceType in interfaces)
            {
                if (messageHookInfo.ContainsKey(interfaceType))
                {
                    HookRegistration i = messageHookInfo[interfaceType];
                    list.Add(i);
                }
            }

            // get parent classes
            var ancestors = new List<HookRegistration>();
            // The walk starts at the type itself, so a hook registered for the exact message type
            // is included as well.
            Type cur = type;
            do
            {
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
            // If the generated class is absent, nothing is registered. Its two static methods each
            // receive their own MsgPack context, one for objects and one for messages.
            Type serializersClass = a.GetType($"{Registry.generatedCodeNamespace}.{Registry.registerSerializersClassName}");
            if (serializersClass != null)
            {
                serializersClass.GetMethod(Registry.registerServerObjectSerializersMethodName).Invoke(null, new object[1] { ServerObject.msgPackContext });
                serializersClass.GetMethod(Registry.registerSoMessageSerializersMethodName).Invoke(null, new object[1] { ServerObjectMessage.msgPackContext });
            }
        }

        #region Initialize

        private static void SetOrderedMessagesFromNames(Assembly a)
        {
            // If the list class is absent, message ordering is left as it was.
            Type messageListClass = a.GetType(StringTable.GetString151());
            if (messageListClass != null)
            {
                List<string> orderedMessageTypeNames = messageListClass.GetField(Registry.ORDERED_MESSAGE_TYPES_NAME).GetValue(null) as List<string>;
                var orderedTypes = new List<Type>();
                foreach (string name in orderedMessageTypeNames)
                {
                    // A name is resolved first within this assembly, then through Type.GetType.
                    // Names that stay unresolved map to typeof(object), so the list has exactly
                    // one entry per name and later entries keep their positions.
                    Type messageType = a.GetType(name);
                    if (messageType == null)
                    {
                        messageType = Type.GetType(name);
                    }

                    if (messageType == null)
                    {
                        messageType = typeof(object);
                    }
                    orderedTypes.Add(messageType);
                    // The indexer overwrites instead of throwing, which matters when names repeat
                    // or several names fall back to System.Object.
                    typeByFullName[messageType.FullName] = messageType;
                }
                ServerObjectMessage.SetOrderedMessageTypes(orderedTypes);
            }
        }

        private static void InitializeMsgPackerVersionForAssemblyName(string assemblyName, string typeName)
        {
            bool foundAssembly = false;
            foreach (Assembly assem in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The parameter is used as a type name here. The first loaded assembly that
                // defines it supplies the static field named typeName, read as List<Type>.
                Type holderType = assem.GetType(assemblyName);
                if (holderType != null)
                {
                    foundAssembly = true;
                    ServerObjectMessage.SetOrderedMessageTypes(holderType.GetField(typeName).GetValue(null) as List<Type>);
                    break;
                }
            }

            if (!foundAssembly)
            {
                // Finding no such type in any loaded assembly is fatal for initialization.
                throw new Exception($"Could not find required ServerObjectMessage sorting assembly {assemblyName}. ");
            }
        }

        #endregion Initialize

        private static Dictionary<string, string> ParseQueryString(string requestQueryString)
        {
            var rc = new Dictionary<string, string>();
            // The input must be an absolute URI, or the Uri constructor throws UriFormatException.
            // The query comes back without its leading '?' and stays escaped.
            string query = new Uri(requestQueryString).GetComponents(UriComponents.Query, UriFormat.UriEscaped);
            if (!String.IsNullOrEmpty(query))
            {
                foreach (string row in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kvpair = row.Split('=');
                    if (kvpair.Length == 2 && !String.IsNullOrEmpty(kvpair[0]))
                    {
                        rc[kvpair[0]] = kvpair[1];
                    }
                }
            }
            return rc;
        }
    }
}
