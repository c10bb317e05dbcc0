/*
 * Checks that ScrapeLogger keeps only entries at or above its minimum level, renders each with a
 * padded level and a bracketed source, and saves to a given path or to the logs folder under a
 * cleaned-up, unique name.
 */
using WinScraper.Core.Logging;
using WinScraper.Core.Models;
using WinScraper.Core.Utils;
using Xunit;

namespace WinScraper.Tests;

public class LoggingTests
{
    [Fact]
    public void Keeps_entries_at_the_minimum_level_and_saves_them()
    {
        var logger = new ScrapeLogger(LogLevel.Info);
        logger.Debug("hidden detail", "Engine");
        logger.Info("page read", "Engine");
        logger.Error("broke");

        Assert.Equal(new[] { "page read", "broke" }, logger.Entries.Select(e => e.Message));
        var text = logger.RenderAll();
        // The level is padded to a fixed width before the source.
        Assert.Contains("INFO     [Engine] page read", text);
        Assert.DoesNotContain("hidden detail", text);

        var path = Path.Combine(TestEnv.NewFolder(), "sub", "run.log");
        Assert.Equal(path, logger.SaveTo(path));
        Assert.Equal(text, File.ReadAllText(path));

        var first = logger.SaveToLogsFolder("shop: run");
        // The same label twice gives two separate files, and its colon becomes an underscore.
        var second = logger.SaveToLogsFolder("shop: run");
        Assert.Equal(AppPaths.LogsFolder, Path.GetDirectoryName(first));
        Assert.StartsWith("shop_ run-", Path.GetFileName(first));
        Assert.NotEqual(first, second);
        Assert.True(File.Exists(second));
    }
}
