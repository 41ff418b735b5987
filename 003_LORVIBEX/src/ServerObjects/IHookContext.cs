namespace LORVIBEX.ServerObjects;
/// <summary>
/// Services and object lookup given to a hook while it runs.
/// </summary>
public interface IHookContext
{
    ServerEnv Env { get; }
    ServerObject Self { get; }
    ITimeService TimeService { get; }
    IGPFLogger Logger { get; }
    ServerObject GetSO(SOID soid);
    T GetSO<T>(SOID soid) where T : ServerObject;
    T GetSO<T>(SOID<T> soid) where T : ServerObject;
}

/// <summary>
/// Process-wide mutable slot; it stays null until something assigns it.
/// </summary>
public static class TimeService
{
    public static ITimeService Current;
}
