/*
 * Reads and changes the port groups and ports of a virtual serial port host driver by sending
 * device I/O control codes. Each public method except LogDiagnosticInfo wraps one or two IOCTL
 * round trips in PerformDeviceIo from the base class, which hands its lambda a SafeFileHandle.
 * Managed classes (PortGroupConfig, PortGroupStatus, PortConfig, PortInfo) are converted to and
 * from sequential native structs through ToManaged and FromManaged. The list methods first ask for
 * a count, size a native buffer from it, then read a 4-byte count header followed by packed
 * entries. When a group argument is omitted, the methods use GeodeConnectPortGroupGuid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using LorroMex.Logging;
using Microsoft.Win32.SafeHandles;

namespace Geode.WPF
{
    public class VirtualPortDriverConfigurator : DriverConfigurator
    {
        public static readonly Guid PortHostDeviceInterface = new Guid(0x5f6c66c5u, 0xba8c, 0x4162, 0x8d, 0x04, 0x58, 0xe6, 0xf9, 0x1f, 0xa4, 0x92);
        private static readonly Guid PortsDeviceClass = new Guid(0x4d36e978, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);

        private static readonly Guid PortGuidPropertyGuid = new Guid(378179552, 10782, 17005, 141, 159, 187, 24, 148, 207, 140, 49);

        public static readonly Guid GeodeConnectPortGroupGuid = new Guid(1764269924, 2525, 16486, 141, 1, 153, 177, 34, 191, 195, 163);

        public static readonly Guid GeodeConnectPortGuid = new Guid(1874478451u, 33435, 16851, 166, 198, 206, 92, 182, 204, 179, 183);

        public static readonly Guid LocationDriverPortGuid = new Guid(1392345109u, 49759, 17472, 155, 88, 129, 118, 55, 87, 241, 67);

        private const string VirtualPortHardwareId = "Root\\VirtualPort";

        private const int PortGuidPropertyPid = 2;

        private const int FILE_DEVICE_PORT_HOST = 35922;

        /// <summary>
        /// Passes the port host interface GUID to the base class, which supplies PerformDeviceIo
        /// and the SendIoctl helpers used below.
        /// </summary>
        public VirtualPortDriverConfigurator(ILogger logger) : base(VirtualPortDriverConfigurator.PortHostDeviceInterface, logger)
		{
        }

        /// <summary>
        /// A null group reads GeodeConnectPortGroupGuid. The driver fills a port_group_config_t,
        /// and ToManaged turns it into a PortGroupConfig.
        /// </summary>
        public PortGroupConfig GetGroupConfig(Guid? group = null)
        {
            port_group_config_t nativePortGroup = PerformDeviceIo<port_group_config_t>((SafeFileHandle h) => 
            {
                get_group_config_params_t inputParams = new get_group_config_params_t
                {
                    group_guid = group ?? GeodeConnectPortGroupGuid
                };
                return SendIoctl<get_group_config_params_t, port_group_config_t>(h, IOCTL_HOST_GET_GROUP_CONFIG, inputParams);
            });
            return nativePortGroup.ToManaged();
        }

        public PortGroupStatus[] GetAllGroupStatus()
        {
            // The first round trip only sizes the buffer. The entries are counted again from the
            // header that the second call writes.
            int groupCount = PerformDeviceIo((SafeFileHandle h) => SendOutputIoctl<int>(h, IOCTL_HOST_GET_PORT_GROUP_COUNT));
            // The buffer holds a 4-byte uint count and then packed entries, with room for one
            // entry more than the count just read. With bool marshalled as a 4-byte BOOL, an entry
            // takes 20 bytes, so 3 groups give 4 + 20 * 4 = 84 bytes.
            int bufferSize = 4 + Marshal.SizeOf(typeof(port_group_status_t)) * (groupCount + 1);
            IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
            try
            {
                // As with the port list, a zero return leaves the buffer unfilled and is raised.
                if (PerformDeviceIo((SafeFileHandle h) => SendIoctl(h, IOCTL_HOST_GET_ALL_PORT_GROUPS, IntPtr.Zero, 0, buffer, bufferSize)) == 0)
                {
                    throw new IOException("Failed to retrieve port group status.");
                }
                get_all_port_group_status_t header = (get_all_port_group_status_t)Marshal.PtrToStructure(buffer, typeof(get_all_port_group_status_t));
                // Steps 4 bytes past the header and then one entry size per index, for
                // header.group_count entries.
                IEnumerable<port_group_status_t> statuses = from i in Enumerable.Range(0, (int)header.group_count)
                                                            select Marshal.PtrToStructure(buffer + 4 + i * Marshal.SizeOf(typeof(port_group_status_t)), typeof(port_group_status_t)) into s
                                                            select (port_group_status_t)s;
                // ToArray materialises the deferred query inside the try. Without it, the entries
                // would be read after FreeHGlobal had released the buffer.
                return statuses.Select((port_group_status_t s) => s.ToManaged()).ToArray();
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        public PortInfo[] GetAllPorts()
        {
            // Gets the count used to size the port list buffer.
            int portCount = PerformDeviceIo((SafeFileHandle h) => SendOutputIoctl<int>(h, IOCTL_HOST_GET_PORT_COUNT));
            // port_info_t marshals to 48 bytes (28 for status, 20 for config), so 2 ports give 4 +
            // 48 * 3 = 148 bytes.
            int bufferSize = 4 + Marshal.SizeOf(typeof(port_info_t)) * (portCount + 1);
            IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
            try
            {
                // A zero result from the transfer is raised before the header is read, because the
                // buffer contents are not usable then.
                if (PerformDeviceIo((SafeFileHandle h) => SendIoctl(h, IOCTL_HOST_GET_ALL_PORTS, IntPtr.Zero, 0, buffer, bufferSize)) == 0)
                {
                    throw new IOException("Failed to retrieve port configuration.");
                }
                get_all_ports_result_t header = (get_all_ports_result_t)Marshal.PtrToStructure(buffer, typeof(get_all_ports_result_t));
                IEnumerable<port_info_t> ports = from i in Enumerable.Range(0, (int)header.port_count)
                                                 select Marshal.PtrToStructure(buffer + 4 + i * Marshal.SizeOf(typeof(port_info_t)), typeof(port_info_t)) into s
                                                 select (port_info_t)s;
                // Entries whose status.present is false are dropped, so callers see only ports the
                // driver marks as present.
                return (from p in ports
                        where p.status.present
                        select p.ToManaged()).ToArray();
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public PortInfo[] GetPortsInGroup(Guid? group = null)
        {
            // Compares each port's configured group with the requested one, or with
            // GeodeConnectPortGroupGuid when group is null. Ports that are not present are already
            // excluded by GetAllPorts.
            return GetAllPorts().Where((PortInfo p) => p.Config.Group == (group ?? GeodeConnectPortGroupGuid)).ToArray();
        }

        public PortConfig GetPortConfig(Guid port)
        {
            get_port_config_params_t inputParams = new get_port_config_params_t
            {
                port_guid = port
            };
            // The port GUID is sent as input, and the driver's port_config_t comes back as output
            // of the same call.
            port_config_t nativePortConfig = PerformDeviceIo((SafeFileHandle h) => SendIoctl<get_port_config_params_t, port_config_t>(h, IOCTL_HOST_GET_PORT_CONFIG, inputParams));
            return nativePortConfig.ToManaged();
        }

        /// <summary>
        /// FromManaged sets the source mode to COM and sends -1 when ComIndex is null, so every
        /// group written through here is in COM mode.
        /// </summary>
        public void SetGroupConfig(Guid group, PortGroupConfig config)
        {
            set_group_config_params_t inputParams = new set_group_config_params_t
            {
                group_guid = group,
                config = port_group_config_t.FromManaged(config)
            };
            PerformDeviceIo(delegate (SafeFileHandle h)
            {
                SendInputIoctl(h, IOCTL_HOST_SET_GROUP_CONFIG, inputParams);
            });
        }
        /// <summary>
        /// Sends the group GUID and the writable flag for one port in a single write-access IOCTL.
        /// </summary>
        public void SetPortConfig(Guid port, PortConfig config)
        {
            set_port_config_params_t inputParams = new set_port_config_params_t
            {
                port_guid = port,
                config = port_config_t.FromManaged(config)
            };
            PerformDeviceIo(delegate (SafeFileHandle h)
            {
                SendInputIoctl(h, IOCTL_HOST_SET_PORT_CONFIG, inputParams);
            });
        }

        /// <summary>
        /// Logs the COM port names that Windows currently reports, joined with commas. Any
        /// exception is logged at debug level and swallowed, so the caller is not affected.
        /// </summary>
        public void LogDiagnosticInfo()
        {
            try
            {
                var ports = SerialPort.GetPortNames();
                var portList = string.Join(", ", ports);
                Logger.Debug("Visible Ports: " + portList);
            }
            catch (Exception e)
            {
                Logger.Debug("Failed to log port driver diagnostics.", e);
            }
        }

        /// <summary>
        /// Function numbers run consecutively from 2048, the start of the range that Windows leaves
        /// for vendor drivers. Every code uses buffered transfer, with read access for getters and
        /// write access for setters.
        /// </summary>
        private static readonly uint IOCTL_HOST_GET_PORT_STATUS = MakeControlCode(FILE_DEVICE_PORT_HOST, 2048, ControlCodeMethod.Buffered, ControlCodeAccess.Read);

        private static readonly uint IOCTL_HOST_GET_GROUP_STATUS = MakeControlCode(FILE_DEVICE_PORT_HOST, 2049, ControlCodeMethod.Buffered, ControlCodeAccess.Read);

        private static readonly uint IOCTL_HOST_GET_PORT_CONFIG = MakeControlCode(FILE_DEVICE_PORT_HOST, 2050, ControlCodeMethod.Buffered, ControlCodeAccess.Read);

        private static readonly uint IOCTL_HOST_GET_GROUP_CONFIG = MakeControlCode(FILE_DEVICE_PORT_HOST, 2051, ControlCodeMethod.Buffered, ControlCodeAccess.Read);

        private static readonly uint IOCTL_HOST_SET_PORT_CONFIG = MakeControlCode(FILE_DEVICE_PORT_HOST, 2052, ControlCodeMethod.Buffered, ControlCodeAccess.Write);

        private static readonly uint IOCTL_HOST_SET_GROUP_CONFIG = MakeControlCode(FILE_DEVICE_PORT_HOST, 2053, ControlCodeMethod.Buffered, ControlCodeAccess.Write);

        private static readonly uint IOCTL_HOST_GET_PORT_GROUP_COUNT = MakeControlCode(FILE_DEVICE_PORT_HOST, 2054, ControlCodeMethod.Buffered, ControlCodeAccess.Read);

        private static readonly uint IOCTL_HOST_GET_ALL_PORT_GROUPS = MakeControlCode(FILE_DEVICE_PORT_HOST, 2055, ControlCodeMethod.Buffered, ControlCodeAccess.Read);

        private static readonly uint IOCTL_HOST_GET_PORT_COUNT = MakeControlCode(FILE_DEVICE_PORT_HOST, 2056, ControlCodeMethod.Buffered, ControlCodeAccess.Read);

        private static readonly uint IOCTL_HOST_GET_ALL_PORTS = MakeControlCode(FILE_DEVICE_PORT_HOST, 2057, ControlCodeMethod.Buffered, ControlCodeAccess.Read);

        public class PortInfo
        {
            public bool Active { get; set; }

            /// <summary>
            /// Null when the driver reports uint.MaxValue as the COM index.
            /// </summary>
            public int? ComIndex { get; set; }

            public PortConfig Config { get; set; }

            public Guid Guid { get; set; }
        }

        private struct port_group_status_t
        {
            /// <summary>
            /// A plain bool struct field marshals as a 4-byte Win32 BOOL, which gives this entry
            /// its 20-byte stride.
            /// </summary>
            public bool active;
            public Guid group_guid;

            public PortGroupStatus ToManaged()
            {
                return new PortGroupStatus
                {
                    Active = this.active,
                    Group = this.group_guid
                };
            }
        }

        private enum source_mode_t
        {
            COM,
            PIPE,
            /// <summary>IO controls.</summary>
            IOCTL
        }

        /// <summary>Port group configuration.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Size = 724)]
        private struct port_group_config_t
        {
            /// <summary>
            /// Marshalled as a 4-byte unsigned value. The fields take 4 + 8 + 200 = 212 bytes, and
            /// the declared Size of 724 makes the rest of the struct padding.
            /// </summary>
            [MarshalAs(UnmanagedType.U4)]
            public source_mode_t source_mode;

            public com_source_params_t source_params;

            /// <summary>Port group name.</summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)] // Port name length in wchars including null.
            public string name;

            /// <summary>
            /// A com_index of -1 becomes a null ComIndex. The name comes back from the fixed
            /// 100-wchar field.
            /// </summary>
            public PortGroupConfig ToManaged()
            {
                return new PortGroupConfig
                {
                    BaudRate = source_params.baud_rate,
                    // -1 is what FromManaged sends for no port.
                    ComIndex = source_params.com_index == -1 ? (int?)null : source_params.com_index,
                    Name = this.name
                };
            }

            /// <summary>
            /// The name goes into a fixed 100-wchar field, so a longer name is cut to 99 characters
            /// plus the terminator.
            /// </summary>
            public static port_group_config_t FromManaged(PortGroupConfig config)
            {
                return new port_group_config_t
                {
                    source_mode = source_mode_t.COM,
                    source_params = new com_source_params_t
                    {
                        baud_rate = config.BaudRate,
                        com_index = config.ComIndex ?? -1,
                    },
                    name = config.Name
                };
            }
        }

        /// <summary>Port configurable settings.</summary>
        private struct port_config_t
        {
            /// <summary>The GUID of the group to which this port is assigned to.</summary>
            public Guid port_group;

            /// <summary>True if current port mask should be updated.</summary>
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

        /// <summary>Holds information about a port that has been configured and is visible to the system.</summary>
        private struct port_info_t
        {
            public port_status_t status;

            public port_config_t config;

            /// <summary>
            /// status.com_index is unsigned, so the no-port marker is uint.MaxValue here, unlike
            /// the signed -1 used in group configs.
            /// </summary>
            public PortInfo ToManaged()
            {
                return new PortInfo
                {
                    Active = status.active,
                    ComIndex = status.com_index == uint.MaxValue ? (int?)null : (int?)status.com_index,
                    Config = this.config.ToManaged(),
                    Guid = status.port_guid
                };
            }
        }

        /// <summary>Parameters for COM-mode ports.</summary>
        private struct com_source_params_t
        {
            /// <summary>Baud rate at which the known-good COM port is configured. May be ignored if underlying driver supports ignoring setting baud rate.</summary>
            public int baud_rate;

            /// <summary>Index of COM port in host system. -1 if invalid.</summary>
            public int com_index;
        }

        private struct get_all_port_group_status_t
        {
            /// <summary>
            /// Read from the first 4 bytes of the group list buffer. The entries start immediately
            /// after it.
            /// </summary>
            public uint group_count;
        }
        private struct get_all_ports_result_t
        {
            /// <summary>
            /// Read from the first 4 bytes of the port list buffer. It can differ from the count
            /// obtained by the earlier IOCTL_HOST_GET_PORT_COUNT call.
            /// </summary>
            public uint port_count;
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

            /// <summary>
            /// When this is false, GetAllPorts leaves the entry out of its result.
            /// </summary>
            public bool present;
        }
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
    }

    public class PortGroupConfig
    {
        public int BaudRate { get; set; }

        /// <summary>
        /// A null value is sent to the driver as -1 and read back as null.
        /// </summary>
        public int? ComIndex { get; set; }

        public string Name { get; set; }
    }
    public class PortGroupStatus
    {
        public bool Active { get; set; }

        public Guid Group { get; set; }
    }
    public class PortConfig
    {
        public Guid Group { get; set; }
        public bool Writable { get; set; }
    }
}
