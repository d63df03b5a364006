/*
 * Defines the protobuf payloads for log traffic. ReturnData wraps a LogEventData, which carries an
 * optional array of LogMessage entries, each with component, level, timestamp and text. The GuiLe
 * command mapping uses LogEventData as the payload type for its LogEvent command.
 */
using System;

using FendeLia.General.IPC;
using FendeLia.General.Logging;

using static ZenmeRa.Enums.ComEnums;
using ZenmeRa.IPC.GuiLe;

using ProtoBuf;

namespace ZenmeRa.IPC
{
    public class Commands
    {
        #region Serializable Structs

        [ProtoContract]
        public class LogEventData
        {
            [ProtoMember(1)]
            public LogMessage[]? Logs { get; set; }
        }

        [ProtoContract]
        public class ReturnData
        {
            [ProtoMember(1)]
            public LogEventData LogEventData { get; set; }
        }

        [ProtoContract]
        public class LogMessage
        {
            [ProtoMember(1)]
            public LcComponent LcComponent;
            [ProtoMember(2)]
            public LogLevel LogLevel;
            [ProtoMember(3)]
            public DateTime Timestamp;
            [ProtoMember(4)]
            public string Message;
        }
        #endregion
    }
}
