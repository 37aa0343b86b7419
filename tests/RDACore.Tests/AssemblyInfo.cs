// RdaClient and its clients are singletons: the tests run one after another
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
