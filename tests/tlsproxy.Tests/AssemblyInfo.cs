using Xunit;

// The tests drive sockets, TLS handshakes and the whole program with blocking calls and
// time limits of a few seconds; run in parallel they starve each other's threads on a loaded
// machine, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
