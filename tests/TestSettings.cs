// The server tests start TLS servers on free loopback ports; run the classes one after another so that no two tests race for a port.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
