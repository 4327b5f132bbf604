using Xunit;

// CommandLine, OptionUtil and the trace session are process-wide singletons: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
