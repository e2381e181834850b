/*
 * Derived configurators reach the driver through two handle styles. PerformDeviceIo opens a fresh
 * non-overlapped handle around one callback. GetHandle keeps one overlapped handle under a lock
 * until ReleaseHandle or Dispose. Both ways of opening re-run the SetupAPI lookup, so a missing
 * device surfaces as a Win32Exception when the handle is opened. The typed helpers copy structs
 * into native buffers and all lead to one private SendIoctl, which waits on an event for
 * completion and cancels on timeout.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using LorroMex.Logging;
using Microsoft.Win32.SafeHandles;

namespace Geode.WPF
{
    /// <summary>
    /// Talks to a driver through its device interface: finds the interface by GUID with SetupAPI,
    /// opens it with CreateFile and sends control codes with DeviceIoControl, marshalling the
    /// structs in and out. Every control code is sent overlapped and waited for, so the same calls
    /// serve the overlapped handle of GetHandle and the plain one each PerformDeviceIo opens.
    /// </summary>
    public abstract class DriverConfigurator : IDisposable
    {
        /// <summary>
        /// Only the buffered transfer method is defined; its value 0 lands in the low two bits of
        /// the control code.
        /// </summary>
        public enum ControlCodeMethod
        {
            Buffered = 0,
        }

        /// <summary>
        /// These values go into bits 14 and 15 of the control code; read and write together need
        /// (ControlCodeAccess)3, since no member combines them.
        /// </summary>
        public enum ControlCodeAccess
        {
            Read = 1,
            Write = 2,
        }

        /// <summary>
        /// Mirrors the Win32 OVERLAPPED layout field for field; SendIoctl sets only hEvent and
        /// leaves every other field zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct OVERLAPPED
        {
            public IntPtr Internal;
            public IntPtr InternalHigh;
            public int Offset;
            public int OffsetHigh;
            public IntPtr hEvent;
        }

        /// <summary>
        /// These equal the Win32 header constants and are passed to the native calls unchanged.
        /// </summary>
        private const uint DIGCF_PRESENT = 0x02;
        private const uint DIGCF_DEVICEINTERFACE = 0x10;
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint OPEN_EXISTING = 3;
        /// <summary>
        /// Same bits as GENERIC_WRITE, but it goes in CreateFile's flags argument, not the access
        /// mask, so the two never meet.
        /// </summary>
        private const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        private const int ERROR_IO_PENDING = 997;
        /// <summary>
        /// WaitForSingleObject's result when the wait ran out; SendIoctl treats any other result as
        /// completion.
        /// </summary>
        private const uint WAIT_TIMEOUT = 0x102;

        /// <summary>
        /// SetupDiGetClassDevs reports failure with this all-ones handle rather than with zero.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        private readonly Guid _interfaceGuid;
        /// <summary>
        /// Guards _handle so two concurrent GetHandle calls cannot both open a handle, and
        /// ReleaseHandle cannot dispose it while another call swaps it.
        /// </summary>
        private readonly object _handleLock = new object();
        /// <summary>
        /// The cached overlapped handle: null until the first GetHandle, and null again after
        /// ReleaseHandle.
        /// </summary>
        private SafeFileHandle _handle;

        protected DriverConfigurator(Guid interfaceGuid, ILogger logger)
        {
            _interfaceGuid = interfaceGuid;
            Logger = logger;
        }

        protected ILogger Logger { get; }

        /// <summary>
        /// Builds a control code the way the CTL_CODE macro does.
        /// </summary>
        public static uint MakeControlCode(int deviceType, int function, ControlCodeMethod method, ControlCodeAccess access)
        {
            // Example: deviceType 0x22, function 0x800, Buffered, Read gives 0x220000 | 0x4000 |
            // 0x2000 | 0 = 0x226000. Inputs are not masked, so a function above 0xFFF spills into
            // the access bits.
            return (uint)((deviceType << 16) | ((int)access << 14) | (function << 2) | (int)method);
        }

        /// <summary>
        /// True when a present device exposes the driver's interface.
        /// </summary>
        public bool IsPresent()
        {
            // False when the device set cannot be built or has no matching interface; a failing
            // detail query still throws.
            return FindDevicePath() != null;
        }

        /// <summary>
        /// The path of the first present device that exposes the interface, which the location
        /// driver opens to read from the virtual port host.
        /// </summary>
        public string GetInstancePathByInterface()
        {
            // When the lookup finds nothing, this throws a Win32Exception with code 1168 and the
            // GUID in its message, so OpenDevice fails before it tries CreateFile.
            return FindDevicePath() ?? throw new Win32Exception(1168, $"No device has the interface {_interfaceGuid}.");
        }

        /// <summary>
        /// Opens the device for the one call and closes it afterwards.
        /// </summary>
        protected T PerformDeviceIo<T>(Func<SafeFileHandle, T> io)
        {
            // Flags 0 opens a non-overlapped handle. The using disposes it even when io throws, so
            // the callback must not keep the handle past its return.
            using (var handle = OpenDevice(0))
            {
                return io(handle);
            }
        }

        protected void PerformDeviceIo(Action<SafeFileHandle> io)
        {
            using (var handle = OpenDevice(0))
            {
                io(handle);
            }
        }

        /// <summary>
        /// The handle kept open for overlapped I/O until ReleaseHandle.
        /// </summary>
        protected SafeFileHandle GetHandle()
        {
            // All callers share the one cached instance, so disposing it affects every holder.
            lock (_handleLock)
            {
                // Reopens when the handle was never opened, was released, or was closed by a
                // caller's Dispose.
                if (_handle == null || _handle.IsClosed)
                    _handle = OpenDevice(FILE_FLAG_OVERLAPPED);
                return _handle;
            }
        }

        protected void ReleaseHandle()
        {
            lock (_handleLock)
            {
                // The null-conditional makes a second call, or a call before any GetHandle, do
                // nothing; any copy a caller still holds is now closed.
                _handle?.Dispose();
                _handle = null;
            }
        }

        /// <summary>
        /// Sends a control code with raw buffers and returns the number of bytes the driver wrote.
        /// </summary>
        protected static int SendIoctl(SafeFileHandle handle, uint code, IntPtr input, int inputSize, IntPtr output, int outputSize)
        {
            // Timeout.Infinite (-1) makes the wait unbounded, so this overload never throws
            // TimeoutException.
            return SendIoctl(handle, code, input, inputSize, output, outputSize, Timeout.Infinite);
        }

        /// <summary>
        /// Sends a control code without buffers; throws TimeoutException when the driver has not
        /// completed it within the timeout.
        /// </summary>
        protected static void SendIoctl(SafeFileHandle handle, uint code, int timeoutMs)
        {
            // Both buffers are null with size 0, for control codes that carry no data either way.
            SendIoctl(handle, code, IntPtr.Zero, 0, IntPtr.Zero, 0, timeoutMs);
        }

        protected static TOut SendIoctl<TIn, TOut>(SafeFileHandle handle, uint code, TIn input)
        {
            // Each buffer is sized from the marshalled layout of its type, which can differ from
            // the managed size; both are disposed after the result has been copied out.
            using (var inputBuffer = new NativeBuffer(Marshal.SizeOf<TIn>()))
            using (var outputBuffer = new NativeBuffer(Marshal.SizeOf<TOut>()))
            {
                // fDeleteOld is false because the buffer is fresh and holds no earlier structure
                // to free.
                Marshal.StructureToPtr(input, inputBuffer.Handle, false);
                SendIoctl(handle, code, inputBuffer.Handle, Marshal.SizeOf<TIn>(), outputBuffer.Handle, Marshal.SizeOf<TOut>());
                // The count of bytes written is dropped; TOut is read from the whole buffer.
                return Marshal.PtrToStructure<TOut>(outputBuffer.Handle);
            }
        }

        protected static void SendInputIoctl<TIn>(SafeFileHandle handle, uint code, TIn input)
        {
            using (var inputBuffer = new NativeBuffer(Marshal.SizeOf<TIn>()))
            {
                Marshal.StructureToPtr(input, inputBuffer.Handle, false);
                // Output is null with size 0, so the driver receives data and returns none.
                SendIoctl(handle, code, inputBuffer.Handle, Marshal.SizeOf<TIn>(), IntPtr.Zero, 0);
            }
        }

        protected static TOut SendOutputIoctl<TOut>(SafeFileHandle handle, uint code)
        {
            using (var outputBuffer = new NativeBuffer(Marshal.SizeOf<TOut>()))
            {
                SendIoctl(handle, code, IntPtr.Zero, 0, outputBuffer.Handle, Marshal.SizeOf<TOut>());
                return Marshal.PtrToStructure<TOut>(outputBuffer.Handle);
            }
        }

        /// <summary>
        /// Throws the last Win32 error when a call failed, except ERROR_IO_PENDING, which only
        /// means an overlapped call has not completed yet.
        /// </summary>
        protected static void CheckError(bool ok)
        {
            if (ok) return;
            // Read straight after the failed call, before another P/Invoke can overwrite the
            // thread's last-error value.
            var error = Marshal.GetLastWin32Error();
            if (error != ERROR_IO_PENDING)
                throw new Win32Exception(error);
        }

        public virtual void Dispose()
        {
            // Only the cached overlapped handle needs releasing; handles from PerformDeviceIo are
            // closed by their own using.
            ReleaseHandle();
        }

        private static int SendIoctl(SafeFileHandle handle, uint code, IntPtr input, int inputSize, IntPtr output, int outputSize, int timeoutMs)
        {
            // The event is manual-reset and starts unsignalled, so once the driver completes it
            // stays set for both the wait and GetOverlappedResult. The SafeFileHandle wrapper lets
            // using close it.
            using (var completed = CreateEvent(IntPtr.Zero, true, false, null))
            {
                // The OVERLAPPED sits in this frame, and every path below waits for the request to
                // finish before leaving, so the driver never completes into a frame that is gone.
                var overlapped = new OVERLAPPED { hEvent = completed.DangerousGetHandle() };
                // A true result means the request completed at once, and returned already holds
                // the byte count.
                if (!DeviceIoControl(handle, code, input, inputSize, output, outputSize, out var returned, ref overlapped))
                {
                    var error = Marshal.GetLastWin32Error();
                    if (error != ERROR_IO_PENDING)
                        throw new Win32Exception(error, $"DeviceIoControl 0x{code:X8} failed.");
                    // Any result other than WAIT_TIMEOUT falls through to the GetOverlappedResult
                    // below, which waits again because its wait argument is true.
                    if (WaitForSingleObject(completed, timeoutMs) == WAIT_TIMEOUT)
                    {
                        CancelIoEx(handle, ref overlapped);
                        // Blocks until the cancelled request has finished, so the event and the
                        // caller's buffers are not released while the driver may still touch them.
                        // Its result is ignored because the timeout is thrown either way.
                        GetOverlappedResult(handle, ref overlapped, out _, true);
                        throw new TimeoutException($"DeviceIoControl 0x{code:X8} did not complete within {timeoutMs} ms.");
                    }

                    // Gives the final byte count, or turns the driver's failure status into a
                    // Win32 error.
                    if (!GetOverlappedResult(handle, ref overlapped, out returned, true))
                        throw new Win32Exception(Marshal.GetLastWin32Error(), $"DeviceIoControl 0x{code:X8} failed.");
                }

                return returned;
            }
        }

        private SafeFileHandle OpenDevice(uint flags)
        {
            // The path comes from a fresh lookup on each open, so a device that has gone away
            // fails here with the 1168 Win32Exception.
            var handle = CreateFile(GetInstancePathByInterface(), GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, flags, IntPtr.Zero);
            // CreateFile hands back an invalid SafeFileHandle rather than throwing, so the
            // system's last error is raised here.
            if (handle.IsInvalid)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Failed to open the driver's device interface.");
            return handle;
        }

        private string FindDevicePath()
        {
            var interfaceGuid = _interfaceGuid;
            // Copied to a local because the P/Invoke takes the GUID by ref and a readonly field
            // cannot be passed that way.
            var set = SetupDiGetClassDevs(ref interfaceGuid, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            // Failure to build the set counts as no device, so IsPresent can answer false.
            if (set == INVALID_HANDLE_VALUE)
                return null;

            try
            {
                var interfaceData = new SP_DEVICE_INTERFACE_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVICE_INTERFACE_DATA>() };
                // Index 0 takes the first matching interface only; an empty set ends here with
                // null.
                if (!SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref interfaceGuid, 0, ref interfaceData))
                    return null;

                // The first call only reports the size the detail needs.
                SetupDiGetDeviceInterfaceDetail(set, ref interfaceData, IntPtr.Zero, 0, out var size, IntPtr.Zero);
                // The size from the first call covers the fixed part plus the device path and its
                // terminator.
                using (var detail = new NativeBuffer(size))
                {
                    // cbSize is the size of the fixed part of SP_DEVICE_INTERFACE_DETAIL_DATA_W.
                    Marshal.WriteInt32(detail.Handle, IntPtr.Size == 8 ? 8 : 6);
                    // The required-size value is discarded because the buffer already has the size
                    // the first call asked for.
                    if (!SetupDiGetDeviceInterfaceDetail(set, ref interfaceData, detail.Handle, size, out _, IntPtr.Zero))
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "SetupDiGetDeviceInterfaceDetail failed.");
                    // The device path starts 4 bytes in, right after the DWORD cbSize, and is read
                    // up to its null terminator.
                    return Marshal.PtrToStringUni(detail.Handle + 4);
                }
            }
            finally
            {
                // Runs on every exit, including the null return and the throw, so the device info
                // set is destroyed each time.
                SetupDiDestroyDeviceInfoList(set);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVICE_INTERFACE_DATA
        {
            public uint cbSize;
            public Guid InterfaceClassGuid;
            public uint Flags;
            public IntPtr Reserved;
        }

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, string enumerator, IntPtr hwndParent, uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid interfaceClassGuid,
            uint memberIndex, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
            IntPtr deviceInterfaceDetailData, int deviceInterfaceDetailDataSize, out int requiredSize, IntPtr deviceInfoData);

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
            uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint ioControlCode, IntPtr inBuffer, int inBufferSize,
            IntPtr outBuffer, int outBufferSize, out int bytesReturned, ref OVERLAPPED overlapped);

        /// <summary>
        /// CreateEvent, GetOverlappedResult and CancelIoEx are protected, so derived classes can
        /// build their own overlapped requests.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateEventW", CharSet = CharSet.Unicode, SetLastError = true)]
        protected static extern SafeFileHandle CreateEvent(IntPtr eventAttributes, bool manualReset, bool initialState, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        protected static extern bool GetOverlappedResult(SafeFileHandle file, ref OVERLAPPED overlapped, out int bytesTransferred, bool wait);

        /// <summary>
        /// The event is passed as a SafeFileHandle, so the marshaller keeps the handle referenced
        /// for the whole wait.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(SafeFileHandle handle, int milliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        protected static extern bool CancelIoEx(SafeFileHandle file, ref OVERLAPPED overlapped);
    }
}
