using MsgPack;
using System.Collections.Generic;

namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// Enum that determines type of access to props based on their Operation level for game developers.
    /// </summary>
    public enum SOAuth
    {
        /// <summary>
        /// Order gives each member its integer value; keep it stable if these are stored or sent as
        /// numbers.
        /// </summary>
        UNIQUE,
        OWN,
        DELAYED_OWN,
        RESTRICTED,
        ID_IS_GROUP,
        NONE
    }

    /// <summary>
    /// Enum that determines the complexity of checks performed by MessageHook (Pre, Post or Both) based on security.
    /// </summary>
    public enum HookSecurity
    {
        SHARED_WITH_CLIENT,
        SERVER_SECRET
    }

    /// <summary>
    /// Enum that determines complexity of verifications numbers to determine if client side methods and their values
    /// don't differ than whose from the server.
    /// </summary>
    public enum HookPrediction
    {
        NO_HOOK,
        UNPREDICTABLE,
        CORRECTABLE
    }

    /// <summary>
    /// Everything a hook needs to reach its server's environment, clock, logger and other objects.
    /// </summary>
    public interface IHookContext
    {
        /// <returns>
        /// Ref to the current server <see cref="LORVIBEX.ServerObjects.ServerEnv"/> that resides in this server
        /// </returns>
        ServerEnv Env { get; }

        /// <returns>
        /// Returns the hooked server object, where the message was received. Can be NULL if this context was
        /// initialized outside a MessageHook.
        /// </returns>
        ServerObject Self { get; }

        /// <returns>
        /// Instance of <see cref="ITimeService"/> on this server.
        /// </returns>
        ITimeService TimeService { get; }

        /// <returns>
        /// Instance of the <see cref="IGPFLogger"/> on this server.
        /// </returns>
        IGPFLogger Logger { get; }

        /// <summary>
        /// Gets a ServerObject instance, using the hook's messenger
        /// </summary>
        /// <param name="soid">SOID of the object to find</param>
        /// <returns>Object instance if found, null otherwise</returns>
        ServerObject GetSO(SOID soid);

        /// <summary>
        /// Generic lookups return the object typed as T; the typed SOID overload takes T from the
        /// id itself.
        /// </summary>
        T GetSO<T>(SOID soid) where T : ServerObject;

        T GetSO<T>(SOID<T> soid) where T : ServerObject;
    }

    /// <summary>
    /// Supplies the set of object ids a message hook receives as input.
    /// </summary>
    public interface IMessageHookInputProvider
    {
        List<SOID> SOIDs { get; }
    }
}
