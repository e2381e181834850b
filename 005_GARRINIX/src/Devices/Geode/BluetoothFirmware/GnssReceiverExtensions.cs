/*
 * Extension methods for talking to a receiver's Bluetooth module: sending text commands, reading
 * and setting "at+ab config" values, and setting up or removing a port bridge with JConnCommand.
 * Every command path ends in one private SendCommandToBluetoothModuleAsync. It listens to the data
 * provider's DataReceived event, pushes the raw bytes into a Pipe, splits them into lines on '\n',
 * and matches expected responses without regard to case. It returns once all the responses have
 * matched, or any one of them for the GnssReceiver overloads. It throws TimeoutException if that
 * does not happen in time. Callers get a dictionary that maps each matched expected response to
 * the text that matched it.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipelines;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LorroMex.Logging;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Hemisphere;

namespace GARRINIX.Devices.Geode.BluetoothFirmware
{
    public static class GnssReceiverExtensions
    {
        /// <summary>
        /// Only '\n' splits lines; a trailing '\r' is trimmed off later.
        /// </summary>
        private const byte _lineEnding = (byte)'\n';

        /// <summary>
        /// Each key maps to the first reply line that contains it. If that line has an '=', only
        /// the trimmed text after the first '=' is kept. Example: key "name", line "name = Geode"
        /// gives "Geode". All keys must match within the timeout, or TimeoutException is thrown.
        /// With no keys, it returns an empty dictionary without waiting.
        /// </summary>
        public static async Task<Dictionary<string, string>> GetAtAbConfigAsync(this IGnssReceiver gnssReceiver, TimeSpan? timeoutOverride = null, params string[] configKeys)
        {
            Dictionary<string, string> configValues = await gnssReceiver.SendCommandToBluetoothModuleAsync("at+ab config\r\n", timeoutOverride, configKeys);

            foreach (var configKey in configKeys)
            {
                if (configValues.TryGetValue(configKey, out var value) && value?.Contains("=") == true)
                {
                    // Remove leading '=' from return value
                    configValues[configKey] = value.Substring(value.IndexOf('=') + 1).Trim();
                }
            }

            return configValues;
        }

        /// <summary>
        /// JConnCommand with no ports undoes the bridge that SetupBluetoothModuleBridgeAsync made.
        /// </summary>
        public static async Task RemoveBluetoothModuleBridgeAsync(this IGnssReceiver receiver)
        {
            var jconnToDisable = new JConnCommand();
            receiver.SendCommand(jconnToDisable);
            await Task.Delay(500); // Make sure command has time to execute before we continue to do other things
        }

        /// <summary>
        /// Requires every expected response to match before it returns.
        /// </summary>
        public static Task<Dictionary<string, string>> SendCommandToBluetoothModuleAsync(this IGnssReceiver gnssReceiver, string command = null, TimeSpan? timeoutOverride = null, params string[] expectedResponses)
        {
            return SendCommandToBluetoothModuleAsync(gnssReceiver.DataProvider, gnssReceiver.Logger, command, timeoutOverride, expectedResponses);
        }

        public static Task<Dictionary<string, string>> SendCommandToBluetoothModuleAsync(this IGnssDataProvider dataProvider, ILogger logger, string command = null, TimeSpan? timeoutOverride = null, params string[] expectedResponses)
        {
            return SendCommandToBluetoothModuleAsync(dataProvider, logger, command, timeoutOverride, false, expectedResponses);
        }

        /// <summary>
        /// Like the overload with expected responses, but returns once any one of them matched.
        /// </summary>
        public static Task<Dictionary<string, string>> SendCommandToBluetoothModuleAsync(this GnssReceiver receiver, string command, TimeSpan? timeout, string[] stopOnFirstMatch)
        {
            return SendCommandToBluetoothModuleAsync(receiver.DataProvider, receiver.Logger, command, timeout, true, stopOnFirstMatch);
        }

        /// <summary>
        /// A null stopOnFirstMatch becomes an empty array, so the command is sent but no reply is
        /// awaited.
        /// </summary>
        public static Task<Dictionary<string, string>> SendCommandToBluetoothModuleAsync(this GnssReceiver receiver, string command, TimeSpan? timeout = null, string stopOnFirstMatch = null)
        {
            return SendCommandToBluetoothModuleAsync(receiver.DataProvider, receiver.Logger, command, timeout, true,
                stopOnFirstMatch == null ? new string[0] : new[] { stopOnFirstMatch });
        }

        /// <summary>
        /// anyMatch decides when waiting stops. When it is true, one match is enough; when false,
        /// every expected response must match.
        /// </summary>
        private static async Task<Dictionary<string, string>> SendCommandToBluetoothModuleAsync(IGnssDataProvider dataProvider, ILogger logger, string command, TimeSpan? timeoutOverride, bool anyMatch, params string[] expectedResponses)
        {
            // The pipe's reader and writer run on the thread pool and ignore the caller's
            // synchronization context.
            Pipe rawDataPipe = new Pipe(new PipeOptions(readerScheduler: PipeScheduler.ThreadPool, writerScheduler: PipeScheduler.ThreadPool, useSynchronizationContext: false));
            var receivedData = new Dictionary<string, string>();
            var responseLines = new List<string>();

            // This has to be async void to match the event signature. Exceptions are caught here,
            // because the event source cannot await the handler.
            async void TransferReceivedDataToPipeline(object sender, GnssDataReceivedEventArgs args)
            {
                try
                {
                    await rawDataPipe.Writer.WriteAsync(args.Data);
                }
                catch (Exception e)
                {
                    logger.Warn("Failed to write data to pipeline", e);
                }
            }

            Stopwatch commandStopwatch;
            try
            {
                // Subscribing before the command is sent ensures that a reply arriving right after
                // the send is not missed.
                dataProvider.DataReceived += TransferReceivedDataToPipeline;

                // With a null or empty command, the method only listens for the expected
                // responses.
                if (!string.IsNullOrEmpty(command))
                {
                    // Wait for a couple ms before and after sending a command
                    await Task.Delay(150);
                    logger.Info("Sending bluetooth command: " + command.Trim());
                    dataProvider.SendCommand(command);
                }

                // Timing starts after the send; the check after the loop uses it.
                commandStopwatch = Stopwatch.StartNew();
                // With no expected responses, nothing is read, and an empty dictionary is
                // returned.
                if (expectedResponses.Any())
                {
                    // The default is 2 seconds, and it covers the whole wait, not each read.
                    TimeSpan timeout = timeoutOverride ?? TimeSpan.FromSeconds(2);
                    logger.Info($"Waiting {timeout.TotalMilliseconds}ms for responses: [{string.Join(",", expectedResponses)}]");
                    // When the token fires, ReadAsync throws OperationCanceledException, and the
                    // catch below turns it into TimeoutException.
                    CancellationTokenSource tokenSource = new CancellationTokenSource(timeout);
                    do
                    {
                        // Wait for data to be received
                        try
                        {
#pragma warning disable CA2016 // Forward the 'CancellationToken' parameter to methods
                            ReadResult readResult = await rawDataPipe.Reader.ReadAsync(tokenSource.Token).ConfigureAwait(false);
#pragma warning restore CA2016 // Forward the 'CancellationToken' parameter to methods
                            ReadOnlySequence<byte> buffer = readResult.Buffer;

                            // Lines build up across reads, and empty lines are dropped. Example:
                            // bytes "OK\r\nAT" add "OK" and leave "AT" in the buffer.
                            while (TryReadLine(ref buffer, out ReadOnlySequence<byte> lineBytes))
                            {
                                byte[] lineData = lineBytes.ToArray();
                                string line = Encoding.UTF8.GetString(lineData, 0, lineData.Length).TrimEnd('\r');
                                if (line.Length > 0)
                                {
                                    responseLines.Add(line);
                                }
                            }

                            // Mark as read data so it is removed from buffer
                            rawDataPipe.Reader.AdvanceTo(buffer.Start, buffer.End);
                            // The bytes after the last '\n' stay unconsumed. They are decoded only
                            // so a prompt can match before its line ends.
                            string remainderData = string.Empty;
                            if (!buffer.IsEmpty)
                            {
                                var remainder = buffer.ToArray();
                                remainderData = Encoding.UTF8.GetString(remainder, 0, remainder.Length);
                            }

                            // Every expected response is checked again on each pass against all
                            // lines so far. The earliest matching line wins.
                            foreach (var expectedResponse in expectedResponses)
                            {
                                string loweredExpectedResponse = expectedResponse.ToLowerInvariant();
                                var resp = responseLines.FirstOrDefault(x => x.ToLower().Contains(loweredExpectedResponse));

                                // A prompt that no newline follows, such as "Enter:", can still
                                // match when it ends the unconsumed remainder; a line still
                                // arriving matches once it is complete. It is re-checked on each pass.
                                if (string.IsNullOrEmpty(resp) && !string.IsNullOrEmpty(remainderData) && remainderData.TrimEnd().ToLower().EndsWith(loweredExpectedResponse))
                                {
                                    resp = remainderData;
                                }

                                // An entry is written and logged only when it is new or its text
                                // has changed, for example when a remainder match grows.
                                if (!string.IsNullOrWhiteSpace(resp))
                                {
                                    if (!receivedData.TryGetValue(expectedResponse, out string existingVal) || existingVal != resp)
                                    {
                                        receivedData[expectedResponse] = resp;
                                        logger.Debug("Bluetooth response captured: " + resp);
                                    }

                                    continue;
                                }
                            }

                            // If the writer has completed, no more data can arrive, so the loop
                            // ends with whatever has matched.
                            if (readResult.IsCompleted)
                            {
                                break;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            logger.Warn($"Failed to receive all expected bluetooth responses [{string.Join(", ", expectedResponses)}] in data: [{string.Join(", ", responseLines)}]");
                            throw new TimeoutException(!string.IsNullOrEmpty(command)
                                ? $"Timeout waiting for bluetooth command '{command}' to complete"
                                : "Timeout waiting for bluetooth response");
                        }
                    } while (!tokenSource.Token.IsCancellationRequested && !(anyMatch ? receivedData.Count > 0 : expectedResponses.All(x => receivedData.ContainsKey(x))));

                    // The reader is completed only on the normal path. A timeout leaves through
                    // the catch above.
                    await rawDataPipe.Reader.CompleteAsync();
                    tokenSource = null;
                }
            }
            finally
            {
                // Runs on success and on timeout, so a later call does not write into this pipe.
                dataProvider.DataReceived -= TransferReceivedDataToPipeline;
            }

            if (!string.IsNullOrEmpty(command))
            {
                logger.Info($"Command '{command.Trim()}' sent in {commandStopwatch.ElapsedMilliseconds} ms");
                // This waits a full 250 ms more, not just the difference. Example: 40 ms elapsed
                // gives about 290 ms in total.
                if (commandStopwatch.ElapsedMilliseconds < 250)
                {
                    // make sure we've waited at least 250ms after sending the command so the reply can be read
                    await Task.Delay(250);
                }
            }

            return receivedData;
        }

        public static Task SetAtAbConfig(this IGnssReceiver receiver, string config)
        {
            // Waits for "at-ab configok" with the default 2-second timeout. It throws
            // TimeoutException if that reply does not arrive.
            return receiver.SendCommandToBluetoothModuleAsync($"at+ab config {config}\r\n", null, "at-ab configok");
        }

        /// <summary>
        /// Informs Geode to setup bluetooth module bridging
        /// </summary>
        /// <param name="receiver"></param>
        /// <param name="connectedPort">port which is connected to SignalMax/App</param>
        /// <returns></returns>
        public static async Task SetupBluetoothModuleBridgeAsync(this IGnssReceiver receiver, Port connectedPort)
        {
            // PORTA is the port the bridge targets, so a session already on PORTA cannot be
            // bridged to it.
            if (connectedPort == Port.PORTA)
            {
                throw new Exception("Cannot bridge to Bluetooth port while connected via Bluetooth.");
            }

            // Connects the caller's port to PORTA, so later text commands reach the Bluetooth
            // module.
            JConnCommand bluetoothConnectionCommand = new JConnCommand(connectedPort, Port.PORTA);
            receiver.SendCommand(bluetoothConnectionCommand);
            await Task.Delay(500); // Make sure command has time to execute before we continue to do other things
        }

        /// <summary>
        /// This returns false and leaves the buffer as it is when it holds no '\n'. Otherwise, the
        /// line stops before the '\n', and the buffer moves past it. Example: "OK\r\nAT" gives the
        /// line "OK\r" and leaves the buffer as "AT".
        /// </summary>
        private static bool TryReadLine(ref ReadOnlySequence<byte> buffer, out ReadOnlySequence<byte> line)
        {
            SequencePosition? position = buffer.PositionOf(_lineEnding);

            if (position == null)
            {
                line = default;
                return false;
            }

            line = buffer.Slice(0, position.Value);
            buffer = buffer.Slice(buffer.GetPosition(1, position.Value));
            return true;
        }
    }
}
