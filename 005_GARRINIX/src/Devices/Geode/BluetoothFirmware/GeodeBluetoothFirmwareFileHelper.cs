/*
 * Builds GeodeBluetoothFirmware objects from two sources. One is byte arrays in the assembly's
 * resource set, named like Geode_<hardware>_<major>_<minor>_<build> with underscores throughout.
 * The other is file paths whose file name looks like Geode-<hardware>-<major>.<minor>.<build>.bin,
 * with '+' between hardware names. Both parsers match a regex, turn the hardware part into a set
 * of enum values through TryParseHardwareVersions, parse the version and wrap the source in a
 * stream factory. A name that doesn't fit, or any exception while parsing, gives false and a null
 * firmware instead of an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Text.RegularExpressions;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Geode.BluetoothFirmware
{
    public static class GeodeBluetoothFirmwareFileHelper
    {
        private const string BluetoothFirmwareFilePattern = @"^Geode-(.*)-(\d+\.\d+\.\d+)\.bin$";
        private const string BluetoothFirmwareResourceNamePattern = @"^Geode_(.*)_(\d+_\d+_\d+)$";

        private static readonly Regex BluetoothFirmwareFileRegex = new Regex(BluetoothFirmwareFilePattern);
        private static readonly Regex BluetoothFirmwareResourceNameRegex = new Regex(BluetoothFirmwareResourceNamePattern);

        public static List<GeodeBluetoothFirmware> GetEmbeddedFirmware()
        {
            var candidates = new List<GeodeBluetoothFirmware>();

            // Resources are looked up for the current UI culture, creating the set if needed and
            // falling back to parent cultures; only entries with a string key and a byte[] value
            // are considered, and the rest are skipped without notice.
            var resources = Resources.ResourceManager.GetResourceSet(CultureInfo.CurrentUICulture, true, true);
            foreach (System.Collections.DictionaryEntry resource in resources)
            {
                if (resource.Value is byte[] binData &&
                    resource.Key is string resourceName &&
                    TryParseFirmwareInfoFromEmbeddedResource(resourceName, binData, out GeodeBluetoothFirmware firmware))
                {
                    candidates.Add(firmware);
                }
            }

            return candidates;
        }

        private static bool TryParseFirmwareInfoFromEmbeddedResource(
            string resourceName,
            byte[] resourceContents,
            out GeodeBluetoothFirmware firmware)
        {
            try
            {
                Match match = BluetoothFirmwareResourceNameRegex.Match(resourceName);
                if (match.Success && match.Groups.Count == 3)
                {
                    // Add compatible hardware versions
                    var hardware = match.Groups[1].Value;
                    if (!string.IsNullOrEmpty(hardware) &&
                        TryParseHardwareVersions(hardware.Split('_'), out var hardwareVersions) &&

                        // Add version number
                        Version.TryParse(match.Groups[2].Value.Replace('_', '.'), out var softwareVersion))
                    {
                        firmware = new GeodeBluetoothFirmware(
                            softwareVersion,
                            hardwareVersions,
                            getFirmwareContents: () => new MemoryStream(resourceContents));
                        return true;
                    }
                }
            }
            catch
            {
                // swallow any exceptions - don't add this firmware to the list
            }

            firmware = null;
            return false;
        }
        
        public static bool TryParseFirmwareInfoFromFilePath(string filePath, out GeodeBluetoothFirmware firmware)
        {
            try
            {
                // Only the file name is matched, so the directory part of the path plays no role.
                Match match = BluetoothFirmwareFileRegex.Match(Path.GetFileName(filePath));
                if (match.Success && match.Groups.Count == 3)
                {
                    // Add compatible hardware versions
                    var hardware = match.Groups[1].Value;
                    if (!string.IsNullOrEmpty(hardware) &&
                        TryParseHardwareVersions(hardware.Split('+'), out var hardwareVersions) &&

                        // Add version number
                        Version.TryParse(match.Groups[2].Value, out var softwareVersion))
                    {
                        firmware = new GeodeBluetoothFirmware(
                            softwareVersion,
                            hardwareVersions,
                            getFirmwareContents: () => File.OpenRead(filePath));
                        return true;
                    }
                }
            }
            catch
            {
                // swallow any exceptions - don't add this firmware to the list
            }

            firmware = null;
            return false;
        }

        /// <summary>
        /// Tokens that don't name an enum member are skipped rather than failing the whole set, and
        /// Enum.TryParse here is case-sensitive and also accepts numeric strings. Duplicates
        /// collapse in the set, and success needs at least one parsed value, so "X+Unknown" yields
        /// just X when only X parses.
        /// </summary>
        private static bool TryParseHardwareVersions(IEnumerable<string> input, out HashSet<BluetoothHardwareVersion> hardwareVersions)
        {
            try
            {
                // Parse the set of values into their enums
                hardwareVersions = new HashSet<BluetoothHardwareVersion>();
                foreach (var i in input)
                {
                    if (Enum.TryParse(i, out BluetoothHardwareVersion value))
                    {
                        hardwareVersions.Add(value);
                    }
                }

                if (hardwareVersions.Count > 0)
                {
                    return true;
                }
            }
            catch { }

            hardwareVersions = null;
            return false;
        }
    }
}
