using Xunit;

// The SharePoint stand-in's farm (SPFarm.Local) and the machine's registry are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
