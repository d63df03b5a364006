namespace FendeLia.General.IPC
{
    public interface IWriteCommunication<TC, TM>
        where TM : ICommandMessage<TC>
    {
        bool StartWriting(string filePath);

        void SendMessage(TM cmdMsg, object data);

        void StopWriting();
    }
}
