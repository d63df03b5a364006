/*
 * Writes command/data pairs to a file as Base128 length-prefixed protobuf messages, the format
 * read by the file-tailing reader. StartWriting must come first: it creates or truncates the file.
 * SendMessage then appends one pair and flushes it to disk, and StopWriting empties and closes the
 * file so writing can be started again. fileLock serialises all three, so pairs sent from
 * different threads never interleave.
 */
using System;
using System.IO;
using System.Reflection;
using FendeLia.General.Logging;
using ProtoBuf;

namespace FendeLia.General.IPC
{
    public class FileWriteCommunication<TC, TM>
        : IWriteCommunication<TC, TM>
        where TM : ICommandMessage<TC>
    {
        private readonly object fileLock = new();

        private FileStream fs;

        public bool StartWriting(string filePath)
        {
            lock (fileLock)
            {
                if (fs != null)
                {
                    throw new Exception("writing was already started");
                }

                try
                {
                    // FileMode.Create truncates an existing file, and FileShare.Read lets the
                    // reader open it while this handle writes.
                    fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.Read);
                    Logger.D("Started writing in FileWriteCommunication.");
                    return true;
                }
                catch (IOException ex)
                {
                    Logger.E("IOException when creating file handle for IPC (" + ex.Message + ")", nameof(FileWriteCommunication<TC, TM>));
                    return false;
                }
                catch (UnauthorizedAccessException ex)
                {
                    Logger.E("Access was denied for creating IPC file handle (" + ex.Message + ")", nameof(FileWriteCommunication<TC, TM>));
                    return false;
                }
            }
        }

        public void SendMessage(TM cmdMsg, object data)
        {
            lock (fileLock)
            {
                if (fs == null)
                {
                    throw new Exception("writing has to be started using StartWriting first");
                }

                var command = cmdMsg.GetCommand();
                // Where this pair starts, so a payload that cannot be written takes its command
                // back out of the stream.
                var pairStart = fs.Position;
                Logger.V($"Serializing command ({cmdMsg.GetType()}/{command.GetType()})", nameof(FileWriteCommunication<TC, TM>));
                Serializer.SerializeWithLengthPrefix(fs, cmdMsg, PrefixStyle.Base128);

                Logger.V($"Serializing data ({data?.GetType()})", nameof(FileWriteCommunication<TC, TM>));

                try
                {
                    // Takes the generic type parameter of a public static
                    // SerializeWithLengthPrefix member so that the (Stream, T, PrefixStyle)
                    // signature can be described to GetMethod.
                    var typeParameter = ((MethodInfo)typeof(Serializer)
                        .GetMember("SerializeWithLengthPrefix*", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public)[0]).GetGenericArguments()[0];

                    var method = typeof(Serializer)
                        .GetMethod("SerializeWithLengthPrefix", new[] { typeof(Stream), typeParameter, typeof(PrefixStyle) })
                        ?.MakeGenericMethod(new[] { data.GetType() });

                    if (method == null)
                    {
                        throw new Exception("Type problem while getting generic serialize method");
                    }

                    method.Invoke(null, new object[] { fs, data, PrefixStyle.Base128 });
                }
                catch (Exception ex)
                {
                    Logger.D("Error while serializing message using type: " + ex.Message);
                    Logger.V($"{ex.StackTrace} {ex.InnerException?.Message} {ex.InnerException?.StackTrace}");
                    Console.WriteLine(ex);
                    // Cuts the file back to where this pair began. For example, a 40-byte command
                    // written at position 100 is removed by setting the length to 100, so the
                    // reader never sees a command without its data.
                    fs.SetLength(pairStart);
                    throw;
                }

                // Flush(true) pushes the buffered bytes through to the file so the polling reader
                // sees the complete pair.
                fs.Flush(true);
            }
        }

        public void StopWriting()
        {
            lock (fileLock)
            {
                // Without a started stream there is nothing to empty or close.
                if (fs == null)
                {
                    return;
                }

                // cut file down, otherwise old data stays there and gets read by reader until eof (which results in error at reader side)
                fs?.SetLength(0);
                fs?.Close();
                fs?.Dispose();
                fs = null;

                Logger.D("Stopped writing in FileWriteCommunication.");
            }
        }
    }
}
