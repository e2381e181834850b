/*
 * Port helpers for reading JSHOW replies: they name the configured port relative to the connected
 * one and filter reply entries by their port field.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARRINIX.Devices.Hemisphere
{
    public static class PortEnumExtensions
    {
        public static string GetOtherPortString(this Port port, Port? connectedPort)
        {
            return connectedPort.HasValue && port != connectedPort.Value && connectedPort.Value != Port.PORTU && port != Port.PORTU ? "OTHER" : port.ToString();
        }

        public static bool IsJshowDataFromSelectedPort(HemisphereReceiver hemisphere, JshowResponse reply, string selectedPort)
        {
            if (!hemisphere.IsConfiguringConnectedPort)
            {
                // An entry counts only if its third field names the selected port; for the
                // connected port, only entries with no third field count.
                return reply.Data.Count > 2 && reply.Data[2] == selectedPort;
            }

            return reply.Data.Count <= 2;
        }

        public static List<Port> PortList = Enum.GetValues(typeof(Port)).Cast<Port>().ToList();
    }
}
