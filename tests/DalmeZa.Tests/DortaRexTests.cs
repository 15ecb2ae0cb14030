/*
 * Drives a DortaRex session log through its own methods and through DalmeZaLoggerProvider, then
 * reads the file back to check level filtering, the markdown entry fields and the file name. A
 * second test checks which existing logs Init removes. Each test works in its own random temp
 * folder.
 */
using DalmeZa;
using Microsoft.Extensions.Logging;
using Xunit;

public class DortaRexTests
{
    [Fact]
    public void Session_log_gets_entries_at_or_above_the_minimum_level_and_from_ILogger()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dortarex-" + Guid.NewGuid().ToString("N"));
        var log = new DortaRex();
        // The minimum level is Info, so the Debug line must not reach the file.
        log.Init("Test", DalmeZa.LogLevel.Info, dir);
        log.Debug("hidden debug line");
        log.Info("first info line");
        log.Error("broken", new InvalidOperationException("boom"));
        new DalmeZaLoggerProvider(log).CreateLogger("Cat").LogWarning("via provider");
        log.Shutdown();

        // The log is read only after Shutdown.
        var path = log.CurrentSessionLogPath;
        Assert.StartsWith(Path.Combine(dir, "Test_"), path);
        Assert.EndsWith(".md", path);
        var text = File.ReadAllText(path);
        Assert.Contains("**Message**: first info line", text);
        Assert.Contains("**Exception**: System.InvalidOperationException: boom", text);
        Assert.Contains("via provider", text);
        Assert.DoesNotContain("hidden debug line", text);
    }

    [Fact]
    public void Init_deletes_logs_older_than_retention_and_keeps_others()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dortarex-" + Guid.NewGuid().ToString("N"))).FullName;
        // A name dated 2000 is older than any retention period, so Init deletes it.
        var old = Path.Combine(dir, "Test_2000-01-01_10-00.md");
        // A name whose date part does not parse is left in place.
        var odd = Path.Combine(dir, "Test_notadate__.md");
        File.WriteAllText(old, "x");
        File.WriteAllText(odd, "x");
        var log = new DortaRex();
        log.Init("Test", DalmeZa.LogLevel.Info, dir);
        log.Shutdown();
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(odd));
    }
}
