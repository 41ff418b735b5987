/*
 * Runs one incoming message through a server object and turns its outgoing messages and stored
 * state into bytes. UpdateAsync resets the per-call logger, outcomes and hop budget. It then runs
 * any overridden pre hooks, the handler picked by message type, and any post hooks, and reports
 * failures through OnMessageException. Handlers and hooks are found by reflection, walking from
 * the concrete type up to ServerObject. Send lowers the hop count and queues serialized messages
 * as outcomes. Deserialize reads a version prefix, unpacks that registered version with
 * MessagePack, and chains static MigrateToLatest methods up to the latest type, falling back to a
 * default instance.
 */
using System.Reflection;

namespace LORVIBEX.ServerObjects;

using MsgPack.Serialization;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

public abstract partial class ServerObject {

    protected ServerObject() { }

    /// <summary>
    /// The default logs the exception object, then an error naming this object's type and Id, the
    /// message type and the stack trace; subclasses can override it to react differently.
    /// </summary>
    protected virtual void OnMessageException(ServerObjectMessage message, Exception exception) {
        Logger.Exception(exception);
        Logger.Error(
            $"{GetType()} {Id} encountered a {exception.GetType()} when trying to handle {message.GetType()}: " +
            $"{exception.Message}\n{exception.StackTrace}");
    }

    /// <summary>
    /// Waits synchronously on UpdateAsync through Result, so the calling thread is held until the
    /// handler and all awaited hooks finish.
    /// </summary>
    public static SOUpdateResult UpdateBlocking(ServerObject so, ServerObjectMessage msg, IGPFLogger logger) {
        return UpdateAsync(so, msg, logger).Result;
    }

    /// <summary>
    /// The logger and the outcome list are reset before anything else, so log output and queued
    /// sends belong to this message only. Success stays false unless every hook and the handler
    /// complete without throwing.
    /// </summary>
    public static async Task<SOUpdateResult> UpdateAsync(ServerObject so, ServerObjectMessage msg, IGPFLogger logger) {
        bool success = false;
        so.Logger = logger;
        ClearOutcomes(so);

        if (msg.Source.IsClient) {
            // receipient in client session, set hop count to max
            so.RemainingHops = DefaultMaxHops;
            // The message's own count is reset as well, so a Send that forwards this same message
            // sees a count equal to this object's and lowers it.
            msg.remainingHops = DefaultMaxHops;
        } else {
            // message received from another SO, follow hop count passed with message
            // hopcount is now the number of remaining hops for a potentially forwarded msg
            so.RemainingHops = msg.remainingHops;
        }

        try {
            // The hook flags come from GetHandlerInfo, so a hook runs only when a subclass
            // overrides it; the synchronous hook always runs before its async counterpart.
            var info = Registry.GetInfo(so.GetType());
            var mInfo = info.messageHandlerInfo;

            if (mInfo.HasPreMessage) {
                so.PreMessage(msg);
            }

            if (mInfo.HasPreMessageAsync) {
                await so.PreMessageAsync(msg);
            }

            await so.HandleMessageAsync(msg, info);

            if (mInfo.HasPostMessage) {
                so.PostMessage(msg);
            }

            if (mInfo.HasPostMessageAsync) {
                await so.PostMessageAsync(msg);
            }

            success = true;
        } catch (System.Reflection.TargetInvocationException exception) {
            Exception ex = exception;
            if (exception.InnerException != null) {
                ex = exception.InnerException;
            }

            so.OnMessageException(msg, ex);
        } catch (Exception exception) {
            so.OnMessageException(msg, exception);
        }

        return new SOUpdateResult() {
            Success = success
        };
    }

    /// <summary>
    /// An invalid SOID throws here instead of queuing an outcome; a valid one is turned into a
    /// MessageDest for the overload below.
    /// </summary>
    protected void Send(SOID soid, ServerObjectMessage obj, float delaySeconds = 0) {
        if (!soid.IsValid) {
            throw new ArgumentException(
                $"{GetType().FullName} {Id} invalid destination for message {obj.GetType().FullName}: {soid}");
        }

        Send(MessageDest.CreateFromSOID(soid), obj, delaySeconds);
    }

