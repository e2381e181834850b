/*
 * Records receiver output to a timestamped file in the capture folder, as NMEA text or as binary.
 * UpdateReceiver hooks the host's current receiver; while IsAttemptingToLogData is set, each
 * processed-data event is forwarded through WriteDataFromInput to whichever write handler is
 * subscribed. Handlers queue incoming data, and one drain runs at a time under _loggerBusy,
 * flushing about every 20 seconds of capture. Three seconds after enabling, a capture that has
 * received nothing is disabled, its file deleted, the user warned and CancelCaptureCallback
 * raised. DisableDataCapture unhooks the handlers, waits out an NMEA write in progress, closes the
 * writers and returns the file name.
 */
using LorroMex;
using GARRINIX.Nmea;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace GARRINIX.Devices.Hemisphere
{
    public class CaptureDataStream
    {
        private readonly IGnssReceiverHost _receiverHost;

        #region Writers
        private BinaryWriter? _binaryWriter;
        private StreamWriter? _nmeaWriter;
        #endregion
        /// <summary>
        /// Pending binary records; every event enqueues here, and only the call holding _loggerBusy
        /// drains them to the writer.
        /// </summary>
        private readonly ConcurrentQueue<byte[]> _binaryQueue = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Pending NMEA sentences, filled and drained the same way as the binary queue.
        /// </summary>
        private readonly ConcurrentQueue<string> _nmeaQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Held while the NMEA handler writes, so disabling waits for a write in progress.
        /// </summary>
        private readonly SemaphoreSlim _writerGate = new SemaphoreSlim(1, 1);

        public List<HemisphereBinaryMessages> BinaryCaptureMessages = new List<HemisphereBinaryMessages>
        {
            HemisphereBinaryMessages.Bin35,
            HemisphereBinaryMessages.Bin36,

            HemisphereBinaryMessages.Bin65,
            HemisphereBinaryMessages.Bin66,

            HemisphereBinaryMessages.Bin76,
            HemisphereBinaryMessages.Bin93,
            HemisphereBinaryMessages.Bin94,
            HemisphereBinaryMessages.Bin95
        };

        public CaptureDataStream(IGnssReceiverHost receiverHost, string captureInputDataFolder)
        {
            _receiverHost = receiverHost;
            CaptureInputDataFolder = captureInputDataFolder;
        }

        public event EventHandler? CancelCaptureCallback;

        public Stopwatch CaptureDurationStopwatch { get; } = new Stopwatch();

        public string CaptureDurationFormatted
        {
            get
            {
                // Shows minutes and seconds only, so an elapsed time of 1 h 2 min 5 s displays as
                // 02:05.
                return CaptureDurationStopwatch.Elapsed.ToString(@"mm\:ss");
            }
        }

        public string CaptureInputDataFolder { get; }

        public string? CapturingFileName { get; private set; }

        public bool IsAttemptingToLogData { get; private set; }

        /// <summary>
        /// Returns the name of the file being written, or null if there is none, and resets the
        /// state so another capture can start.
        /// </summary>
        public async Task<string?> DisableDataCapture()
        {
            // Unsubscribing comes first so no new event reaches a writer that is about to be
            // closed.
            WriteDataFromInput -= WriteNmeaDataToLoggingStream;
            WriteDataFromInput -= WriteBinaryDataToLoggingStream;

            IsAttemptingToLogData = false;
            // A write already under way ends before the writer is flushed and closed; the handler
            // writes nothing more once the flag above is off.
            await _writerGate.WaitAsync();
            _writerGate.Release();

            if (_nmeaWriter != null)
            {
                await _nmeaWriter.FlushAsync();

                _nmeaWriter.Dispose();
                _nmeaWriter = null;
            }
            
            _binaryWriter?.Flush();
            _binaryWriter?.Dispose();
            _binaryWriter = null;

            // Cleared so the next enable runs its three-second no-data check afresh.
            _startedLoggingData = false;

            CaptureDurationStopwatch.Stop();

            // Read before clearing so the caller still receives the finished file's name.
            var capturingFileName = CapturingFileName;
            CapturingFileName = null;

            return capturingFileName;
        }

        /// <summary>
        /// Opens a new .bin file and wraps it in the binary writer before starting the shared timer
        /// and no-data check.
        /// </summary>
        public async void EnableBinary()
        {
            var notificationArgs = new NotificationArgs("Binary Capture is incomplete", nameof(EnableBinary), Severity.Error);
            NotificationHelper.SendUser.Invoke(this, notificationArgs);

            
            var fileStream = InitFileStream(CaptureType.Binary);
            _binaryWriter = new BinaryWriter(fileStream);            
            EnableCommonElementsAndWaitToCheck();
        }

        /// <summary>
        /// Not awaited by its callers, so the three-second check runs in the background after the
        /// enable method returns.
        /// </summary>
        private async void EnableCommonElementsAndWaitToCheck()
        {
            // each 20 seconds
            _writerCounter = 1;
            IsAttemptingToLogData = true;
            CaptureDurationStopwatch.Restart();
            
            // wait 3 seconds then check if we got the messages we need - if not, cancel
            await Task.Delay(3000);
            // Cancels only if capture is still on and no write handler has run yet; any event
            // reaching a handler counts, even one with no data.
            if (IsAttemptingToLogData && !_startedLoggingData)
            {
                var filename = await DisableDataCapture();
                // filename is the CapturingFileName returned just above, so the file created at
                // enable is removed.
                File.Delete(Path.Combine(CaptureInputDataFolder, filename));
                NotificationHelper.SendUser.Invoke(this, new NotificationArgs($"While enabling data capturing, no incoming data in {_captureType} format was detected. Capture has been canceled. Please enable {_captureType} incoming messages and try again", "No Data Found", Severity.Warning));
                CancelCaptureCallback?.Invoke(this, EventArgs.Empty);
            }
        }

        public void EnableNmea()
        {
            var fileStream = InitFileStream(CaptureType.Nmea);
            _nmeaWriter = new StreamWriter(fileStream);
            WriteDataFromInput += WriteNmeaDataToLoggingStream;
            EnableCommonElementsAndWaitToCheck();
        }

        /// <summary>
        /// Sets _captureType for the no-data message and names the file as type, then local time as
        /// yyyyMMdd_HHmmss, with .bin for binary and .txt otherwise.
        /// </summary>
        private FileStream InitFileStream(CaptureType captureType)
        {
            _captureType = captureType;
            String extension = (captureType == CaptureType.Binary) ? "bin" : "txt";
            CapturingFileName = $"{captureType}_{DateTime.Now.ToString("yyyyMMdd_HHmmss")}.{extension}";

            return File.OpenWrite(Path.Combine(CaptureInputDataFolder, CapturingFileName));
        }

        public event EventHandler<GnssProcessedDataEventArgs>? WriteDataFromInput;
        
        private bool _startedLoggingData;

        /// <summary>
        /// Handler for the receiver's DataProcessed event, attached by UpdateReceiver; it drops
        /// events while no capture is active.
        /// </summary>
        private void OnDataProcessed(object sender, GnssProcessedDataEventArgs e)
        {
            if (!IsAttemptingToLogData)
            {
                return;
            }
            WriteDataFromInput?.Invoke(this, e);
        }

        /// <summary>
        /// Writes ASCII bytes in arrival order: each NMEA sentence of a non-BIN message plus CRLF,
        /// and each BIN message as "$BIN", then its payload, then CRLF.
        /// </summary>
        async void WriteBinaryDataToLoggingStream(object sender, GnssProcessedDataEventArgs e)
        {
            _startedLoggingData = true;
            var nmeaEventArgs = e.NmeaEventArgs;
            if (nmeaEventArgs != null)
            {
                if (e.Message?.StartsWith("BIN") != true)
                {
                    nmeaEventArgs.NmeaStrings?.ForEach(x =>
                    {
                        _binaryQueue.Enqueue(StringToByteArray(x + "\r\n"));
                    });
                }
            }

            if (e.Data != null && e.Message != null)
            {
                if (e.Message.StartsWith("BIN"))
                {
                    var data = StringToByteArray("$BIN").Concat(e.Data).Concat(StringToByteArray("\r\n")).ToArray();
                    _binaryQueue.Enqueue(data);
                }
                // An event arriving during a drain only enqueues; the running drain picks up its
                // data because it loops until the queue is empty.
                if (_loggerBusy)
                {
                    return;
                }

                _loggerBusy = true;

                while (!_binaryQueue.IsEmpty)
                {
                    if (_binaryQueue.TryDequeue(out var message))
                    {
                        if (IsAttemptingToLogData)
                        {
                            _binaryWriter.Write(message);
                        }
                    }
                }

                // _writerCounter starts at 1, so the first flush comes at 20 s and the next at 40
                // s. For example, at 41000 ms, 41000 / 20000 = 2 >= 2, so the writer flushes and
                // the counter becomes 3.
                if (CaptureDurationStopwatch.ElapsedMilliseconds / 20000 >= _writerCounter)
                {
                    _writerCounter++;
                    await Task.Run(() => _binaryWriter.Flush());
                }
                _loggerBusy = false;
            }
        }


        /// <summary>
        /// Uses the same queue-and-drain pattern as the binary handler, but writes text lines and
        /// holds _writerGate across the whole drain so DisableDataCapture cannot close the writer
        /// mid-write.
        /// </summary>
        private async void WriteNmeaDataToLoggingStream(object sender, GnssProcessedDataEventArgs e)
        {
            _startedLoggingData = true;
            if (e.IsNmea && e.NmeaEventArgs?.NmeaStrings != null)
            {
                e.NmeaEventArgs.NmeaStrings.ForEach(x =>
                {
                    _nmeaQueue.Enqueue(x);
                });
            }

            if (_loggerBusy)
            {
                return;
            }

            _loggerBusy = true;
            await _writerGate.WaitAsync();
            while (!_nmeaQueue.IsEmpty)
            {
                if (_nmeaQueue.TryDequeue(out var message))
                {
                    // Checked per message, so sentences dequeued after capture was switched off
                    // are dropped rather than written.
                    if (IsAttemptingToLogData)
                    {
                        await _nmeaWriter.WriteLineAsync(message);
                    }
                }
            }

            // No periodic flush once capture is off; DisableDataCapture does the final flush
            // itself.
            if (IsAttemptingToLogData && CaptureDurationStopwatch.ElapsedMilliseconds / 20000 >= _writerCounter)
            {
                _writerCounter++;
                await _nmeaWriter.FlushAsync();
            }

            _writerGate.Release();
            _loggerBusy = false;
        }
        private byte[] StringToByteArray(string s)
        {
            // One byte per char, so "$BIN" becomes its four ASCII bytes.
            return Encoding.ASCII.GetBytes(s);
        }
        private CaptureType _captureType;

        /// <summary>
        /// Shared by both write handlers; true while one of them is draining its queue.
        /// </summary>
        private bool _loggerBusy;
        /// <summary>
        /// Number of the next 20-second flush interval; set to 1 on each enable.
        /// </summary>
        private long _writerCounter;
        private string? _fileSaveDirectory;
        private IGnssReceiver _receiver;

        /// <summary>
        /// Moves the DataProcessed subscription from the previous receiver to the host's current
        /// one, so events from a replaced receiver stop reaching the capture. Call it again
        /// whenever the current receiver changes.
        /// </summary>
        public void UpdateReceiver()
        {
            if(_receiver != null)
            {
               _receiver.DataProcessed -= OnDataProcessed;

            }

            _receiver = _receiverHost.Current;

            if (_receiver != null)
            {
                _receiver.DataProcessed += OnDataProcessed;
            }
        }
    }
}
