using System.Reflection;
using FendeLia.General.Collections;
using FendeLia.General.Logging;

namespace Tests.FendeLiaTests;

/// <summary>
/// The Logger is static and its adapter list is not synchronized, so tests that add adapters run
/// alone.
/// </summary>
[CollectionDefinition(nameof(LoggerCollection), DisableParallelization = true)]
public class LoggerCollection
{
}

[Collection(nameof(LoggerCollection))]
public class LoggingTests
{
    /// <summary>
    /// The Logger has no way to remove an adapter; the test takes its own out again so no later
    /// message goes to a deleted folder.
    /// </summary>
    private static void RemoveAdapters(params ILogAdapter[] adapters)
    {
        var list = (List<ILogAdapter>)typeof(Logger)
            .GetField("LogAdapters", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        foreach (var adapter in adapters)
        {
            list.Remove(adapter);
        }
    }

    [Fact]
    public void LoggerFansOutToEveryAdapterWithItsOwnLevelFilter()
    {
        string folder = Directory.CreateTempSubdirectory("fendelia-log-").FullName;
        string logFile = Path.Combine(folder, "installer.log");
        var lines = new List<string>();
        var fileAdapter = new FileLogAdapter(logFile, LogLevel.Warning);
        var customAdapter = new CustomLogAdapter(line => { lock (lines) lines.Add(line); },
            (message, tag, level) => $"{level}|{tag}|{message}");
        Logger.AddLogAdapter(fileAdapter);
        Logger.AddLogAdapter(customAdapter);
        try
        {
            string id = Guid.NewGuid().ToString("N");
            Logger.D("debug " + id, "T");
            Logger.I("info " + id);
            Logger.W("warning " + id, "T");
            Logger.F("fatal " + id, "T");

            lock (lines)
            {
                Assert.Equal(
                    new[] { $"Debug|T|debug {id}", $"Info||info {id}", $"Warning|T|warning {id}", $"Fatal|T|fatal {id}" },
                    lines.Where(l => l.Contains(id)));
            }
            // The file adapter drops what is below Warning, its own Info start line included.
            string[] fileLines = File.ReadAllLines(logFile);
            Assert.Equal(2, fileLines.Length);
            Assert.EndsWith($" T warning {id}", fileLines[0]);
            Assert.EndsWith($" T fatal {id}", fileLines[1]);
        }
        finally
        {
            RemoveAdapters(fileAdapter, customAdapter);
            Directory.Delete(folder, true);
        }

        // The program keeps its last log lines for the log viewer in a MaxSizeList.
        var lastLogs = new MaxSizeList<string>(3);
        foreach (var line in new[] { "1", "2", "3", "4", "5" })
        {
            lastLogs.AddItemAndKeepMaxSize(line);
        }
        Assert.Equal(new[] { "3", "4", "5" }, lastLogs.ToArray());
    }

    [Fact]
    public void FileLogAdapterWithAnUnknownEncodingFails()
    {
        string logFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".log");

        Assert.ThrowsAny<ArgumentException>(() => new FileLogAdapter(logFile, LogLevel.Verbose, "no-such-encoding"));
        Assert.False(File.Exists(logFile));
    }
}
