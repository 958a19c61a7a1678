using Xunit;

// The tests share one database, one machine's ports and Mono's configuration system, which is not safe
// when two test classes first use it at the same moment: test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
