/*
 * Serializable record of one client's IP and MAC address, host name, system and port, all stored
 * as strings.
 */
using System;
namespace ZenmeRa.Dto {
    [Serializable]
    public class LcPrintClient
    {
        public string IPAddress { get; set; }
        public string MACAddress { get; set; }
        public string HostName { get; set; }
        public string System { get; set; }
        public string Port { get; set; }
    }
}