    protected void Send(MessageDest dest, ServerObjectMessage obj, float delaySeconds = 0) {
        // Zero marks a message whose hop count is not set yet; it inherits one less than this
        // object's remaining hops. With DefaultMaxHops 10, a message sent while handling a client
        // message carries 9. A forwarded message still carries this object's count and is lowered too.
        if (obj.remainingHops == 0 || obj.remainingHops >= this.RemainingHops) {
            obj.remainingHops = this.RemainingHops - 1;
        }

        // Example: with RemainingHops 0 the message gets -1, so it is logged and dropped and no
        // outcome is added.
        if (obj.remainingHops < 0) {
            Logger.Error(
                $"reached default max hops ({DefaultMaxHops}) while sending message to {dest}! dropped message");
            return;
        }

        // Bytes are produced now, so later changes to obj do not alter the queued outcome.
        byte[] data = ServerObjectMessage.SerializeToBytes(obj);
        AddOutcome(new Outcome() {
            target = dest,
            delaySeconds = delaySeconds,
            value = data
        });
    }

    /// <summary>
    /// Methods declared with the async keyword carry AsyncStateMachineAttribute, which lets
    /// HandleMessageAsync tell async void handlers from plain void ones.
    /// </summary>
    private static bool IsAsyncStateMachine(MethodInfo method) {
        Type attributeType = typeof(AsyncStateMachineAttribute);
        return method.GetCustomAttribute(attributeType) != null;
    }

    /// <summary>
    /// Searches from soType toward ServerObject, which is not searched, and returns the first
    /// method with the handler name and exactly one parameter of exactly messageType. A handler in
    /// a more derived type therefore wins, and a handler taking a base message type does not match;
    /// null means none was found.
    /// </summary>
    public static MethodInfo GetHandler(Type soType, Type messageType) {
        var t = soType;
        do {
            foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
                if (m.Name != MessageHandlerFunctionName) continue;
                var parms = m.GetParameters();
                if (parms.Length != 1) continue;
                if (parms[0].ParameterType == messageType) return m;
            }

            t = t.BaseType;
        } while (t != typeof(ServerObject));

