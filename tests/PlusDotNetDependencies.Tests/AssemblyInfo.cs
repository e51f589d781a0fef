using Xunit;

// The tests share devices, ports and singletons (MT.Instance, the stand-ins' statics): run one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
