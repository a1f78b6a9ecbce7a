using Xunit;

// The libraries keep process-wide static state (data folder, sign-in, caches), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
