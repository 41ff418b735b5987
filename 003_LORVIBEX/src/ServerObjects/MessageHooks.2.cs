namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// The namespace that contains the default available handlers.
    /// </summary>
    public static class MessageHooks
    {
        [MessageHook(HookSecurity.SHARED_WITH_CLIENT, true, false)]
        public static void InjectTimeStamp(ITimeStampReceiver timeReceiver, IHookContext context)
        {
            timeReceiver.timestamp = context.TimeService.UtcNow;
        }
    }
}
