using Xunit;

// The code under test keeps its state in statics (caches, containers, servers), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
