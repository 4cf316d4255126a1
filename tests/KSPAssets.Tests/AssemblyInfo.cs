using Xunit;

// The scripts keep static singletons and the engine stand-in one frame loop: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
