/*
 * Adapter whose Format returns the message unchanged and whose Write produces no output, so
 * messages sent to it are discarded.
 */
using System.Net.WebSockets;

namespace FendeLia.General.Logging
{
    public class WsServerLogAdapter : ILogAdapter
    {
        public WsServerLogAdapter(string hostname)
        {
            
        }


        public string Format(string message, string tag, LogLevel level)
        {
            return message;
        }

        public void Write(string message, string tag, LogLevel level)
        {
        }
    }
}
