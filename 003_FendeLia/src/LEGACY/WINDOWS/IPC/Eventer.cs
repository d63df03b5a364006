/*
 * Passes one value between processes through a named 1024-byte memory-mapped area, a named
 * auto-reset event and a named mutex. Sender writes the value under the mutex and signals the
 * event. Receiver loops forever: it waits for the signal, reads under the mutex and hands the
 * value to a callback. Both sides must use the same three names and agree on the type, because
 * Sender picks the encoding from the runtime type while Receiver picks the decoding from the
 * EVENTTYPE it was given.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace FendeLia.LEGACY.WINDOWS.IPC
{
    public class Eventer
    {
        #region Nested Types

        /// <summary>
        /// This is the decoding choice for Receiver; NOTSPECIFIED reads the rest of the area as
        /// BinaryFormatter data.
        /// </summary>
        public enum EVENTTYPE
        {
            TEXT, INT32, DECIMAL, DOUBLE, BOOL, NOTSPECIFIED
        }

        public delegate void MessageReceived(object message);

        #endregion

        #region Public Methods and Operators

        public static void Sender(string eventName, object message = null)
        {
            // For event "Jobs" the area is "Jobsmapping" and the mutex is "Jobsmutex"; the
            // matching Receiver overload derives the same names.
            string mapName = eventName + "mapping";
            string mutexName = eventName + "mutex";

            Sender(mapName, eventName, mutexName, message);
        }

        public static void Sender(string mapName, string eventName, string mutexName,
            object message = null)
        {
            // CreateOrOpen lets either side start first, and the named area lasts only while some
            // process holds it open.
            using (var sharedMemory = MemoryMappedFile.CreateOrOpen(mapName, 1024))
            {
                using (var stream = sharedMemory.CreateViewStream())
                {
                    var binaryWriter = new BinaryWriter(stream);
                    using var eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, eventName);
                    using var mutex = new Mutex(false, mutexName);

                    mutex.WaitOne();
                    try
                    {
                        // Every message is written from offset 0, over the previous one in place.
                        stream.Position = 0;
                        if (message != null)
                        {
                            // A null message writes nothing, and so does any type code not listed
                            // here, such as Int64. The event below is still set in both cases.
                            switch (Type.GetTypeCode(message.GetType()))
                            {
                                case TypeCode.String:
                                    binaryWriter.Write((string)message);
                                    break;
                                case TypeCode.Int32:
                                    binaryWriter.Write((int)message);
                                    break;
                                case TypeCode.Decimal:
                                    binaryWriter.Write((decimal)message);
                                    break;
                                case TypeCode.Double:
                                    binaryWriter.Write((double)message);
                                    break;
                                case TypeCode.Boolean:
                                    binaryWriter.Write((Boolean)message);
                                    break;
                                case TypeCode.Object:
                                    // The byte array is written without a length prefix, so the
                                    // reader takes everything up to the end of the view instead.
                                    binaryWriter.Write(SerializeToBytes(message));
                                    break;
                            }
                        }

                        // The signal is set while the mutex is still held, so a woken receiver
                        // blocks on the mutex until this write is complete.
                        eventWaitHandle.Set();
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }

                    Thread.Sleep(1000); // wir müssen warten bevor sender die Memory entfernt
                }
            }
        }

        public static void Receiver(string eventName, MessageReceived appDelegate, EVENTTYPE eventType)
        {
            string mapName = eventName + "mapping";
            string mutexName = eventName + "mutex";

            Receiver(mapName, eventName, mutexName, appDelegate, eventType);
        }

        public static void Receiver(string mapName, string eventName, string mutexName,
            MessageReceived appDelegate, EVENTTYPE eventType)
        {
            using (var sharedMemory = MemoryMappedFile.CreateOrOpen(mapName, 1024))
            {
                using (var stream = sharedMemory.CreateViewStream())
                {
                    var br = new BinaryReader(stream);
                    // These are the same named objects as in Sender; with AutoReset, each Set
                    // releases one waiting receiver.
                    var eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, eventName);
                    var mutex = new Mutex(false, mutexName);

                    while (true)
                    {
                        // Taking the mutex only after the signal keeps a reader from seeing a
                        // half-written message.
                        eventWaitHandle.WaitOne();
                        mutex.WaitOne();

                        stream.Position = 0;
                        object message = null;
                        switch (eventType)
                        {
                            case EVENTTYPE.TEXT:
                                message = br.ReadString();
                                break;
                            case EVENTTYPE.INT32:
                                message = br.ReadInt32();
                                break;
                            case EVENTTYPE.DECIMAL:
                                message = br.ReadDecimal();
                                break;
                            case EVENTTYPE.DOUBLE:
                                message = br.ReadDouble();
                                break;
                            case EVENTTYPE.BOOL:
                                message = br.ReadBoolean();
                                break;
                            case EVENTTYPE.NOTSPECIFIED:
                                // ReadAllBytes returns every byte from offset 0 to the end of the
                                // view, including bytes left over from earlier, longer messages.
                                message = DeserializeFromBytes(ReadAllBytes(ref br));
                                break;
                        }

                        // The mutex is released before the callback runs, so a slow callback does
                        // not block senders.
                        mutex.ReleaseMutex();
                        // The callback runs on the Receiver's thread, and an exception thrown here
                        // ends the loop and the method.
                        appDelegate(message);
                    }
                }
            }
        }

        #endregion

        #region Methods

        private static byte[] SerializeToBytes<T>(T item)
        {
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, item);
                stream.Seek(0, SeekOrigin.Begin);
                return stream.ToArray();
            }
        }

        private static object DeserializeFromBytes(byte[] bytes)
        {
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream(bytes))
            {
                return formatter.Deserialize(stream);
            }
        }

        private static byte[] ReadAllBytes(ref BinaryReader reader)
        {
            // Copies the data in 4096-byte chunks until Read returns 0 at the end of the stream.
            const int bufferSize = 4096;
            using (var ms = new MemoryStream())
            {
                var buffer = new byte[bufferSize];
                int count;
                while ((count = reader.Read(buffer, 0, buffer.Length)) != 0)
                {
                    ms.Write(buffer, 0, count);
                }

                return ms.ToArray();
            }
        }

        #endregion
    }
}
