/*
 * Drives a virtual serial port through the port host driver and presents it as an ISerialPort.
 * Enable maps the port GUID with a configure ioctl, activates the port, sets baud rate, binary
 * mode, read timeouts and DTR, then starts a worker thread. Disable sets the shared disable event,
 * joins the worker and releases the handle; both methods run under one lock. The worker keeps one
 * overlapped comm-event wait and one overlapped read pending, and turns their completions into
 * data callbacks and PinChanged or ErrorReceived events on its own thread. Write runs on the
 * caller's thread with its own event and loops until every byte is accepted.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using LorroMex;
using LorroMex.IO.Ports;
using SerialError = LorroMex.IO.Ports.SerialError;
using SerialPinChange = LorroMex.IO.Ports.SerialPinChange;
using LorroMex.Logging;
using Microsoft.Win32.SafeHandles;

namespace Geode.WPF
{
    public class PortDriverSerialPort : DriverConfigurator, ISerialPort
    {
        /// <summary>
        /// Win32 EscapeCommFunction code for raising DTR.
        /// </summary>
        private const uint SETDTR = 5;
        /// <summary>
        /// Size of the native read buffer, so each completed read hands the callback at most 4096
        /// bytes.
        /// </summary>
        private const int MAX_READ_SIZE = 4096;

        /// <summary>
        /// Manual-reset event shared with the worker; setting it ends the worker loop, and Enable
        /// resets it before each new worker starts.
        /// </summary>
        private readonly SafeFileHandle _disableEvent;
        /// <summary>
        /// Serialises Enable and Disable so that opening and closing cannot interleave; Write and
        /// the worker do not take it.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Stored by Enable and invoked on the worker thread, with a new array for each completed
        /// read.
        /// </summary>
        private Action<byte[]> _dataCallback;

        /// <summary>
        /// Obtained by Enable and released by Disable; the worker and Write both use it while the
        /// port is open.
        /// </summary>
        private SafeFileHandle _handle;
        private Thread _workerThread;

        public PortDriverSerialPort(
            Guid portGuid,
            int baudRate,
            ILogger logger)
            : base(VirtualPortDriverConfigurator.PortHostDeviceInterface, logger)
        {
            BaudRate = baudRate;
            PortGuid = portGuid;
            // The name is the GUID's default string form, the same form GetPortNames lists for
            // grouped ports.
            PortName = portGuid.ToString();

            // Created manual-reset and unset, so once Disable sets it, it stays signalled until
            // the next Enable resets it.
            _disableEvent = CreateEvent(IntPtr.Zero, true, false, null);
        }

        public event EventHandler<SerialPortErrorReceivedEventArgs> ErrorReceived;

        public event EventHandler<SerialPortPinChangedEventArgs> PinChanged;

        public event EventHandler<SerialPortChangedEventArgs> PortChanged;

        public int BaudRate { get; set; }

        public bool BreakState { get; private set; }

        public bool CDHolding { get; set; }

        public bool IsOpen { get; private set; }

        public Guid PortGuid { get; set; }

        public string PortName { get; set; }

        public void Disable()
        {
            lock (_lock)
            {
                // Disabling a closed port does nothing, so Dispose and repeated calls return at
                // once.
                if (!IsOpen)
                {
                    return;
                }

                // Signal the worker thread to quit.
                SetEvent(_disableEvent);
                // Waits for the thread to exit, so the handle is released only once the worker no
                // longer uses it.
                _workerThread.Join();

                // Raised inside the lock, before the handle is released and IsOpen is cleared, so
                // handlers still see IsOpen as true.
                PortChanged?.Invoke(this, new SerialPortChangedEventArgs(this, SerialPortChangedEventType.PortOpenChanged, false));

                // Close the port driver handle.
                ReleaseHandle();
                IsOpen = false;
            }
        }

        public void Enable(Action<byte[]> callback)
        {
            lock (_lock)
            {
                // Enabling a port that is already open keeps the first callback and ignores the
                // new one.
                if (IsOpen)
                {
                    return;
                }

                _dataCallback = callback;

                _handle = GetHandle();

                // Configure the port.  This is mainly to set the port number.
                var configParams = new configure_port_params_t
                {
                    com_index = -1,
                    port_guid = PortGuid
                };

                try
                {
                    // Send a configuration message to the port driver to get a port mapping for our GUID.
                    SendInputIoctl(_handle, IOCTL_HOST_CONFIGURE_PORT, configParams);

                    // Activate the port.  Use a 15 second timeout.  This may take a while for slow to respond software.
                    SendIoctl(_handle, IOCTL_HOST_ACTIVATE_PORT, 15000);
                }
                catch (TimeoutException ex)
                {
                    // Rewrapped to give callers a port-level message, with the driver's exception
                    // kept as the inner exception.
                    throw new TimeoutException("A timeout occurred while opening the serial port.", ex);
                }
                catch (Win32Exception ex)
                {
                    // Native error code 3 becomes an IOException; any other Win32 error is
                    // rethrown unchanged.
                    if (ex.NativeErrorCode == 3)
                    {
                        throw new IOException("The target port cannot be opened.", ex);
                    }

                    throw;
                }

                // Configure serial params.
                CheckError(GetCommState(_handle, out var dcb));
                // The driver's current DCB is read and modified, so only the baud rate and flags
                // change. Assigning Flags replaces the whole word, so Binary is the only flag left
                // set and every parity, flow-control, DTR and RTS bit is cleared.
                dcb.BaudRate = (uint) BaudRate;
                dcb.Flags = DcbFlags.Binary;
                CheckError(SetCommState(_handle, ref dcb));

                // Configure read timeouts to off.  We want readfile() to either return data as it arrives (even zero) after it
                // is called or to wait until the first character arrives. Interbyte timeouts don't matter.
                CheckError(GetCommTimeouts(_handle, out var commTimeouts));
                // With both the interval and multiplier at MAXDWORD, ReadFile returns at once if
                // bytes are buffered; otherwise it returns as soon as the first byte arrives.
                commTimeouts.ReadIntervalTimeout = uint.MaxValue;
                commTimeouts.ReadTotalTimeoutMultiplier = uint.MaxValue;
                // The constant must lie below MAXDWORD for that mode; 4294967294 ms, about 49.7
                // days, is the longest a read waits for a first byte.
                commTimeouts.ReadTotalTimeoutConstant = unchecked(uint.MaxValue - 1);
                CheckError(SetCommTimeouts(_handle, ref commTimeouts));

                // Needed because a previous Disable left the manual-reset event signalled; without
                // this reset, the new worker would leave its loop immediately.
                CheckError(ResetEvent(_disableEvent));

                // Enable using the port.
                CheckError(EscapeCommFunction(_handle, SETDTR));

                // Spool up a thread to look for port events.
                _workerThread = new Thread(PumpSource);

                _workerThread.Start();

                IsOpen = true;

                // Raised after IsOpen is set, so handlers see the port as open.
                PortChanged?.Invoke(
                    this,
                    new SerialPortChangedEventArgs(this, SerialPortChangedEventType.PortOpenChanged, false));
            }
        }

        public void WriteLine(string data)
        {
            // Appends Environment.NewLine before encoding, so the line ends with CRLF on Windows
            // and is sent as UTF-8.
            Write(Encoding.UTF8.GetBytes(data + Environment.NewLine));
        }

        public void Write(byte[] data)
        {
            // Put the data in a pinned byte array, so we can pass a pointer tot he driver.
            var gch = GCHandle.Alloc(data, GCHandleType.Pinned);
            // The write has its own event, so GetOverlappedResult waits for the write and not for
            // the handle, which the worker's read completing would also signal.
            var writeEvent = CreateEvent(IntPtr.Zero, true, false, null);
            OVERLAPPED overlapped = new OVERLAPPED { hEvent = writeEvent.DangerousGetHandle() };

            try
            {
                // Write the data.
                var currentOffset = 0;
                // Loops because a completed write may accept fewer bytes than requested; for
                // example, if a 10-byte write accepts 6, the next pass starts at offset 6 with 4
                // remaining.
                while (currentOffset < data.Length)
                {
                    var remaining = data.Length - currentOffset;
                    CheckError(WriteFile(
                        _handle,
                        gch.AddrOfPinnedObject() + currentOffset,
                        remaining,
                        IntPtr.Zero,
                        ref overlapped));

                    // Get the bytes written count.
                    CheckError(GetOverlappedResult(
                        _handle,
                        ref overlapped,
                        out var numBytesWritten,
                        true));

                    currentOffset += numBytesWritten;
                }
            }
            finally
            {
                gch.Free();
                writeEvent.Dispose();
            }
        }

        /// <summary>
        /// Unlike WriteLine, this sends the UTF-8 bytes of the text with no newline.
        /// </summary>
        public void Write(string text)
        {
            Write(Encoding.UTF8.GetBytes(text));
        }

        public override void Dispose()
        {
            // This unlocked check only avoids a call; Disable checks IsOpen again under its lock.
            if (IsOpen)
            {
                Disable();
            }

            // Freed only after any running worker has been joined, so the worker never waits on a
            // closed event handle.
            _disableEvent?.Dispose();

            base.Dispose();
        }

        /// <summary>
        /// Worker loop that Enable starts on its own thread. It leaves only when the disable event
        /// fires or an exception is thrown, and that exception ends the thread.
        /// </summary>
        private void PumpSource()
        {
            // Listen for various events.  Looking for an item in the data queue is the default.
            CheckError(SetCommMask(_handle,
                EventMask.RxChar | EventMask.RxFlag | EventMask.TxEmpty |
                EventMask.CTS | EventMask.DSR | EventMask.RLSD |
                EventMask.Break | EventMask.Error | EventMask.Ring));
            // The 4-byte buffer receives the mask that WaitCommEvent writes. The wait and the read
            // each get their own manual-reset event so that their completions can be told apart.
            using (var eventBuffer = new NativeBuffer(4))
            using (var dataBuffer = new NativeBuffer(MAX_READ_SIZE))
            using (var eventEvent = CreateEvent(IntPtr.Zero, true, false, null))
            using (var dataEvent = CreateEvent(IntPtr.Zero, true, false, null))
            {
                var overlapped = new OVERLAPPED {hEvent = eventEvent.DangerousGetHandle()};
                var dataOverlapped = new OVERLAPPED {hEvent = dataEvent.DangerousGetHandle()};

                // The order of this array fixes the meaning of the wait result: 0 is a comm event,
                // 1 is a completed read and 2 is a disable request.
                var eventHandles = new[]
                {
                    eventEvent.DangerousGetHandle(), dataEvent.DangerousGetHandle(), _disableEvent.DangerousGetHandle()
                };

                // These flags keep exactly one WaitCommEvent and one ReadFile outstanding; each is
                // issued again only after its completion has been handled.
                var waitingForEvent = false;
                var waitingForData = false;

                // This is the main thread loop.  It stays in here until the port is closed.
                while (true)
                {
                    // Request notification for serial port events, if not done so already.
                    if (!waitingForEvent)
                    {
                        CheckError(WaitCommEvent(_handle, eventBuffer.Handle, ref overlapped));
                        waitingForEvent = true;
                    }

                    // Request notification for incoming data, if not done so already.
                    if (!waitingForData)
                    {
                        // Under the timeouts set in Enable, this read completes with whatever
                        // bytes are buffered, up to 4096, or with the first byte to arrive.
                        CheckError(ReadFile(_handle, dataBuffer.Handle, MAX_READ_SIZE, IntPtr.Zero, ref dataOverlapped));
                        waitingForData = true;
                    }

                    // Wait for either an event to happen, new data to arrive, or shutdown request.
                    var waitResult = WaitForMultipleObjectsEx(
                        eventHandles.Length, eventHandles, false, uint.MaxValue, true);

                    // Handle a port event.
                    if (waitResult == 0)
                    {
                        // The wait used INFINITE and waitAll false, so it returns the lowest
                        // signalled index; a comm event is therefore handled before a read or
                        // disable that is signalled at the same moment. Passing false here
                        // collects the status without blocking.
                        CheckError(GetOverlappedResult(_handle, ref overlapped, out _, false));

                        // Get the event code.
                        var events = (EventMask) Marshal.PtrToStructure<uint>(eventBuffer.Handle);

                        // Get error information.
                        CheckError(ClearCommError(_handle, out var errors, out var stat));

                        // Pin and status changes are reported before line errors from the same
                        // notification.
                        HandleSerialEvents(events, ref stat);
                        if (errors != 0)
                        {
                            HandleSerialErrors(errors);
                        }

                        // Request a new event now.
                        waitingForEvent = false;
                        continue;
                    }

                    // Handle REad events.
                    if (waitResult == 1)
                    {
                        // Make sure we got the data.
                        CheckError(GetOverlappedResult(_handle, ref dataOverlapped,
                            out var numBytesTransferred, false));

                        // Fire the data event.
                        var buffer = new byte[numBytesTransferred];
                        // Copies exactly the bytes transferred; a completion with zero bytes
                        // passes an empty array to the callback.
                        Marshal.Copy(dataBuffer.Handle, buffer, 0, numBytesTransferred);
                        // The callback runs on this worker thread, and an exception from it leaves
                        // the loop and ends the thread.
                        _dataCallback?.Invoke(buffer);

                        // Request a new event now.
                        waitingForData = false;
                        continue;
                    }

                    // Handle Dispose or error.
                    if (waitResult == 2)
                    {
                        // Close requested. The pending comm-event wait and read are cancelled and
                        // waited for before their buffers, events and OVERLAPPEDs are freed.
                        CancelIoEx(_handle, ref overlapped);
                        CancelIoEx(_handle, ref dataOverlapped);
                        GetOverlappedResult(_handle, ref overlapped, out _, true);
                        GetOverlappedResult(_handle, ref dataOverlapped, out _, true);
                        break;
                    }

                    // uint.MaxValue is WAIT_FAILED. Any other unlisted result, such as an
                    // alertable wake, loops back without reissuing the pending wait or read,
                    // because their flags are still set.
                    if (waitResult == uint.MaxValue)
                    {
                        // An error occurred.
                        throw new Win32Exception(Marshal.GetLastWin32Error(),
                            "WaitForMultipleObjectsEx failed.");
                    }
                }
            }
        }

        /// <summary>
        /// Forwards only the CTS, DSR, RLSD, Break and Ring bits, so RxChar, RxFlag, TxEmpty and
        /// Error never reach PinChanged. The event is also raised when a hold flag is set; for
        /// example, an RxChar-only notification while CTS is held raises PinChanged with an empty
        /// change mask.
        /// </summary>
        private void HandleSerialEvents(EventMask events, ref COMSTAT stat)
        {
            const EventMask handledEvents = EventMask.CTS | EventMask.DSR | EventMask.RLSD | EventMask.Break |
                                            EventMask.Ring;

            // Extract the handled events.
            var raisedEvents = events & handledEvents;

            // Check for pin changed event types.
            if (raisedEvents != 0 ||
                stat.CtsHold ||
                stat.DsrHold ||
                stat.RlsdHold)
            {
                // The masked bits are cast to SerialPinChange bit for bit, with no mapping.
                var evt = new SerialPortPinChangedEventArgs(
                    (SerialPinChange) raisedEvents,
                    stat.RlsdHold, // CD
                    stat.CtsHold, // CTS
                    stat.DsrHold); // DSR

                PinChanged?.Invoke(this, evt);
            }

            // Updated on every comm event, whether or not PinChanged was raised.
            CDHolding = stat.RlsdHold;
        }

        /// <summary>
        /// The ClearCommError bits are cast to SerialError unchanged, with no mapping.
        /// </summary>
        private void HandleSerialErrors(uint errors)
        {
            ErrorReceived?.Invoke(this, new SerialPortErrorReceivedEventArgs((SerialError) errors));
        }

        /// <summary>
        /// Mirrors the Win32 COMSTAT, with its bit fields read as a single uint: bits 0, 1 and 2
        /// are the CTS, DSR and RLSD holds, which mean transmission is waiting on that signal.
        /// </summary>
        private struct COMSTAT
        {
            public uint Flags;
            public uint cbInQueue;
            public uint cbOutQueu;

            public bool CtsHold => (Flags & 0x1) != 0;

            public bool DsrHold => (Flags & 0x2) != 0;

            public bool RlsdHold => (Flags & 0x4) != 0;
        }

        /// <summary>
        /// Marshalled by field order, so these fields must stay in the Win32 COMMTIMEOUTS order.
        /// </summary>
        private struct COMMTIMEOUTS
        {
            public uint ReadIntervalTimeout;
            public uint ReadTotalTimeoutMultiplier;
            public uint ReadTotalTimeoutConstant;
            public uint WriteTotalTimeoutMultiplier;
            public uint WriteTotalTimeoutConstant;
        }

        /// <summary>
        /// Bits of the packed Win32 DCB flag word.
        /// </summary>
        [Flags]
        private enum DcbFlags : uint
        {
            Binary = 0x0001,
            Parity = 0x0002,
            OutCtsFlow = 0x0004,
            OutDsrFlow = 0x0008,
            DtrEnable = 0x0010,
            DtrHandshake = 0x0020,
            DsrSensitivity = 0x0040,
            TxContinueOnXoff = 0x0080,
            OutX = 0x0100,
            InX = 0x0200,
            ErrorChar = 0x0400,
            Null = 0x0800,
            RtsEnable = 0x1000,
            RtsHandshake = 0x2000,
            /// <summary>
            /// The RTS control is a two-bit field, so RtsToggle is the value 0x3000 spanning both
            /// RTS bits rather than a separate flag.
            /// </summary>
            RtsToggle = 0x3000,
            AbortOnError = 0x4000
        }

        /// <summary>
        /// Field-for-field layout of the Win32 DCB; SetCommState reads it back exactly as
        /// GetCommState filled it apart from the two changed fields.
        /// </summary>
        private struct DCB
        {
            public uint DCBlength;
            public uint BaudRate;
            [MarshalAs(UnmanagedType.U4)] public DcbFlags Flags;
            public ushort wReserved;
            public ushort XonLim;
            public ushort XoffLim;
            public byte ByteSize;
            public byte Parity;
            public byte StopBits;

            /// <summary>
            /// Marshalled as single bytes to match the one-byte character members of the native
            /// struct.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)] public char XonChar;

            [MarshalAs(UnmanagedType.U1)] public char XoffChar;

            [MarshalAs(UnmanagedType.U1)] public char ErrorChar;

            [MarshalAs(UnmanagedType.U1)] public char EofChar;

            [MarshalAs(UnmanagedType.U1)] public char EvtChar;

            public ushort wReserved1;
        }

        /// <summary>
        /// Win32 EV_ codes, used both as the SetCommMask filter and as the mask that WaitCommEvent
        /// reports.
        /// </summary>
        [Flags]
        private enum EventMask : uint
        {
            RxChar = 0x0001, // Any Character received 
            RxFlag = 0x0002, // Received certain character 
            TxEmpty = 0x0004, // Transmitt Queue Empty 
            CTS = 0x0008, // CTS changed state 
            DSR = 0x0010, // DSR changed state 
            RLSD = 0x0020, // RLSD changed state 
            Break = 0x0040, // BREAK received 
            Error = 0x0080, // Line status error occurred 
            Ring = 0x0100 // Ring signal detected 
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(
            string lpFileName,
            int dwDesiredAccess,
            int dwShareMode,
            IntPtr lpSecurityAttributes,
            int dwCreationDisposition,
            int dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(
            SafeFileHandle hFile,
            IntPtr lpBuffer,
            uint nNumberOfBytesToRead,
            IntPtr lpNumberOfBytesRead,
            ref OVERLAPPED lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(
            SafeFileHandle hFile,
            IntPtr lpBuffer,
            int nNumberOfBytesToWrite,
            IntPtr lpNumberOfBytesWritten,
            ref OVERLAPPED lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool EscapeCommFunction(
            SafeFileHandle hFile,
            uint dwFunc);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetCommTimeouts(
            SafeFileHandle hFile,
            out COMMTIMEOUTS lpCommTimeouts);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetCommTimeouts(
            SafeFileHandle hFile,
            ref COMMTIMEOUTS lpCommTimeouts);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetCommState(
            SafeFileHandle hFile,
            out DCB lpDCB);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetCommState(
            SafeFileHandle hFile,
            ref DCB lpDCB);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ClearCommError(
            SafeFileHandle hFile,
            out uint lpErrors,
            out COMSTAT lpStat);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetCommMask(
            SafeFileHandle hFile,
            EventMask dwEvtMask);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WaitCommEvent(
            SafeFileHandle hFile,
            IntPtr lpEvtMask,
            ref OVERLAPPED lpOverlapped);

        /// <summary>
        /// The handle array is marshalled as a native pointer array, with its length taken from
        /// nCount.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForMultipleObjectsEx(
            int nCount,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.SysInt, SizeParamIndex = 0)]
            IntPtr[] handles,
            [MarshalAs(UnmanagedType.Bool)] bool waitAll,
            uint dwMilliseconds,
            [MarshalAs(UnmanagedType.Bool)] bool bAlertable);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ResetEvent(SafeFileHandle hEvent);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetEvent(SafeFileHandle hEvent);

        #region Nested type: configure_port_params_t

        /// <summary>
        /// Input payload for IOCTL_HOST_CONFIGURE_PORT; Enable sends -1 as the index together with
        /// the port's GUID.
        /// </summary>
        private struct configure_port_params_t
        {
            public int com_index;
            public Guid port_guid;
        }

        #endregion

        #region IoControl codes.

        /// <summary>
        /// Each code combines the port host device type with a function number in the vendor range
        /// at or above 0x800, using buffered transfer and write access.
        /// </summary>
        private static readonly uint IOCTL_HOST_CONFIGURE_PORT = MakeControlCode(FILE_DEVICE_PORT_HOST,
            0x900, ControlCodeMethod.Buffered, ControlCodeAccess.Write);

        private static readonly uint IOCTL_HOST_ACTIVATE_PORT = MakeControlCode(FILE_DEVICE_PORT_HOST,
            0x902, ControlCodeMethod.Buffered, ControlCodeAccess.Write);

        private static readonly uint IOCTL_HOST_DEACTIVATE_PORT = MakeControlCode(FILE_DEVICE_PORT_HOST,
            0x903, ControlCodeMethod.Buffered, ControlCodeAccess.Write);

        /// <summary>
        /// Device type shared by all three host control codes.
        /// </summary>
        private const int FILE_DEVICE_PORT_HOST = 0x8CA2;

        #endregion
    }
}
