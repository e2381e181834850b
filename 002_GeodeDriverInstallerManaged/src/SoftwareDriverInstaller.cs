/*
 * Creates root-enumerated software devices, installs their drivers and removes them, using
 * SetupAPI and newdev native calls, and finds existing devices by device class and hardware id.
 * InstallDevice reads the class from the INF and builds and registers one device inside a
 * short-lived device info set. It then hands that set and element to a caller's callback, such as
 * SetGuidProperty, releases the set and calls UpdateDriver. Lookup, removal and the GUID-property
 * match all run through ForEachDevice, which enumerates the present devices of a class and gathers
 * the matches before acting on them. Failures of the creating, installing and removing calls are
 * raised as Win32Exception carrying the last Win32 error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using static GeodeDriverInstallerManaged.DriverConfigurator;

namespace GeodeDriverInstallerManaged
{
    /// <summary>
    /// Installs, updates and removes root-enumerated software devices through SetupAPI and
    /// newdev, finding them by device class and hardware id.
    /// </summary>
    public static class SoftwareDriverInstaller
    {
        /// <summary>
        /// Limits SetupDiGetClassDevs to devices present in the system, so a device that is
        /// installed but not present is never matched or removed.
        /// </summary>
        private const uint DIGCF_PRESENT = 0x02;
        /// <summary>
        /// With this flag SetupDiCreateDeviceInfo treats the given name as a base and generates a
        /// unique root instance id from it, so repeated installs create separate devices instead of
        /// clashing on a name.
        /// </summary>
        private const uint DICD_GENERATE_ID = 0x01;
        /// <summary>
        /// Class installer function code that turns a device element created in memory into a
        /// registered device node.
        /// </summary>
        private const uint DIF_REGISTERDEVICE = 0x19;
        private const uint SPDRP_HARDWAREID = 1;
        /// <summary>
        /// Makes UpdateDriverForPlugAndPlayDevices install the INF's driver even when the device
        /// already has a driver it ranks as a better match.
        /// </summary>
        private const uint INSTALLFLAG_FORCE = 0x01;
        private const uint DEVPROP_TYPE_GUID = 0x0D;
        /// <summary>
        /// Win32 ERROR_NOT_FOUND, which SetupDiGetDeviceProperty sets when the device holds no
        /// value for the requested key.
        /// </summary>
        private const int ERROR_NOT_FOUND = 1168;
        /// <summary>
        /// Size in characters of the class-name buffer. A class name that does not fit makes
        /// SetupDiGetINFClass fail, and InstallDevice throws.
        /// </summary>
        private const int MaxClassNameLength = 32;

        /// <summary>
        /// Reports whether at least one present device of the class lists the hardware id. The
        /// callback only sets a flag, so the number of matches makes no difference.
        /// </summary>
        public static bool IsHardwareIdInstalled(Guid deviceClass, string hardwareId, ILogger logger)
        {
            bool installed = false;
            ForEachDevice(deviceClass, hardwareId, (set, devInfo) => installed = true);
            logger.Debug($"Hardware id {hardwareId} installed: {installed}.");
            return installed;
        }

        /// <summary>
        /// Creates a root-enumerated device with the class named by the INF, registers it, runs the
        /// callback on it (so properties are in place before the driver starts) and installs the
        /// INF's driver on it.
        /// </summary>
        public static void InstallDevice(string hardwareId, string infPath, ILogger logger, Action<IntPtr, SP_DEVINFO_DATA> afterRegister)
        {
            var className = new StringBuilder(MaxClassNameLength);
            // Reads the class GUID and the class name from the INF. Both decide which class the
            // new device joins.
            if (!SetupDiGetINFClass(infPath, out Guid classGuid, className, MaxClassNameLength, out _))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Failed to read the class of {infPath}.");
            }

            // Creates an empty set bound to that class. It holds the one device element created
            // below and is destroyed in the finally block whatever step fails.
            var set = SetupDiCreateDeviceInfoList(ref classGuid, IntPtr.Zero);
            if (set == INVALID_HANDLE_VALUE)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "SetupDiCreateDeviceInfoList failed.");
            }

            try
            {
                var devInfo = new SP_DEVINFO_DATA();
                devInfo.cbSize = (uint) Marshal.SizeOf<SP_DEVINFO_DATA>();
                // Passes the class name as the base device name, and DICD_GENERATE_ID derives the
                // instance id from it.
                if (!SetupDiCreateDeviceInfo(set, className.ToString(), ref classGuid, null, IntPtr.Zero, DICD_GENERATE_ID, ref devInfo))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "SetupDiCreateDeviceInfo failed.");
                }

                // REG_MULTI_SZ: the id, its terminator and the list terminator.
                byte[] hardwareIds = Encoding.Unicode.GetBytes(hardwareId + "\0\0");
                // Sets the id before registration, because UpdateDriver later finds the device
                // only by this id. Example: ROOT\ABC is 8 characters; the two NULs make 10
                // characters, which is 20 bytes.
                if (!SetupDiSetDeviceRegistryProperty(set, ref devInfo, SPDRP_HARDWAREID, hardwareIds, hardwareIds.Length))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "SetupDiSetDeviceRegistryProperty failed.");
                }

                // Before this call the device exists only in the set. After it, the device is
                // registered and remains even if a later step throws.
                if (!SetupDiCallClassInstaller(DIF_REGISTERDEVICE, set, ref devInfo))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), $"Failed to register a device for {hardwareId}.");
                }

                logger.Info($"Registered device {hardwareId} in class {className}.");

                // Runs the callback while the set is still open, so it can write properties with
                // SetGuidProperty. It must not keep set or devInfo, because both are invalid after
                // the finally block.
                afterRegister?.Invoke(set, devInfo);
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(set);
            }

            // Installs by hardware id after the set is released, so every device carrying the id
            // gets the driver, not only the one just registered.
            UpdateDriver(hardwareId, infPath, logger);
        }

        /// <summary>
        /// Installs the INF's driver on every device with the hardware id.
        /// </summary>
        public static void UpdateDriver(string hardwareId, string infPath, ILogger logger)
        {
            // Passes no parent window. rebootRequired is only logged here, and no restart prompt
            // is shown, unlike in RemoveDevice.
            if (!UpdateDriverForPlugAndPlayDevices(IntPtr.Zero, hardwareId, infPath, INSTALLFLAG_FORCE, out bool rebootRequired))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Failed to install {infPath} for {hardwareId}.");
            }

            logger.Info($"Installed driver {infPath} for {hardwareId}{(rebootRequired ? "; a restart is required" : "")}.");
        }

        /// <summary>
        /// Removes every device of the class with the hardware id; a removal that needs a restart
        /// prompts for it unless suppressRestart is set.
        /// </summary>
        public static void UninstallDevice(Guid deviceClass, string hardwareId, ILogger logger, bool suppressRestart)
        {
            // Removes each matching device in turn, each with its own restart check. An exception
            // stops the walk, and devices already removed stay removed.
            ForEachDevice(deviceClass, hardwareId, (set, devInfo) => RemoveDevice(set, devInfo, hardwareId, logger, suppressRestart));
        }

        /// <summary>
        /// Takes first the same two arguments the InstallDevice callback receives, so it can run
        /// there while the set is open. The value is written as the 16 bytes of a GUID under the
        /// key built from propertyGuid and propertyId.
        /// </summary>
        public static void SetGuidProperty(IntPtr set, SP_DEVINFO_DATA devInfo, Guid propertyGuid, uint propertyId, Guid value, ILogger logger)
        {
            var key = new DEVPROPKEY { fmtid = propertyGuid, pid = propertyId };
            if (!SetupDiSetDeviceProperty(set, ref devInfo, ref key, DEVPROP_TYPE_GUID, ref value, Marshal.SizeOf<Guid>(), 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "SetupDiSetDeviceProperty failed.");
            }

            logger.Info($"Set property {propertyGuid} {propertyId} to {value}.");
        }

        /// <summary>
        /// Removes the devices with the hardware id whose GUID property holds the value, and tells
        /// whether there was one.
        /// </summary>
        public static bool RemoveDeviceMatchingGuidProperty(Guid deviceClass, string hardwareId, Guid propertyGuid, uint propertyId, Guid value, ILogger logger)
        {
            bool removed = false;
            var key = new DEVPROPKEY { fmtid = propertyGuid, pid = propertyId };
            // Allocates one 16-byte unmanaged buffer that is reused for every device's property
            // read and freed only after the walk ends.
            var buffer = Marshal.AllocHGlobal(Marshal.SizeOf<Guid>());

            try
            {
                ForEachDevice(deviceClass, hardwareId, (set, devInfo) =>
                {
                    // Reads exactly one GUID's worth of data and discards the property type and
                    // required-size outputs.
                    if (!SetupDiGetDeviceProperty(set, ref devInfo, ref key, out _, buffer, Marshal.SizeOf<Guid>(), out _, 0))
                    {
                        int error = Marshal.GetLastWin32Error();
                        // Skips a device that lacks the property. Any other read error throws and
                        // stops the remaining devices from being checked.
                        if (error == ERROR_NOT_FOUND)
                        {
                            return;
                        }

                        throw new Win32Exception(error, "SetupDiGetDeviceProperty failed.");
                    }

                    // Example: if SetGuidProperty stored G on a device at install time, passing G
                    // as value matches and removes only the devices that carry G.
                    if (Marshal.PtrToStructure<Guid>(buffer) == value)
                    {
                        // Always suppresses the restart prompt here, so a needed restart shows up
                        // only in the log.
                        RemoveDevice(set, devInfo, hardwareId, logger, true);
                        removed = true;
                    }
                });
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            // Returns false when no device matched, including when no present device of the class
            // carries the id.
            return removed;
        }

        private static void RemoveDevice(IntPtr set, SP_DEVINFO_DATA devInfo, string hardwareId, ILogger logger, bool suppressRestart)
        {
            // Passes flags 0 and no parent window. The restart need is reported for each device
            // separately.
            if (!DiUninstallDevice(IntPtr.Zero, set, ref devInfo, 0, out bool rebootRequired))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Failed to remove device {hardwareId}.");
            }

            logger.Info($"Removed device {hardwareId}{(rebootRequired ? "; a restart is required" : "")}.");

            // Prompts only when Windows reports that a restart is needed and the caller has not
            // suppressed it.
            if (rebootRequired && !suppressRestart)
            {
                // Passes a null file queue and owner with scanOnly false, which asks the user
                // about restarting directly.
                SetupPromptReboot(IntPtr.Zero, IntPtr.Zero, false);
            }
        }

        /// <summary>
        /// Runs the action on each device of the class whose hardware ids include the given one,
        /// compared without case as Windows does. Devices are collected first so the action may
        /// remove them.
        /// </summary>
        private static void ForEachDevice(Guid deviceClass, string hardwareId, Action<IntPtr, SP_DEVINFO_DATA> action)
        {
            // Gives room for 512 UTF-16 characters for one device's whole hardware id list.
            const int bufferSize = 1024;

            // Passes no enumerator filter and no parent window. Without DIGCF_ALLCLASSES, the
            // result stays limited to the given class.
            var set = SetupDiGetClassDevs(ref deviceClass, null, IntPtr.Zero, DIGCF_PRESENT);
            if (set == INVALID_HANDLE_VALUE)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "SetupDiGetClassDevs failed.");
            }

            // Reuses this buffer for every device. Each read overwrites it, and size tells how
            // many bytes are valid.
            var buffer = Marshal.AllocHGlobal(bufferSize);

            try
            {
                // Gathers matches while enumerating and acts on them only after enumeration ends.
                var matches = new List<SP_DEVINFO_DATA>();
                var devInfo = new SP_DEVINFO_DATA();
                // Sets cbSize before the first call, because SetupDiEnumDeviceInfo rejects the
                // structure otherwise.
                devInfo.cbSize = (uint) Marshal.SizeOf<SP_DEVINFO_DATA>();

                // Counts from index 0 until SetupDiEnumDeviceInfo returns false past the last
                // device. An empty class runs no iterations and no actions.
                for (uint i = 0; SetupDiEnumDeviceInfo(set, i, ref devInfo); ++i)
                {
                    // A device without hardware ids cannot match.
                    if (!SetupDiGetDeviceRegistryProperty(set, ref devInfo, SPDRP_HARDWAREID, out _, buffer, bufferSize, out int size))
                    {
                        // Skips the device on any failed read, instead of throwing.
                        continue;
                    }

                    // Halves size because it counts bytes and each UTF-16 character is 2 bytes.
                    // The NUL separators become empty entries, which are dropped. Example:
                    // ROOT\ABC followed by two NULs is 20 bytes, so 10 characters, which gives one
                    // id.
                    var ids = Marshal.PtrToStringUni(buffer, size / 2).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                    // Compares whole ids and ignores case, so root\abc matches ROOT\ABC but
                    // ROOT\AB does not.
                    if (ids.Any(id => id.Equals(hardwareId, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        matches.Add(devInfo);
                    }
                }

                foreach (var match in matches)
                {
                    // Keeps the set open until every action returns. An action that throws skips
                    // the rest, but cleanup below still runs.
                    action(set, match);
                }
            }
            finally
            {
                // Frees the buffer first and then destroys the set whose elements the actions
                // used.
                Marshal.FreeHGlobal(buffer);
                SetupDiDestroyDeviceInfoList(set);
            }
        }

        /// <summary>
        /// Every import here sets SetLastError, which the Win32Exception throws rely on through
        /// Marshal.GetLastWin32Error. The W entry points match the CharSet.Unicode strings.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetINFClassW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetINFClass(string infName, out Guid classGuid, StringBuilder className, int classNameSize, out int requiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiCreateDeviceInfoList(ref Guid classGuid, IntPtr hwndParent);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiCreateDeviceInfoW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiCreateDeviceInfo(IntPtr deviceInfoSet, string deviceName, ref Guid classGuid, string deviceDescription,
            IntPtr hwndParent, uint creationFlags, ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiSetDeviceRegistryPropertyW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiSetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, uint property,
            byte[] propertyBuffer, int propertyBufferSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiCallClassInstaller(uint installFunction, IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiSetDevicePropertyW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiSetDeviceProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, ref DEVPROPKEY propertyKey,
            uint propertyType, ref Guid propertyBuffer, int propertyBufferSize, uint flags);

        [DllImport("setupapi.dll", EntryPoint = "SetupPromptReboot", SetLastError = true)]
        private static extern int SetupPromptReboot(IntPtr fileQueue, IntPtr owner, bool scanOnly);

        /// <summary>
        /// Comes from newdev.dll rather than setupapi.dll, as DiUninstallDevice does.
        /// </summary>
        [DllImport("newdev.dll", EntryPoint = "UpdateDriverForPlugAndPlayDevicesW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool UpdateDriverForPlugAndPlayDevices(IntPtr hwndParent, string hardwareId, string fullInfPath, uint installFlags,
            out bool rebootRequired);

        [DllImport("newdev.dll", SetLastError = true)]
        private static extern bool DiUninstallDevice(IntPtr hwndParent, IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, uint flags,
            out bool needReboot);
    }
}
