using Xunit;

// Mono 6.8 crashes now and then (SIGSEGV in metadata decoding) when test classes load the
// program's assemblies on several threads at once, so the collections run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
