/*
 * Describes one Bluetooth firmware image for a Geode: its version, the set of hardware versions it
 * targets, and a factory that returns a fresh stream of its bytes on each call. GetFileName builds
 * a name in the same dash-and-plus layout that the file-path parser reads back. IsCompatibleWith
 * decides whether the image suits a unit's installed firmware.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GARRINIX.Devices.Geode.BluetoothFirmware.InstalledFirmware;
using GARRINIX.Devices.Hemisphere;

namespace GARRINIX.Devices.Geode.BluetoothFirmware
{
    public class GeodeBluetoothFirmware
    {
        /// <param name="getFirmwareContents">
        /// Function that returns a *new* Stream of the (decompressed) firmware bytes
        /// e.g., "() => System.Resources.set["my_resource_id"] as Stream"
        /// or    "() => System.IO.File.OpenRead(my_file_path)"
        /// </param>
        public GeodeBluetoothFirmware(Version version, HashSet<BluetoothHardwareVersion> compatibleHardware, Func<Stream> getFirmwareContents)
        {
            this.Version = version;
            this.CompatibleHardware = compatibleHardware;
            this.GetFirmwareContents = getFirmwareContents;
        }

        public HashSet<BluetoothHardwareVersion> CompatibleHardware { get; }
        public Func<Stream> GetFirmwareContents { get; }
        public Version Version { get; }

        public string GetFileName()
        {
            // Hardware version(s)
            var hardware = string.Join("+", CompatibleHardware.Select(f => f.ToString()));
            
            // Firmware version
            var filename = $"Geode-{hardware}-{Version.Major}.{Version.Minor}.{Version.Build}.bin";
            return filename;
        }
        
        public bool IsCompatibleWith(IInstalledFirmware installedFirmware)
        {
            // Hardware outside the set is still accepted for a GNS3 model or a DF5r engine, but
            // only when this image's major version is 2 or higher.
            if (CompatibleHardware.Contains(installedFirmware.Hardware))
                return true;

            // gen 2 backwards compatibility
            bool isGen2Geode = (GeodeModelNames.IsGns3(installedFirmware.ModelNumber)) ||
                               installedFirmware.GpsEngine == GpsEngine.DF5r;

            return isGen2Geode && Version.Major >= 2;
        }
    }
}
