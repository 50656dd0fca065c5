using System.Runtime.CompilerServices;

// Tests share the client's static contexts (StrategyContext, AccountContext, ...), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HtsClient.Tests;

static class TestSetup
{
    /// <summary>The client keeps its data under LocalApplicationData: point it at a fresh folder.</summary>
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("hts-data-").FullName);
}
