/*
 * Holds small data types: an event-argument class carrying a file, an optional earlier file and an
 * event type, a struct that views one 64-bit value as two 32-bit halves, and a pair of a file with
 * a checksum string.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace FendeLia.LEGACY.WINDOWS.DIRWATCHER
{
    public class DirWatcherEventArgs : EventArgs
    {
        #region Constructors

        public DirWatcherEventArgs(FileInfo fiFile, FileInfo filOldFile, EventType type)
        {
            this.fiFile = fiFile;
            this.filOldFile = filOldFile;
            Type = type;
        }

        /// <summary>
        /// The old file stays null with this constructor.
        /// </summary>
        public DirWatcherEventArgs(FileInfo fiFile, EventType type)
        {
            this.fiFile = fiFile;
            Type = type;
        }

        #endregion

        #region Properties

        public FileInfo fiFile { get; }

        public FileInfo filOldFile { get; }

        public EventType Type { get; }

        #endregion
    }

    [StructLayout(LayoutKind.Explicit)]
    internal struct LargeInteger
    {
        #region Properties

        [FieldOffset(4)] public int High;

        [FieldOffset(0)] public int Low;

        [FieldOffset(0)] public long QuadPart;

        #endregion

        #region Public Methods and Operators

        public long ToInt64()
        {
            // Low goes through uint so its sign bit does not spread into the high half: High 0 and
            // Low -1 give 4294967295, not -1.
            return ((long)High << 32) | (uint)Low;
        }

        public static LargeInteger FromInt64(long value)
        {
            // For example, 4294967296 splits into High 1 and Low 0.
            return new LargeInteger { Low = (int)value, High = (int)(value >> 32), };
        }

        #endregion Public Methods and Operators
    }

    public class InternalFileInfo
    {
        #region Properties

        public FileInfo FileInfo { get; set; }

        public string CheckSum { get; set; }

        #endregion Properties
    }
}
