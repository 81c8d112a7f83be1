// The tests start applications on the stand-in host; ApplicationBase.Instance and the protocol
// settings are process-wide, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
