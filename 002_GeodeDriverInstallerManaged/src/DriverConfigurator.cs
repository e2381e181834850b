/*
 * Each PerformDeviceIo call looks the device path up with SetupAPI, opens a plain handle, runs the
 * callback and closes the handle. The typed helpers allocate native memory with AllocHGlobal,
 * marshal structs through it and all lead to SendIoctl, which blocks in DeviceIoControl until the
 * driver completes. Every failure on this path, including a missing device, throws a
 * Win32Exception rather than returning a flag. The device-info and property declarations below are
 * visible to other code for enumerating devices and reading their properties.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace GeodeDriverInstallerManaged
{
    /// <summary>
    /// Talks to a driver through its device interface: finds the interface by GUID with SetupAPI,
    /// opens it with CreateFile and sends control codes with DeviceIoControl, marshalling the
    /// structs in and out.
    /// </summary>
    public abstract class DriverConfigurator
    {
        /// <summary>
        /// Only the buffered transfer method is defined; its value 0 fills the low two bits of the
        /// control code.
        /// </summary>
        public enum ControlCodeMethod
        {
            Buffered = 0
        }

        /// <summary>
        /// These values go into bits 14 and 15 of the control code; combined read and write access
        /// needs a cast of 3.
        /// </summary>
        public enum ControlCodeAccess
        {
            Read = 1,
            Write = 2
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
        /// Internal, so other code in the assembly can compare SetupDiGetClassDevs results with it.
        /// </summary>
        internal static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        private readonly Guid _interfaceGuid;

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
            // Example: deviceType 0x22, function 0x801, Buffered, Write gives 0x220000 | 0x8000 |
            // 0x2004 | 0 = 0x22A004. The inputs are not masked, so each must fit its field.
            return (uint) ((deviceType << 16) | ((int) access << 14) | (function << 2) | (int) method);
        }

        /// <summary>
        /// Opens the device for the duration of one call and closes it afterwards.
        /// </summary>
        protected T PerformDeviceIo<T>(Func<SafeFileHandle, T> io)
        {
            // The using closes the handle even when io throws, so the callback must not keep it.
            using (var handle = OpenDevice())
            {
                return io(handle);
            }
        }

        protected void PerformDeviceIo(Action<SafeFileHandle> io)
        {
            using (var handle = OpenDevice())
            {
                io(handle);
            }
        }

        /// <summary>
        /// Sends a control code with raw buffers and returns the number of bytes the driver wrote.
        /// </summary>
        protected static int SendIoctl(SafeFileHandle handle, uint code, IntPtr input, int inputSize, IntPtr output, int outputSize)
        {
            // A null OVERLAPPED on a handle opened without the overlapped flag makes
            // DeviceIoControl block until the driver finishes, so returned is final on success.
            if (!DeviceIoControl(handle, code, input, inputSize, output, outputSize, out int returned, IntPtr.Zero))
            {
                // The error is read before any other call; the message shows the code in hex, for
                // example 0x0022A004.
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"DeviceIoControl 0x{code:X8} failed.");
            }

            return returned;
        }

        protected static TOut SendIoctl<TIn, TOut>(SafeFileHandle handle, uint code, TIn input)
        {
            // The marshalled sizes are read once and reused for the allocation, the copy and the
            // call.
            var inputSize = Marshal.SizeOf<TIn>();
            var outputSize = Marshal.SizeOf<TOut>();
            var inputBuffer = Marshal.AllocHGlobal(inputSize);
            var outputBuffer = Marshal.AllocHGlobal(outputSize);

            // The finally frees both buffers whether marshalling or the call throws.
            try
            {
                // fDeleteOld is false because freshly allocated memory holds no earlier structure.
                Marshal.StructureToPtr(input, inputBuffer, false);
                SendIoctl(handle, code, inputBuffer, inputSize, outputBuffer, outputSize);
                // Read before the finally frees the buffer; the bytes-written count is not
                // compared with the struct size.
                return Marshal.PtrToStructure<TOut>(outputBuffer);
            }
            finally
            {
                Marshal.FreeHGlobal(inputBuffer);
                Marshal.FreeHGlobal(outputBuffer);
            }
        }

        protected static void SendInputIoctl<TIn>(SafeFileHandle handle, uint code, TIn input)
        {
            var inputSize = Marshal.SizeOf<TIn>();
            var inputBuffer = Marshal.AllocHGlobal(inputSize);

            try
            {
                Marshal.StructureToPtr(input, inputBuffer, false);
                // Output is null with size 0, so the driver receives data and returns none.
                SendIoctl(handle, code, inputBuffer, inputSize, IntPtr.Zero, 0);
            }
            finally
            {
                Marshal.FreeHGlobal(inputBuffer);
            }
        }

        protected static TOut SendOutputIoctl<TOut>(SafeFileHandle handle, uint code)
        {
            var outputSize = Marshal.SizeOf<TOut>();
            var outputBuffer = Marshal.AllocHGlobal(outputSize);

            try
            {
                // Input is null with size 0, and TOut is built only from what the driver writes.
                SendIoctl(handle, code, IntPtr.Zero, 0, outputBuffer, outputSize);
                return Marshal.PtrToStructure<TOut>(outputBuffer);
            }
            finally
            {
                Marshal.FreeHGlobal(outputBuffer);
            }
        }

        private SafeFileHandle OpenDevice()
        {
            // Flags 0 opens a plain, non-overlapped handle, matching SendIoctl's null OVERLAPPED;
            // the path is looked up afresh on every open.
            var handle = CreateFile(GetDevicePath(), GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Failed to open the driver's device interface.");
            }

            return handle;
        }

        /// <summary>
        /// Returns the path of the first present device exposing the interface.
        /// </summary>
        private string GetDevicePath()
        {
            var interfaceGuid = _interfaceGuid;
            var set = SetupDiGetClassDevs(ref interfaceGuid, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            // Failure to build the device set throws with the system's error code instead of
            // returning null.
            if (set == INVALID_HANDLE_VALUE)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "SetupDiGetClassDevs failed.");
            }

            try
            {
                var interfaceData = new SP_DEVICE_INTERFACE_DATA();
                // cbSize must equal the marshalled size of SP_DEVICE_INTERFACE_DATA before
                // SetupAPI will fill it.
                interfaceData.cbSize = (uint) Marshal.SizeOf<SP_DEVICE_INTERFACE_DATA>();
                // Only the first matching interface, at index 0, is used; when there is none, the
                // call fails and the thrown message names the GUID.
                if (!SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref interfaceGuid, 0, ref interfaceData))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), $"No device has the interface {_interfaceGuid}.");
                }

                // The first call only reports the size the detail needs.
                SetupDiGetDeviceInterfaceDetail(set, ref interfaceData, IntPtr.Zero, 0, out int size, IntPtr.Zero);
                // The first call's failure is expected and not checked; size then covers the fixed
                // part, the path and its terminator.
                var detail = Marshal.AllocHGlobal(size);

                try
                {
                    // cbSize is the size of the fixed part of SP_DEVICE_INTERFACE_DETAIL_DATA_W.
                    Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                    // The required-size value is discarded because the buffer already has the size
                    // the first call reported.
                    if (!SetupDiGetDeviceInterfaceDetail(set, ref interfaceData, detail, size, out _, IntPtr.Zero))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "SetupDiGetDeviceInterfaceDetail failed.");
                    }

                    // The path begins after the 4-byte cbSize; PtrToStringUni copies it into a
                    // managed string before the finally frees the buffer.
                    return Marshal.PtrToStringUni(detail + 4);
                }
                finally
                {
                    Marshal.FreeHGlobal(detail);
                }
            }
            finally
            {
                // Destroys the device info set on every exit, including each throw above.
                SetupDiDestroyDeviceInfoList(set);
            }
        }

        /// <summary>
        /// Layout of the Win32 SP_DEVINFO_DATA; cbSize must be set to its marshalled size before
        /// SetupDiEnumDeviceInfo will fill it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVICE_INTERFACE_DATA
        {
            public uint cbSize;
            public Guid InterfaceClassGuid;
            public uint Flags;
            public IntPtr Reserved;
        }

        /// <summary>
        /// A device property key, made of a format GUID and a property id, passed by ref to
        /// SetupDiGetDeviceProperty.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DEVPROPKEY
        {
            public Guid fmtid;
            public uint pid;
        }

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, string enumerator, IntPtr hwndParent, uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

        /// <summary>
        /// Like the interface detail call, both property queries report requiredSize when the
        /// buffer is too small, so a caller can ask for the size first and then fetch.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, uint property,
            out uint propertyRegDataType, IntPtr propertyBuffer, int propertyBufferSize, out int requiredSize);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDevicePropertyW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, ref DEVPROPKEY propertyKey,
            out uint propertyType, IntPtr propertyBuffer, int propertyBufferSize, out int requiredSize, uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid interfaceClassGuid,
            uint memberIndex, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
            IntPtr deviceInterfaceDetailData, int deviceInterfaceDetailDataSize, out int requiredSize, IntPtr deviceInfoData);

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
            uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        /// <summary>
        /// The OVERLAPPED parameter is an IntPtr so SendIoctl can pass IntPtr.Zero for a blocking
        /// call.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint ioControlCode, IntPtr inBuffer, int inBufferSize,
            IntPtr outBuffer, int outBufferSize, out int bytesReturned, IntPtr overlapped);
    }
}
