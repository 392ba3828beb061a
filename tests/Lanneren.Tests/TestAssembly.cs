// The app keeps its stores (UserDataVault, settings, licence state) in static state: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
