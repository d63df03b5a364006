/*
 * Tests the file-based IPC that carries GUI messages. A writer sends pairs of a command header and
 * a payload, and the reader looks up the payload type for each command through
 * ToGuiCommandDataMapping and passes the payload to that command's handler. Delivery happens
 * asynchronously to the test, so handlers add under a lock and the test reads under the same lock.
 * The tests poll with short delays rather than waiting on a signal. They cover delivery order,
 * stopping, listening before the file exists, a restart followed by a stop, and a payload that
 * cannot be serialized.
 */
using FendeLia.General.IPC;
using ZenmeRa.IPC.GuiLe;
using static ZenmeRa.IPC.GuiLe.Commands;

namespace Tests.ZenmeRa;

public class IpcTests
{
    [Fact]
    public async Task FileIpcDeliversTheGuiMessagePairsInOrderUntilStopped()
    {
        string file = Path.Combine(Path.GetTempPath(), "zenmera-ipc-" + Guid.NewGuid().ToString("N"));
        var received = new List<object>();
        // Only the two commands in the dictionary have handlers; each handler adds its payload
        // under the lock.
        var reader = new FileReadCommunication<ToGuiCommand, ToGuiMessage>(new Dictionary<ToGuiCommand, Action<object>>
        {
            { ToGuiCommand.StatusChanged, data => { lock (received) received.Add(data); } },
            { ToGuiCommand.DownloadProgessChanged, data => { lock (received) received.Add(data); } },
        }, ToGuiCommandDataMapping);
        var writer = new FileWriteCommunication<ToGuiCommand, ToGuiMessage>();
        try
        {
            // The writer creates the file, so it must start before the reader: StartListening on a
            // missing file returns false.
            Assert.True(writer.StartWriting(file));
            Assert.True(await reader.StartListening(file));

            writer.SendMessage(new ToGuiMessage { Command = ToGuiCommand.StatusChanged }, new StatusChangedData { Status = Enums.Status.Download, Timestamp = 1 });
            writer.SendMessage(new ToGuiMessage { Command = ToGuiCommand.DownloadProgessChanged },
                new DownloadProgressChangedData { CurrentFile = "gui/Talrolia.dll", FileCount = 3, CurrentPercent = 40, CurrentBytes = 400, TotalBytes = 1000 });
            writer.SendMessage(new ToGuiMessage { Command = ToGuiCommand.StatusChanged }, new StatusChangedData { Status = Enums.Status.Done, Timestamp = 2 });

            // Polls up to 100 times at 50 ms, about 5 s, for all three deliveries.
            for (int i = 0; i < 100 && received.Count < 3; i++)
                await Task.Delay(50);

            lock (received)
            {
                Assert.Equal(3, received.Count);
                var first = Assert.IsType<StatusChangedData>(received[0]);
                // Timestamp is compared as 1L because the tuples only match when the element types
                // match as well.
                Assert.Equal((Enums.Status.Download, 1L), (first.Status, first.Timestamp));
                var progress = Assert.IsType<DownloadProgressChangedData>(received[1]);
                Assert.Equal(("gui/Talrolia.dll", 3, 40, 400, 1000), (progress.CurrentFile, progress.FileCount, progress.CurrentPercent, progress.CurrentBytes, progress.TotalBytes));
                Assert.Equal(Enums.Status.Done, Assert.IsType<StatusChangedData>(received[2]).Status);
            }

            // After StopListening the fourth message must not arrive. The 300 ms wait gives it
            // time to appear if it were delivered.
            reader.StopListening();
            writer.SendMessage(new ToGuiMessage { Command = ToGuiCommand.StatusChanged }, new StatusChangedData { Status = Enums.Status.Error });
            await Task.Delay(300);
            lock (received)
                Assert.Equal(3, received.Count);
        }
        finally
        {
            // Runs even after a failed assertion, so no listener or open writer outlives the test.
            reader.StopListening();
            writer.StopWriting();
            File.Delete(file);
        }
    }

