using Xunit;

// The tests share the site database, the content service stand-in and the ServiceLocator singletons.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
