using Xunit;

// The engine loop, PlayerPrefs and the settings are process-wide, as in one Unity player: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
