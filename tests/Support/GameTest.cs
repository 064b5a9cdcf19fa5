// The plugin keeps its state in statics, so tests run one at a time, each on a Game of its own.
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
