using System.Threading.Tasks;

namespace FendeLia.General.IPC
{
    public interface IReadCommunication<TC, TM>
        where TM : ICommandMessage<TC>
    {
        Task<bool> StartListening(string filePath);

        void StopListening();
    }
}
