using Xunit;

// LanguageManager, MacropadVersionManager and the settings file in the test's base folder are shared
// state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
