using System.Runtime.CompilerServices;
using DalleVan.Data;
using Xunit;

// The services keep process-wide state (Db's connection string, AppPaths, settings), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalleVan.Tests;

/// <summary>A fresh data folder and database for the tests, made before any test touches AppPaths.</summary>
static class TestData
{
    static readonly string Root = Path.Combine(Path.GetTempPath(), "dallevan-tests", Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void PointDataFolder()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("DALLEVAN_DATA", Root);
    }

    /// <summary>Opens a new, fully migrated database file in the data folder.</summary>
    public static string FreshDb()
    {
        var file = Path.Combine(Root, $"test-{Guid.NewGuid():N}.db");
        Db.Init(file);
        return file;
    }
}
