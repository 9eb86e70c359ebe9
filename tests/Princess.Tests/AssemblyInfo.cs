using Xunit;

// The game keeps its services, log and engine objects in static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