    /// <summary>
    /// Runs test with a reader (StatusChanged only) and a writer on a fresh file name; stops both
    /// and deletes the file afterwards.
    /// </summary>
    private static async Task WithReaderAndWriter(Func<string, FileReadCommunication<ToGuiCommand, ToGuiMessage>, FileWriteCommunication<ToGuiCommand, ToGuiMessage>, List<object>, Task> test)
    {
        // A fresh GUID file name keeps the tests apart from each other.
        string file = Path.Combine(Path.GetTempPath(), "zenmera-ipc-" + Guid.NewGuid().ToString("N"));
        var received = new List<object>();
        var reader = new FileReadCommunication<ToGuiCommand, ToGuiMessage>(new Dictionary<ToGuiCommand, Action<object>>
        {
            { ToGuiCommand.StatusChanged, data => { lock (received) received.Add(data); } },
        }, ToGuiCommandDataMapping);
        var writer = new FileWriteCommunication<ToGuiCommand, ToGuiMessage>();
        try
        {
            await test(file, reader, writer, received);
        }
        finally
        {
            reader.StopListening();
            writer.StopWriting();
            File.Delete(file);
        }
    }

    /// <summary>
    /// Waits until the expected count is reached or about 5 s have passed, then another 200 ms so
    /// that any extra, unwanted delivery also shows up in the returned count.
    /// </summary>
    private static async Task<int> CountAfterWait(List<object> received, int expected)
    {
        for (int i = 0; i < 100 && received.Count < expected; i++)
            await Task.Delay(50);
        await Task.Delay(200);
        lock (received)
            return received.Count;
    }

    [Fact]
    public Task FileIpcListensOnceTheMissingFileExists() => WithReaderAndWriter(async (file, reader, writer, received) =>
    {
        // The first listen fails because the file does not exist yet; once the writer has created
        // it, a second listen succeeds.
        Assert.False(await reader.StartListening(file));
        Assert.True(writer.StartWriting(file));
        Assert.True(await reader.StartListening(file));
        writer.SendMessage(new ToGuiMessage { Command = ToGuiCommand.StatusChanged }, new StatusChangedData { Status = Enums.Status.Done });
        Assert.Equal(1, await CountAfterWait(received, 1));
    });

    [Fact]
    public Task FileIpcStopsTheLoopOfAStartRightAfterAStop() => WithReaderAndWriter(async (file, reader, writer, received) =>
    {
        Assert.True(writer.StartWriting(file));
        Assert.True(await reader.StartListening(file));
        // The 200 ms lets the first listen loop get going before it is stopped.
        await Task.Delay(200);
        reader.StopListening();
        // Restarting right after a stop must start a new loop that the second stop also ends, so a
        // message sent after both stops gives a count of 0.
        Assert.True(await reader.StartListening(file));
        await Task.Delay(200);
        reader.StopListening();
        writer.SendMessage(new ToGuiMessage { Command = ToGuiCommand.StatusChanged }, new StatusChangedData { Status = Enums.Status.Done });
        Assert.Equal(0, await CountAfterWait(received, 1));
    });

    [Fact]
    public Task FileIpcDeliversTheNextPairAfterAPayloadThatCannotBeWritten() => WithReaderAndWriter(async (file, reader, writer, received) =>
    {
        Assert.True(writer.StartWriting(file));
        Assert.True(await reader.StartListening(file));
        // A null payload makes SendMessage throw. The next pair must still arrive whole, with its
        // own values.
        Assert.ThrowsAny<Exception>(() => writer.SendMessage(new ToGuiMessage { Command = ToGuiCommand.StatusChanged }, null));
        writer.SendMessage(new ToGuiMessage { Command = ToGuiCommand.StatusChanged }, new StatusChangedData { Status = Enums.Status.Done, Timestamp = 7 });
        Assert.Equal(1, await CountAfterWait(received, 1));
        var data = Assert.IsType<StatusChangedData>(received[0]);
        Assert.Equal((Enums.Status.Done, 7L), (data.Status, data.Timestamp));
    });
}
