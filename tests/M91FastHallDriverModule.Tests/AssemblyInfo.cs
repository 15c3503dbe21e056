using Xunit;

// The host's container locator and the console that a script writes to are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
