using Xunit;

// The wizard's forms and the files they write are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
