// pcscd, the vpcd port and the device pipe's name are shared: the tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
