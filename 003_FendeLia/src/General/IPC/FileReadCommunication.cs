/*
 * Receives commands from another process by tailing a file of length-prefixed protobuf records,
 * each a command message followed by a data message. The data type for each command comes from
 * dataMappingDefinition, and the deserialized data is handed to that command's callback in
 * messageDefinition. StartListening opens the file, retrying while it does not yet exist, and then
 * starts DoListen without awaiting it. DoListen polls for new bytes until its token is cancelled.
 * StopListening cancels that token and closes the stream. listenActiveLock guards tokenSource, so
 * only one listen loop per instance is active at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FendeLia.General.Logging;
using ProtoBuf;

namespace FendeLia.General.IPC
{
    public class FileReadCommunication<TC, TM>
        : IReadCommunication<TC, TM>
        where TM : ICommandMessage<TC>
    {
        /// <summary>
        /// Holds the callback for each command, which receives the deserialized data object.
        /// </summary>
        private readonly Dictionary<TC, Action<object>> messageDefinition;
        /// <summary>
        /// Holds the data message type expected after each command, used to choose the generic
        /// deserializer at run time.
        /// </summary>
        private readonly Dictionary<TC, Type> dataMappingDefinition;
        private FileStream fs;
        private CancellationTokenSource tokenSource;
        private CancellationToken token;

        private readonly object listenActiveLock = new();

        /// <summary>
        /// A startRetries value of -1 means the open is retried without limit.
        /// </summary>
        private readonly int startRetries, startRetryInterval;
        private const int defaultRetryInterval = 150, defaultRetryCount = 3;

        public FileReadCommunication(Dictionary<TC, Action<object>> messageDefinition, Dictionary<TC, Type> dataMappingDefinition, int startRetries = defaultRetryCount, int startRetryInterval = defaultRetryInterval)
        {
            this.messageDefinition = messageDefinition;
            this.dataMappingDefinition = dataMappingDefinition;
            this.startRetries = startRetries;
            this.startRetryInterval = startRetryInterval;
        }

        public async Task<bool> StartListening(string filePath)
        {
            lock (listenActiveLock)
            {
                // A source that is cancelled, or cleared to null by a finished loop, lets a new
                // start proceed.
                if (tokenSource != null && !tokenSource.IsCancellationRequested)
                {
                    throw new NotSupportedException("Listening has already been started, cannot start again.");
                }

                tokenSource?.Dispose();
                tokenSource = new CancellationTokenSource();
                token = tokenSource.Token;
            }

            var retry = startRetries;
            var unlimitedRetries = startRetries == -1;

            while (retry > 0 | unlimitedRetries)
            {
                try
                {
                    fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    Logger.V("Filehandle for " + filePath + " is now open", nameof(FileReadCommunication<TC, TM>));
                    // Clearing both ends the retry loop once the file is open.
                    retry = 0;
                    unlimitedRetries = false;
                }
                catch (DirectoryNotFoundException ex)
                {
                    // Every failed start cancels its source, so a later StartListening can start.
                    tokenSource.Cancel();
                    throw new ArgumentException("wrong filePath (directory not found)", ex);
                }
                catch (PathTooLongException ex)
                {
                    tokenSource.Cancel();
                    throw new ArgumentException("wrong filePath (too long)", ex);
                }
                catch (FileNotFoundException)
                {
                    // With startRetries 3, the first miss leaves 2 and waits, the second leaves 1
                    // and waits, and the third reaches 0 and gives up, so the open is tried three
                    // times in total.
                    if (!unlimitedRetries)
                    {
                        retry--;
                    }

                    if (retry > 0 | unlimitedRetries)
                    {
                        Logger.V($"File {filePath} not (yet?) available, cannot open. Waiting {startRetryInterval}ms for retry {(unlimitedRetries ? -1 : startRetries - retry)}.", nameof(FileReadCommunication<TC, TM>));
                        // The delay observes the token, so a StopListening during the wait makes
                        // it throw OperationCanceledException out of StartListening.
                        await Task.Delay(startRetryInterval, token);
                    }
                    else
                    {
                        Logger.W("File " + filePath + " does not exist, cannot open.", nameof(FileReadCommunication<TC, TM>));
                        tokenSource.Cancel();
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Logger.W($"Open error with file {filePath} ({ex.Message}).", nameof(FileReadCommunication<TC, TM>));
                    tokenSource.Cancel();
                    return false;
                }
            }

            try
            {
                // DoListen is started without awaiting it, so StartListening returns true while
                // the read loop keeps running on its own.
                DoListen();
                Logger.V("Returning from StartListening " + filePath, nameof(FileReadCommunication<TC, TM>));
                return true;
            }
            catch (Exception ex)
            {
                Logger.W("StartListening could open file but failed to start listen task (" + ex.Message + ")", nameof(FileReadCommunication<TC, TM>));
                tokenSource.Cancel();
                return false;
            }
        }

        /// <summary>
        /// Reads pairs until the token is cancelled, a command reads as null, a command has no
        /// callback, or reading fails. Each pair is a Base128 length-prefixed command followed by a
        /// length-prefixed data message of the command's mapped type.
        /// </summary>
        private async Task DoListen()
        {
            var br = new BinaryReader(fs);
            // The source this loop was started with; a StartListening after a stop puts the next
            // loop's source in the field.
            var source = tokenSource;

            try
            {
                #pragma warning disable CS4014

                while (true)
                {
                    // PeekChar gives -1 at the current end of the file, so the loop waits in 50 ms
                    // steps until the writer appends more data or the token is cancelled.
                    while (br.PeekChar() == -1 && !token.IsCancellationRequested)
                    {
                        await Task.Delay(50, token);
                    }

                    Logger.V("Got some data at " + fs?.Name);
                    // Cancellation, whether seen here or raised by Task.Delay, leaves the loop as
                    // OperationCanceledException, which the outer catch handles.
                    if (token.IsCancellationRequested)
                    {
                        token.ThrowIfCancellationRequested();
                    }

                    Logger.V($"Deserializing command ({typeof(ICommandMessage<TC>)})", nameof(FileReadCommunication<TC, TM>));
                    var commandMsg = Serializer.DeserializeWithLengthPrefix<TM>(fs, PrefixStyle.Base128);

                    if (commandMsg == null)
                    {
                        Logger.D("No commandMsg read, stream probably stopped. Stopping reading.", nameof(FileReadCommunication<TC, TM>));
                        return;
                    }

                    // A command without a mapped type is only logged here. The lookup below then
                    // throws KeyNotFoundException and the loop ends through the outer catch.
                    if (!dataMappingDefinition.ContainsKey(commandMsg.GetCommand()))
                    {
                        Logger.D($"Command key {commandMsg.GetCommand()} not in dataMappingDefinition, this will not work", nameof(FileReadCommunication<TC, TM>));
                    }

                    var dataMsgType = dataMappingDefinition[commandMsg.GetCommand()];
                    object dataMsg;

                    try
                    {
                        // The data type is known only from the command, so the generic Serializer
                        // method is found by its (Stream, PrefixStyle) parameters and closed over
                        // that type at run time.
                        var method = typeof(Serializer)
                            .GetMethod("DeserializeWithLengthPrefix", new[] { typeof(Stream), typeof(PrefixStyle) })
                            ?.MakeGenericMethod(new[] { dataMsgType });

                        if (method == null)
                        {
                            throw new Exception("Type problem while getting generic deserialize method");
                        }

                        Logger.V($"Deserializing data ({dataMsgType})", nameof(FileReadCommunication<TC, TM>));

                        dataMsg = method.Invoke(null, new object[] { fs, PrefixStyle.Base128 });
                    }
                    catch (Exception ex)
                    {
                        Logger.D("Error while deserializing expected type: " + ex.Message);
                        Logger.V($"{ex.StackTrace} {ex.InnerException?.Message} {ex.InnerException?.StackTrace}");
                        Console.WriteLine(ex);
                        // Rethrowing means a payload that cannot be read ends the loop through the
                        // outer catch.
                        throw;
                    }

                    try
                    {
                        if (!messageDefinition.ContainsKey(commandMsg.GetCommand()))
                        {
                            Logger.W($"Received message of type {commandMsg.GetCommand()}, but message definition" +
                                                     " does not define this command. Can't handle this right now.");
                            // A command with no callback ends the whole loop, after its data has
                            // already been consumed from the stream.
                            return;
                        }

                        messageDefinition[commandMsg.GetCommand()](dataMsg);
                    }
                    catch (Exception ex)
                    {
                        // Callback errors are only logged, and the loop goes on with the next
                        // pair.
                        Logger.D($"Message callback could not be invoked for message type {dataMsgType} ({ex})");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Clears the source so a later StartListening creates a fresh one, unless that
                // already happened and the field holds the next loop's source.
                lock (listenActiveLock)
                {
                    if (tokenSource == source)
                    {
                        tokenSource.Dispose();
                        tokenSource = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.W($"FileReadCommunication<{typeof(TC)}{typeof(TM)}> unexpectedly stopped ({ex.Message})");
            }
        }

        public void StopListening()
        {
            lock (listenActiveLock)
            {
                // Stopping twice, or before any start, does nothing.
                if (tokenSource == null || tokenSource.IsCancellationRequested)
                {
                    return;
                }

                tokenSource.Cancel();

                // The cancelled token ends the polling loop at its next check or delay, and the
                // stream is closed here rather than by DoListen.
                fs?.Dispose();
                fs = null;

                Logger.D("Stopped listening in FileReadCommunication.");
            }
        }
    }
}
