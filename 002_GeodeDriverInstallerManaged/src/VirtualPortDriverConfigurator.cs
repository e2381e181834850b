/*
 * Reads and writes virtual serial port settings through a driver reached by a device interface,
 * and finds virtual ports through SetupAPI. Group and port settings go through the inherited
 * PerformDeviceIo, whose lambdas send buffered control codes with SendIoctl variants. Private
 * structs mirror the driver's input and output layouts and convert to and from the public
 * PortGroupConfig, PortGroupStatus and PortConfig classes. GetPortGuids instead enumerates the
 * ports setup class and reads a GUID property from devices whose hardware IDs include the virtual
 * port ID. GetAllGroupStatus takes two device calls in order: first the group count, then the
 * group list sized from it.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using static GeodeDriverInstallerManaged.DriverConfigurator;

namespace GeodeDriverInstallerManaged
{
    public class VirtualPortDriverConfigurator : DriverConfigurator
    {
        public static readonly Guid GeodeConnectPortGroupGuid = new Guid(0x69289f64, 0x09dd, 0x4066, 0x8d, 0x01, 0x99, 0xb1, 0x22, 0xbf, 0xc3, 0xa3);
        public static readonly Guid GeodeConnectPortGuid = new Guid(0x6fba4573, 0x829b, 0x41d3, 0xa6, 0xc6, 0xce, 0x5c, 0xb6, 0xcc, 0xb3, 0xb7);
        public static readonly Guid LocationDriverPortGuid = new Guid(0x52fd8015, 0xc25f, 0x4440, 0x9b, 0x58, 0x81, 0x76, 0x37, 0x57, 0xf1, 0x43);

        /// <summary>
        /// Compared case-insensitively against every entry in a device's hardware ID list in
        /// GetPortGuids.
        /// </summary>
        private const string VirtualPortHardwareId = @"Root\VirtualPort";
        /// <summary>
        /// Handed to the base constructor as the device interface that all control codes below are
        /// sent through.
        /// </summary>
        private static readonly Guid PortHostDeviceInterface = new Guid(0x5f6c66c5, 0xba8c, 0x4162, 0x8d, 0x04, 0x58, 0xe6, 0xf9, 0x1f, 0xa4, 0x92);
        /// <summary>
        /// Setup class whose devices GetPortGuids enumerates.
        /// </summary>
        private static readonly Guid PortsDeviceClass = new Guid(0x4d36e978, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);

        /// <summary>
        /// With PortGuidPropertyPid this forms the DEVPROPKEY read from each matching device to get
        /// its port GUID.
        /// </summary>
        private static readonly Guid PortGuidPropertyGuid = new Guid(0x168a8fe0, 0x2a1e, 0x426d, 0x8d, 0x9f, 0xbb, 0x18, 0x94, 0xcf, 0x8c, 0x31);
        private const int PortGuidPropertyPid = 2;

        /// <summary>
        /// SetupAPI registry property index that selects the device's multi-string hardware ID
        /// list.
        /// </summary>
        private const uint SPDRP_HARDWAREID = 1;

        private const int FILE_DEVICE_PORT_HOST = 0x00008C52;

        /// <summary>
        /// Each code combines the shared device type, a function number, buffered transfer and read
        /// access for queries or write access for the setters.
        /// </summary>
        private static readonly uint IOCTL_HOST_GET_PORT_STATUS = MakeControlCode(FILE_DEVICE_PORT_HOST, 0x800, ControlCodeMethod.Buffered, ControlCodeAccess.Read);
        private static readonly uint IOCTL_HOST_GET_GROUP_STATUS = MakeControlCode(FILE_DEVICE_PORT_HOST, 0x801, ControlCodeMethod.Buffered, ControlCodeAccess.Read);
        private static readonly uint IOCTL_HOST_GET_PORT_CONFIG = MakeControlCode(FILE_DEVICE_PORT_HOST, 0x802, ControlCodeMethod.Buffered, ControlCodeAccess.Read);
        private static readonly uint IOCTL_HOST_GET_GROUP_CONFIG = MakeControlCode(FILE_DEVICE_PORT_HOST, 0x803, ControlCodeMethod.Buffered, ControlCodeAccess.Read);
        private static readonly uint IOCTL_HOST_SET_PORT_CONFIG = MakeControlCode(FILE_DEVICE_PORT_HOST, 0x804, ControlCodeMethod.Buffered, ControlCodeAccess.Write);
        private static readonly uint IOCTL_HOST_SET_GROUP_CONFIG = MakeControlCode(FILE_DEVICE_PORT_HOST, 0x805, ControlCodeMethod.Buffered, ControlCodeAccess.Write);

        private static readonly uint IOCTL_HOST_GET_PORT_GROUP_COUNT = MakeControlCode(FILE_DEVICE_PORT_HOST, 0x808, ControlCodeMethod.Buffered, ControlCodeAccess.Read);
        private static readonly uint IOCTL_HOST_GET_ALL_PORT_GROUPS = MakeControlCode(FILE_DEVICE_PORT_HOST, 0x809, ControlCodeMethod.Buffered, ControlCodeAccess.Read);

        /// <summary>
        /// Default sequential layout marshals the bool as a 4-byte Win32 BOOL, so with the 16-byte
        /// Guid each entry takes 20 bytes; this size sets the entry stride in GetAllGroupStatus.
        /// </summary>
        private struct port_group_status_t
        {
            public bool active;
            public Guid group_guid;

            public PortGroupStatus ToManaged()
            {
                return new PortGroupStatus
                {
                    Active = active,
                    Group = group_guid
                };
            }
        }

        /// <summary>
        /// The fields take 4 + 8 + 200 = 212 bytes (the name is 100 UTF-16 characters because of
        /// CharSet.Unicode), and Size pads the layout to 724 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 724, CharSet = CharSet.Unicode)]
        private struct port_group_config_t
        {
            [MarshalAs(UnmanagedType.U4)]
            public source_mode_t source_mode;

            public com_source_params_t source_params;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
            public string name;

            public PortGroupConfig ToManaged()
            {
                return new PortGroupConfig
                {
                    BaudRate = source_params.baud_rate,
                    ComIndex = source_params.com_index,
                    Name = name
                };
            }

            /// <summary>
            /// Always sets COM mode; ToManaged in turn drops source_mode, so only baud rate, COM
            /// index and name cross between the managed and native forms.
            /// </summary>
            public static port_group_config_t FromManaged(PortGroupConfig config)
            {
                return new port_group_config_t
                {
                    source_mode = source_mode_t.COM,
                    source_params = new com_source_params_t
                    {
                        baud_rate = config.BaudRate,
                        com_index = config.ComIndex
                    },
                    name = config.Name
                };
            }
        }

        /// <summary>
        /// The bool is marshalled explicitly as a 4-byte BOOL, giving a 20-byte layout after the
        /// 16-byte group GUID.
        /// </summary>
        private struct port_config_t
        {
            public Guid port_group;
            [MarshalAs(UnmanagedType.Bool)]
            public bool writable;

            public PortConfig ToManaged()
            {
                return new PortConfig
                {
                    Group = port_group,
                    Writable = writable
                };
            }

            public static port_config_t FromManaged(PortConfig config)
            {
                return new port_config_t
                {
                    port_group = config.Group,
                    writable = config.Writable
                };
            }
        }

        /// <summary>
        /// Stored as a 4-byte unsigned value because of the U4 marshalling on source_mode.
        /// </summary>
        private enum source_mode_t
        {
            COM = 0,
            PIPE = 1,
            IOCTL = 2
        }

        private struct com_source_params_t
        {
            public int baud_rate;
            public int com_index;
        }

        /// <summary>
        /// Header of the group-list reply; the group entries follow directly after these 4 bytes.
        /// </summary>
        private struct get_all_port_group_status_t
        {
            public uint group_count;
        }

        private struct get_group_config_params_t
        {
            public Guid group_guid;
        }

        private struct get_group_status_params_t
        {
            public Guid group_guid;
        }

        private struct get_port_config_params_t
        {
            public Guid port_guid;
        }

        private struct get_port_status_params_t
        {
            public Guid port_guid;
        }

        private struct port_status_t
        {
            public bool active;
            public uint com_index;
            public Guid port_guid;
            public bool present;
        }

        /// <summary>
        /// Input for the group setter: the target group's GUID followed inline by the full
        /// fixed-size 724-byte configuration.
        /// </summary>
        private struct set_group_config_params_t
        {
            public Guid group_guid;
            public port_group_config_t config;
        }

        private struct set_port_config_params_t
        {
            public Guid port_guid;
            public port_config_t config;
        }

        public VirtualPortDriverConfigurator(ILogger logger) : base(PortHostDeviceInterface, logger)
        {
        }

        /// <summary>
        /// Sends the group GUID and receives one fixed-size port_group_config_t, which is then
        /// converted; the source mode is not returned to the caller.
        /// </summary>
        public PortGroupConfig GetGroupConfig(Guid group)
        {
            var inputParams = new get_group_config_params_t()
            {
                group_guid = group
            };

            var result = PerformDeviceIo<port_group_config_t>((h) =>
            {
                return SendIoctl<get_group_config_params_t, port_group_config_t>(
                    h, IOCTL_HOST_GET_GROUP_CONFIG, inputParams);
            });

            return result.ToManaged();
        }

        /// <summary>
        /// The count and the list come from two separate device calls, so the list reply's own
        /// header count decides how many entries are read.
        /// </summary>
        public PortGroupStatus[] GetAllGroupStatus()
        {
            var count = PerformDeviceIo(h => SendOutputIoctl<int>(h, IOCTL_HOST_GET_PORT_GROUP_COUNT));

            // Space for the 4-byte header plus count + 1 entries of 20 bytes; with a count of 2
            // this gives 4 + 20 * 3 = 64 bytes.
            var bufferSize = 4 + Marshal.SizeOf<port_group_status_t>() * (count + 1);
            var outBuffer = Marshal.AllocHGlobal(bufferSize);

            try
            {
                // This query has no input buffer; the driver writes the header and entries into
                // outBuffer.
                PerformDeviceIo(h => SendIoctl(h, IOCTL_HOST_GET_ALL_PORT_GROUPS, IntPtr.Zero, 0,
                    outBuffer, bufferSize));

                var reply = Marshal.PtrToStructure<get_all_port_group_status_t>(outBuffer);
                var groups = new port_group_status_t[reply.group_count];
                for (var i = 0; i < reply.group_count; ++i)
                {
                    // Entry i starts after the header at 4 + i * 20; entry 1, for example, starts
                    // at byte 24.
                    var ptr = outBuffer + 4 + i * Marshal.SizeOf<port_group_status_t>();
                    groups[i] = Marshal.PtrToStructure<port_group_status_t>(ptr);
                }

                return groups.Select(s => s.ToManaged()).ToArray();
            }
            finally
            {
                // Runs even when either device call or the parsing throws, so the unmanaged buffer
                // is released on every path.
                Marshal.FreeHGlobal(outBuffer);
            }
        }

        /// <summary>
        /// Same pattern as GetGroupConfig: the port GUID goes in and a port_config_t comes back and
        /// is converted.
        /// </summary>
        public PortConfig GetPortConfig(Guid port)
        {
            var inputParams = new get_port_config_params_t()
            {
                port_guid = port
            };

            var result = PerformDeviceIo<port_config_t>((h) =>
            {
                return SendIoctl<get_port_config_params_t, port_config_t>(
                    h, IOCTL_HOST_GET_PORT_CONFIG, inputParams);
            });

            return result.ToManaged();
        }

        public Guid[] GetPortGuids()
        {
            // Holds the multi-string hardware ID list; a device whose list exceeds this makes the
            // property call fail and the method throw.
            const int bufferSize = 1024;

            var ports = PortsDeviceClass;
            // Returns a device information set limited to the ports class; it must be released
            // with SetupDiDestroyDeviceInfoList, which the finally block does.
            var set = SetupDiGetClassDevs(ref ports, null, IntPtr.Zero, 0);
            if (set == INVALID_HANDLE_VALUE)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "SetupDiGetClassDevs failed.");
            }

            var buffer = Marshal.AllocHGlobal(bufferSize);
            var guid = Marshal.AllocHGlobal(Marshal.SizeOf<Guid>());
            
            DEVPROPKEY propKey = new DEVPROPKEY
            {
                fmtid = PortGuidPropertyGuid,
                pid = PortGuidPropertyPid
            };

            var result = new System.Collections.Generic.List<Guid>();

            try
            {
                var devInfo = new SP_DEVINFO_DATA();
                // SetupAPI requires cbSize to be set to the structure size before the structure is
                // passed in.
                devInfo.cbSize = (uint) Marshal.SizeOf<SP_DEVINFO_DATA>();

                // The loop ends when SetupDiEnumDeviceInfo returns false, which happens after the
                // last device in the set.
                for (uint i = 0; SetupDiEnumDeviceInfo(set, i, ref devInfo); ++i)
                {
                    if (!SetupDiGetDeviceRegistryProperty(set, ref devInfo, SPDRP_HARDWAREID,
                        out _, buffer, bufferSize, out _))
                    {
                        throw new Win32Exception($"SetupDiGetDeviceRegistryProperty failed with error {Marshal.GetLastWin32Error()}.");
                    }

                    var hardwareIds = new System.Collections.Generic.List<string>();
                    IntPtr h = buffer;
                    // Walks a multi-string, a series of null-terminated UTF-16 strings ended by an
                    // empty one; for "A\0BC\0\0" it reads "A", moves 4 bytes, reads "BC", moves 6
                    // bytes, then stops at the final null.
                    while (Marshal.ReadInt16(h) != 0)
                    {
                        var id = Marshal.PtrToStringUni(h);
                        if (!string.IsNullOrEmpty(id))
                        {
                            hardwareIds.Add(id);
                            h += (id.Length + 1) * 2;
                        }
                    }

                    // Only devices listing the virtual port hardware ID have their port GUID read;
                    // other ports are skipped.
                    if (hardwareIds.Any(hardwareId => hardwareId.Equals(VirtualPortHardwareId, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // Reads the property straight into the 16-byte unmanaged Guid buffer,
                        // which is then copied into the result list.
                        if (!SetupDiGetDeviceProperty(set, ref devInfo, ref propKey, out _, guid, Marshal.SizeOf<Guid>(), out _, 0U))
                        {
                            throw new Win32Exception($"SetupDiGetDeviceProperty failed with error {Marshal.GetLastWin32Error()}.");
                        }

                        result.Add(Marshal.PtrToStructure<Guid>(guid));
                    }
                }

                return result.ToArray();
            }
            finally
            {
                // Cleanup runs whether the method returns or throws, so the device set and both
                // buffers are released on every path.
                SetupDiDestroyDeviceInfoList(set);
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                if (guid != IntPtr.Zero) Marshal.FreeHGlobal(guid);
            }
        }

        /// <summary>
        /// Converts the managed config to the native layout with COM mode and sends it with the
        /// group GUID; the setter returns no data.
        /// </summary>
        public void SetGroupConfig(Guid group, PortGroupConfig config)
        {
            var inputParams = new set_group_config_params_t()
            {
                group_guid = group,
                config = port_group_config_t.FromManaged(config)
            };

            PerformDeviceIo((h) =>
            {
                SendInputIoctl<set_group_config_params_t>(
                    h, IOCTL_HOST_SET_GROUP_CONFIG, inputParams);
            });
        }

        /// <summary>
        /// Like SetGroupConfig, but it sends the port GUID with the group assignment and writable
        /// flag.
        /// </summary>
        public void SetPortConfig(Guid port, PortConfig config)
        {
            var inputParams = new set_port_config_params_t()
            {
                port_guid = port,
                config = port_config_t.FromManaged(config)
            };

            PerformDeviceIo((h) =>
            {
                SendInputIoctl<set_port_config_params_t>(
                    h, IOCTL_HOST_SET_PORT_CONFIG, inputParams);
            });
        }

        /// <summary>
        /// Every exception is caught and logged at debug level, so calling this for diagnostics
        /// does not throw.
        /// </summary>
        public void LogDiagnosticInfo()
        {
            try
            {
                var ports = string.Join(", ", SerialPort.GetPortNames());
                Logger.Debug($"Visible Ports: {ports}");
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to log port driver diagnostics.", ex);
            }
        }
    }

    /// <summary>
    /// Managed form of a group's settings; the source mode is not part of it.
    /// </summary>
    public class PortGroupConfig
    {
        public int BaudRate { get; set; }
        public int ComIndex { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// One entry of GetAllGroupStatus: the group's GUID and whether it is active.
    /// </summary>
    public class PortGroupStatus
    {
        public bool Active { get; set; }
        public Guid Group { get; set; }
    }

    /// <summary>
    /// A port's assigned group GUID and its writable flag, as read by GetPortConfig and sent by
    /// SetPortConfig.
    /// </summary>
    public class PortConfig
    {
        public Guid Group { get; set; }
        public bool Writable { get; set; }
    }
}
