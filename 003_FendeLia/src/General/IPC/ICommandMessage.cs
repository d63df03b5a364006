namespace FendeLia.General.IPC
{
    /// <summary>
    /// The first half of a message pair: names the command that decides the payload type.
    /// </summary>
    public interface ICommandMessage<TC>
    {
        TC GetCommand();
    }
}
