using System;
using System.Collections.Generic;
using System.IO;
namespace CylinderConfTool.Device
{
    public static class ComPortInfo
    {
        /// <summary>
        /// The Bluetooth serial ports, the RFCOMM devices /dev/rfcomm*, in name order; null when
        /// there is none.
        /// </summary>
        public static List<string> GetBTComPorts()
        {
            List<string> ports = new List<string>(Directory.GetFiles("/dev", "rfcomm*"));
            if (ports.Count == 0)
                return null;
            ports.Sort(StringComparer.Ordinal);
            return ports;
        }
    }
}
