/*
 * Declares the commands sent to and from the GUI and the protobuf types that carry them.
 * ToGuiMessage and FromGuiMessage hold only the command value. The two mapping dictionaries tell a
 * receiver which data type belongs to each command, so each enum and its mapping have to be kept
 * in step. FromGuiCommand declares no members, and its mapping is empty.
 */
using System;
using System.Collections.Generic;

using FendeLia.General.IPC;
using FendeLia.General.Logging;

using ProtoBuf;

namespace ZenmeRa.IPC.GuiLe;

public partial class Commands
{
    #region Mapping

    /// <summary>
    /// A receiver looks up the payload type here by command, so a command missing from this table
    /// has no known data type. LogEvent uses the LogEventData class from the outer
    /// ZenmeRa.IPC.Commands class.
    /// </summary>
    public static Dictionary<ToGuiCommand, Type> ToGuiCommandDataMapping = new Dictionary<ToGuiCommand, Type>()
    {
        {ToGuiCommand.StatusChanged, typeof(StatusChangedData) },
        {ToGuiCommand.DownloadProgessChanged, typeof(DownloadProgressChangedData) },
        {ToGuiCommand.LogEvent, typeof(ZenmeRa.IPC.Commands.LogEventData) },
    };
    public static Dictionary<FromGuiCommand, Type> FromGuiCommandDataMapping = new Dictionary<FromGuiCommand, Type>()
    {
    };

    #endregion

    public enum ToGuiCommand
    {
        StatusChanged,
        DownloadProgessChanged,
        LogEvent,
    }

    public enum FromGuiCommand
    {
    }

    #region Serializable Structs

    [ProtoContract]
    public class ToGuiMessage : ICommandMessage<ToGuiCommand>
    {
        /// <summary>
        /// Protobuf identifies the field by tag 1, so changing the number stops peers that use the
        /// old tag from reading the command.
        /// </summary>
        [ProtoMember(1)]
        public ToGuiCommand Command { get; set; }

        public ToGuiCommand GetCommand()
        {
            return Command;
        }
    }

    [ProtoContract]
    public class FromGuiMessage : ICommandMessage<FromGuiCommand>
    {
        [ProtoMember(1)]
        public FromGuiCommand Command { get; set; }

        public FromGuiCommand GetCommand()
        {
            return Command;
        }
    }

    [ProtoContract]
    public class StatusChangedData
    {
        [ProtoMember(1)]
        public Enums.Status Status { get; set; }
        [ProtoMember(2)]
        public long Timestamp { get; set; }
    }

    [ProtoContract]
    public class DownloadProgressChangedData
    {
        /// <summary>
        /// Progress, completion and error details travel in one message, so a receiver reads
        /// IsDone, IsError, ErrorType and ErrorText from the same payload.
        /// </summary>
        [ProtoMember(1)]
        public bool IsDone { get; set; }
        [ProtoMember(2)]
        public ZenmeRa.Enums.LeType Type { get; set; }
        [ProtoMember(3)]
        public ZenmeRa.Enums.LeFileGroup LgType { get; set; }
        [ProtoMember(4)]
        public string CurrentFile { get; set; }

        [ProtoMember(5)]
        public int FileCount { get; set; }
        [ProtoMember(6)]
        public int TotalBytes { get; set; }
        [ProtoMember(7)]
        public int CurrentPercent { get; set; }
        [ProtoMember(8)]
        public int CurrentBytes { get; set; }

        [ProtoMember(9)]
        public bool IsError { get; set; }
        [ProtoMember(10)]
        public int ErrorType { get; set; }
        [ProtoMember(11)]
        public string ErrorText { get; set; }
        [ProtoMember(12)]
        public long Timestamp { get; set; }
    }

    #endregion
}
