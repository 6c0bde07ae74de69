using Xunit;

// A4500B_Serial, GlobalConfig and Globals are static: the tests run one after another
[assembly: CollectionBehavior(DisableTestParallelization = true)]
