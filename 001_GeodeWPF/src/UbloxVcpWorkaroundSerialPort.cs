/*
 * Serial port for u-blox virtual COM ports that bypasses System.IO.Ports and works through a Win32
 * file handle. Enable opens the named port with OpenFile and starts a dedicated thread. That
 * thread loops blocking ReadFile calls into an unmanaged buffer and passes each non-empty chunk to
 * the callback. Disable stops that thread, then closes the handle. Writes are synchronous
 * WriteFile calls on the caller's thread. BaudRate is only stored, and CDHolding and BreakState
 * are never assigned, so they read false.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using LorroMex.IO.Ports;

namespace Geode.WPF
{
    internal class UbloxVcpWorkaroundSerialPort : ISerialPort
    {
        private Action<byte[]> _callback;

        /// <summary>
        /// Filled by OpenFile and thrown away; only the returned handle is kept.
        /// </summary>
        private struct OFSTRUCT
        {
            public byte cBytes;
            public byte fFixedDisk;
            public short nErrCode;
            public short nReserved1;
            public short nReserved2;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public char[] szPathName;
        }

        /// <summary>
        /// Set by Enable and used by writes and the read thread; it stays valid only until Disable
        /// closes it.
        /// </summary>
        private IntPtr _handle;

        private Thread _thread;
        private const int EV_RXCHAR = 1;
        private const uint OF_READWRITE = 2;

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern int OpenFile(string lpFileName, out OFSTRUCT lpReOpenBuff, uint uStyle);

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern bool CancelIoEx(IntPtr hFile, IntPtr lpOverlapped);

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(IntPtr hFile, IntPtr lpBuffer, int nNumberOfBytesToRead,
            out int lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(IntPtr hFile, IntPtr lpBuffer, int nNumberOfBytesToWrite,
            out int lpNumberOfBytesWritten, IntPtr lpOverlapped);

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern bool WaitCommEvent(IntPtr hFile, out int lpEventMask, IntPtr lpOverlapped);

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern bool SetCommMask(IntPtr hFile, int dwEvtMask);

        #region ISerialPort Members

        /// <summary>
        /// Serialises Enable and Disable only; Write and the read thread do not take it.
        /// </summary>
        private readonly object _stateLock = new object();

        public UbloxVcpWorkaroundSerialPort(string portName)
        {
            PortName = portName;
        }

        /// <summary>
        /// Closes only an open port, so disposing twice does not hit Disable's already-closed
        /// exception.
        /// </summary>
        public void Dispose()
        {
            if (IsOpen)
                Disable();
        }

        public event EventHandler<SerialPortErrorReceivedEventArgs> ErrorReceived;

        public event EventHandler<SerialPortPinChangedEventArgs> PinChanged;

        public event EventHandler<SerialPortChangedEventArgs> PortChanged;

        public System.IO.Stream BaseStream => throw new NotSupportedException();

        public string PortName { get; set; }

        public int BaudRate { get; set; }

        public bool IsOpen { get; private set; }

        public bool CDHolding { get; }

        public bool BreakState { get; }

        /// <summary>
        /// Throws if the port is not open. The read thread is stopped and joined before the handle
        /// is closed, so no read runs on a closed handle. Abort takes effect only once ReadFile
        /// returns to managed code, so the pending read is cancelled until the thread has ended.
        /// No PortChanged event is raised here.
        /// </summary>
        public void Disable()
        {
            lock (_stateLock)
            {
                if (!IsOpen)
                    throw new InvalidOperationException("Port is already closed.");

                _thread.Abort();
                while (!_thread.Join(100))
                    CancelIoEx(_handle, IntPtr.Zero);
                // Cleared only once the read thread has ended, so IsOpen never reads false while a
                // read still uses the handle.
                IsOpen = false;
                try
                {
                    // CloseHandle reports failure through its return value, which is not checked.
                    CloseHandle(_handle);
                }
                catch (Exception)
                {
                }
            }
        }

        public void Enable(Action<byte[]> callback)
        {
            lock (_stateLock)
            {
                if (IsOpen)
                    throw new InvalidOperationException("Port is already open.");

                // Stored before the thread starts, so the first read already sees the callback.
                _callback = callback;

                // OpenFile returns a 32-bit HFILE, HFILE_ERROR (-1) on failure.
                _handle = new IntPtr(OpenFile(PortName, out var _, OF_READWRITE));
                if (_handle == new IntPtr(-1))
                    throw new IOException("Failed to open port.");

                // The thread is started before IsOpen becomes true. PortChanged is raised only
                // after both.
                _thread = new Thread(ReadThread);
                _thread.Start();

                IsOpen = true;

                PortChanged?.Invoke(this,
                    new SerialPortChangedEventArgs(this, SerialPortChangedEventType.PortOpenChanged, false));
            }
        }

        public void WriteLine(string data)
        {
            Write(data + Environment.NewLine);
        }

        /// <summary>
        /// The bytes are copied to unmanaged memory, which is freed even when the write fails. A
        /// failure throws IOException without the Win32 code, and the count of bytes written is
        /// ignored.
        /// </summary>
        public void Write(byte[] data)
        {
            var p = Marshal.AllocHGlobal(data.Length);
            try
            {
                Marshal.Copy(data, 0, p, data.Length);
                if (!WriteFile(_handle, p, data.Length, out var _, IntPtr.Zero))
                    throw new IOException("Write failed.");
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }
        }

        /// <summary>
        /// UTF-8 encoded. WriteLine adds Environment.NewLine before calling this.
        /// </summary>
        public void Write(string text)
        {
            Write(Encoding.UTF8.GetBytes(text));
        }

        #endregion

        /// <summary>
        /// The loop ends only through an exception: a failed ReadFile, a read cancelled by
        /// CancelIoEx, the abort from Disable, or one thrown by the callback. All of these are
        /// swallowed, and the buffer is freed in finally. The callback runs on this thread, so a
        /// slow callback delays the next read.
        /// </summary>
        private void ReadThread()
        {
            var buffer = Marshal.AllocHGlobal(65536);
            try
            {
                while (true)
                {
                    if (ReadFile(_handle, buffer, 65536, out var len, IntPtr.Zero))
                    {
                        if (len > 0)
                        {
                            var buf = new byte[len];
                            Marshal.Copy(buffer, buf, 0, len);
                            _callback?.Invoke(buf);
                        }
                    }
                    else
                    {
                        ThrowWin32Error();
                    }

                    // The pause also follows reads that returned zero bytes.
                    Thread.Sleep(100);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Turns the last Win32 error into the matching .NET exception; a success code throws
        /// nothing, and the loop continues.
        /// </summary>
        private static void ThrowWin32Error()
        {
            Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }
    }
}
