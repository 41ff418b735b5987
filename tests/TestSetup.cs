// The runtime keeps process-wide state (Registry, DataStore.Instance, syncers, the engine's frame loop): tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
