namespace LORVIBEX.ServerObjects
{
    public static class MessageHooks
    {
        /// <summary>
        /// Accept a timeReceiver and inject the global TS into it
        /// </summary>
        [MessageHook(HookSecurity.SHARED_WITH_CLIENT, true, false)]
        public static void InjectTimeStamp(ITimeStampReceiver timeReceiver, IHookContext context)
        {
            // Overwrites any timestamp already set on the message with the hook context's current
            // UTC time.
            timeReceiver.timestamp = context.TimeService.UtcNow;
        }    
    }    
}
