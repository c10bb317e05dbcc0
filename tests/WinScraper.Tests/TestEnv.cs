using WinScraper.Core.Utils;
using Xunit;

// The core keeps process-wide state (licence, settings, language), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinScraper.Tests;

/// <summary>Shared test set-up: scratch folders and the repository's own files.</summary>
internal static class TestEnv
{
    /// <summary>A new empty folder under the test run's data folder.</summary>
    public static string NewFolder()
    {
        var folder = Path.Combine(AppPaths.Root, "scratch", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>The repository root (test.sh exports it; otherwise found above the test binaries).</summary>
    public static string Repo
    {
        get
        {
            var fromScript = Environment.GetEnvironmentVariable("WINSCRAPER_REPO");
            if (!string.IsNullOrEmpty(fromScript)) return fromScript!;
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "test.sh"))) dir = dir.Parent;
            return dir?.FullName ?? throw new InvalidOperationException("Repository root not found.");
        }
    }
}