        return null;
    }

    public static MessageHandlerInfo GetHandlerInfo(Type soType, IGPFLogger logger) {
        MessageHandlerInfo info = new MessageHandlerInfo();
        var t = soType;
        do {
            // Public inherited methods are listed too, so the hook flags are set with |= and each
            // flag stays true once any level shows an override.
            foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
                var returnType = mi.ReturnType;
                bool returnsTask = returnType != null && typeof(Task).IsAssignableFrom(returnType);

                // returns void
                bool returnsVoid = returnType == typeof(void);

                var isAsync = IsAsyncStateMachine(mi);

                if (mi.Name != MessageHandlerFunctionName) {
                    info.HasPreMessage |= HasOverriddenHandler(mi, nameof(PreMessage));
                    info.HasPreMessageAsync |= HasOverriddenHandler(mi, nameof(PreMessageAsync));
                    info.HasPostMessage |= HasOverriddenHandler(mi, nameof(PostMessage));
                    info.HasPostMessageAsync |= HasOverriddenHandler(mi, nameof(PostMessageAsync));
                    continue;
                }

                var parms = mi.GetParameters();
                if (parms.Length != 1) continue;
                var messageType = parms[0].ParameterType;
                if (!typeof(ServerObjectMessage).IsAssignableFrom(messageType)) continue;
                // Types are visited most derived first, so keeping only the first handler per
                // message type lets a subclass handler replace a base-class one.
                if (!info.MessageHandlers.ContainsKey(messageType)) {
                    info.AddHandler(mi, messageType, returnsTask, isAsync);
                }

                // A handler with another return type is still registered; only a warning is
                // logged.
                if (!returnsTask && !returnsVoid) {
                    logger.Warning(
                        $"{soType.FullName} should not have return value in MessageHandler {mi}, copies will not be made!");
                }
            }

            t = t.BaseType;
        } while (t != typeof(ServerObject));

        return info;
    }

    /// <summary>
    /// True only for a method with the given name and a single parameter of exactly
    /// ServerObjectMessage, declared in a class other than ServerObject.
    /// </summary>
    public static bool HasOverriddenHandler(MethodInfo method, string methodName) {
        if (method.Name == methodName) {
            var parms = method.GetParameters();
            if (parms.Length == 1) {
                var parameterType = parms[0].ParameterType;
                if (parameterType == typeof(ServerObjectMessage)) {
                    return method.DeclaringType != typeof(ServerObject);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Checks run in order: a missing handler, then an async void handler, then client permission.
    /// A client message blocked for lacking FromClient or ClientSession returns normally, so
    /// UpdateAsync still reports success.
    /// </summary>
    private async Task HandleMessageAsync(ServerObjectMessage message, ServerObjInfo info) {
        var messageHandlerInfo = info.GetMessageHandlerInfo(message);
        if (messageHandlerInfo == null) {
            throw new MissingHandlerException(GetType(), message.GetType());
        }

        if (messageHandlerInfo.IsAsync && !messageHandlerInfo.IsTask) {
            throw new NoAsyncVoidHandlersException(GetType(), message.GetType());
        }

        // check FromClientAttribute on methodInfo
        bool fromClient = message.Source.IsClient;
        bool allowFromClient = messageHandlerInfo.FromClient || messageHandlerInfo.ClientSession;
        if (!allowFromClient) {
            if (fromClient) {
                Logger.Warning(
                    $"message of type {message.GetType().Name} sent by client to {this.GetType().Name} - missing FromClient or ClientSession Attribute! blocked");
                return;
            }
            // allow messages from other SOs if the FromClient Attribute is missing
        }

        // Task results are awaited so that exceptions from async handlers surface inside
        // UpdateAsync's try block.
        var res = messageHandlerInfo.Method.Invoke(this, new object[] { message });
        if (messageHandlerInfo.IsTask) {
            await (res as Task);
        }
    }

    /// <summary>
    /// Uses the type's parameterless constructor; a constructor failure is rethrown as a plain
    /// Exception whose text names the type and the inner exception.
    /// </summary>
    public static ServerObject CreateDefault(Type type) {
        try {
            return Activator.CreateInstance(type) as ServerObject;
        } catch (TargetInvocationException ex) {
            Exception e = ex;
            if (ex.InnerException != null) {
                e = ex.InnerException;
            }

            throw new Exception(
                $"failed to deserialize {type.Name} - {e.GetType().Name}: {e.Message}\n{e.StackTrace}");
        }
    }

    /// <summary>
    /// Expected layout: a four-byte Int32 version read with BitConverter, followed by the
    /// MessagePack payload of the type registered for that version. Null or shorter data yields a
    /// default instance of the latest type.
    /// </summary>
    public static ServerObject Deserialize(byte[] data, ServerObjInfo info, IGPFLogger logger) {
        var latestSoType = info.LatestType;

        if (data == null || data.Length < 4) {
            return CreateDefault(latestSoType);
        }

        //read version of received object, convert data to correct version
        int version = BitConverter.ToInt32(data, 0);
        var pref = info.Prefix;

        //create default and return if version is unknown
        if (!info.HasVersion(version)) {
            logger.Error(
                $"encountered SO version {version}, which is not listed in the Registry for {pref}! returning empty default object of type {latestSoType.Name}");
            return CreateDefault(latestSoType);
        }

        //get type to deserialize the data as
        Type soType = info.GetSoType(version);

        //deserialize data as soType until no suitable migration can be found
        try {
            // Only the bytes after the version prefix are copied, and the position is rewound so
            // Unpack reads from the start of the payload.
            using (System.IO.Stream stream = new System.IO.MemoryStream()) {
                //copy rest of data to other stream
                stream.Write(data, 4, data.Length - 4);
                stream.Position = 0;

                var serializer = MessagePackSerializer.Get(soType, msgPackContext);
                ServerObject so = serializer.Unpack(stream) as ServerObject;

                if (soType == latestSoType) return so;

                // A null result means no chain of migration methods links this version to the
                // latest, so the error is logged and the default is returned below.
                var migrated = MigrateToLatest(so, info);
                if (migrated != null) {
                    return migrated;
                }

                logger.Error(
                    $"Some {pref} are missing and cannot be migrated (current v{version}, latest v{info.LatestVersion}). Update failed! Returning empty default object of type {latestSoType.Name}");
            }
        } catch (Exception ex) {
            // Any unpacking or migration failure is logged and ends in the same default instance.
            logger.Exception(ex);
        }

        //if somehow the data didnt serialize well, return an empty SO so any operations on it wont fail
        return CreateDefault(latestSoType);
    }

    /// <summary>
    /// The path is ordered from the latest type back to the old one, so it is applied from the end.
    /// Example: versions 1, 2, 3 with old data at v1 give [V3.MigrateToLatest(V2),
    /// V2.MigrateToLatest(V1)]; index 1 turns V1 into V2, then index 0 turns V2 into V3.
    /// </summary>
    private static ServerObject MigrateToLatest(ServerObject old, ServerObjInfo info) {
        var methods = GetMigrationPath(old.GetType(), info);
        if (methods.Count == 0) {
            return null;
        }

        object migrated = old;
        //go backwards through MigrateToLatest methods
        for (int i = methods.Count - 1; i >= 0; i--) {
            var method = methods[i];
            migrated = method.Invoke(null, new object[] { migrated });
        }

        return migrated as ServerObject;
    }

    internal static List<MethodInfo> GetMigrationPath(Type currentSoType, ServerObjInfo info) {
        List<MethodInfo> migrationMethods = new List<MethodInfo>();

        // Maps each registered type to its version; Dictionary.Add throws if one type is
        // registered under two versions.
        Dictionary<Type, int> versions = new Dictionary<Type, int>();
        foreach (var v in info.versions) {
            var t = info.GetSoType(v);
            versions.Add(t, v);
        }

        FindMigrationPath(migrationMethods, info.LatestType, currentSoType, versions);

        return migrationMethods;
    }

    /// <summary>
    /// Depth-first search from the target type backward: each matching static method whose
    /// parameter is a registered version is pushed, then the search recurses from that parameter
    /// type. On a dead end it pops the method and tries the next, leaving a complete path in
    /// migrationMethods when it returns true.
    /// </summary>
    private static bool FindMigrationPath(List<MethodInfo> migrationMethods, Type soType, Type currentSoType, Dictionary<Type, int> versions) {
        int currentVersion = versions[currentSoType];
        int targetVersion = versions[soType];
        const string migrationMethodName = nameof(ISOMigration.MigrateToLatest);

        var methods = soType.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        foreach (var methodInfo in methods) {
            if (methodInfo.Name != migrationMethodName) continue;
            if (methodInfo.ReturnType != soType) continue;
            var parameters = methodInfo.GetParameters();
            if (parameters.Length != 1) continue;
            var otherSoType = parameters[0].ParameterType;
            if (!versions.ContainsKey(otherSoType)) continue;
            int otherVersion = versions[otherSoType];
            // Only source versions between the current and the target version are followed, so the
            // search cannot step outside that range.
            if (targetVersion < otherVersion || otherVersion < currentVersion) continue;

            //add found migration method
            migrationMethods.Add(methodInfo);

            //found target version
            if (otherSoType == currentSoType) return true;

            //try to find target version, backtrack if not found
            bool found = FindMigrationPath(migrationMethods, otherSoType, currentSoType, versions);
            if (found) return true;

            //else remove that migration method
            migrationMethods.RemoveAt(migrationMethods.Count - 1);
        }

        //no tool to migrate from current to latest found
        return false;
    }
}

/// <summary>
/// Names the migration step that GetMigrationPath looks for: a static MigrateToLatest on a registered
/// type that takes the previous registered version and returns the declaring type.
/// </summary>
public interface ISOMigration {
    /// <summary>
    /// FindMigrationPath only uses this member's name and looks for static methods, so
    /// implementations are not called through the interface here.
    /// </summary>
    ServerObject MigrateToLatest(ServerObject previous);
}
