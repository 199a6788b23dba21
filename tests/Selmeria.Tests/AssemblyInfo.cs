// The programs keep their state in static fields, so test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
