// The test classes share process-wide state: the static navigation and notification hubs, and the
// current directory the native device stand-in reads its state from. They run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
