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
        var reader = new FileReadCommunication<ToGuiCommand, ToGuiMessage>(new Dictionary<ToGuiCommand, Action<object>>
        {
            { ToGuiCommand.StatusChanged, data => { lock (received) received.Add(data); } },
            { ToGuiCommand.DownloadProgessChanged, data => { lock (received) received.Add(data); } },
        }, ToGuiCommandDataMapping);
        var writer = new FileWriteCommunication<ToGuiCommand, ToGuiMessage>();
        try
        {
            Assert.True(writer.StartWriting(file));
            Assert.True(await reader.StartListening(file));

            writer.SendMessage(new ToGuiMessage { Command = ToGuiCommand.StatusChanged }, new StatusChangedData { Status = Enums.Status.Download, Timestamp = 1 });
            writer.SendMessage(new ToGuiMessage { Command = ToGuiCommand.DownloadProgessChanged },
                new DownloadProgressChangedData { CurrentFile = "gui/Talrolia.dll", FileCount = 3, CurrentPercent = 40, CurrentBytes = 400, TotalBytes = 1000 });
            writer.SendMessage(new ToGuiMessage { Command = ToGuiCommand.StatusChanged }, new StatusChangedData { Status = Enums.Status.Done, Timestamp = 2 });

            for (int i = 0; i < 100 && received.Count < 3; i++)
                await Task.Delay(50);

            lock (received)
            {
                Assert.Equal(3, received.Count);
                var first = Assert.IsType<StatusChangedData>(received[0]);
                Assert.Equal((Enums.Status.Download, 1L), (first.Status, first.Timestamp));
                var progress = Assert.IsType<DownloadProgressChangedData>(received[1]);
                Assert.Equal(("gui/Talrolia.dll", 3, 40, 400, 1000), (progress.CurrentFile, progress.FileCount, progress.CurrentPercent, progress.CurrentBytes, progress.TotalBytes));
                Assert.Equal(Enums.Status.Done, Assert.IsType<StatusChangedData>(received[2]).Status);
            }

            reader.StopListening();
            writer.SendMessage(new ToGuiMessage { Command = ToGuiCommand.StatusChanged }, new StatusChangedData { Status = Enums.Status.Error });
            await Task.Delay(300);
            lock (received)
                Assert.Equal(3, received.Count);
        }
        finally
        {
            reader.StopListening();
            writer.StopWriting();
            File.Delete(file);
        }
    }
}
