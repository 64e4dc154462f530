// Stand-in for the maker's Windows USB library (Pololu.UsbWrapper), which can't be had here. It
// holds only the member that the dialog calls. Instead of asking Windows for the attached devices,
// it reads them from the file named by the environment variable USB_DEVICES, one
// "deviceInstanceId portName" per line. When that list can't be read, it throws, as the real
// library does when the system's device query fails.
using System;
using System.Collections.Generic;
using System.IO;

namespace Pololu.UsbWrapper
{
    public static class Usb
    {
        /// <summary>
        /// Returns the port names of the attached devices whose instance ID starts with the prefix.
        /// Windows compares these IDs without regard to case.
        /// </summary>
        public static IList<string> getPortNames(string deviceInstanceIdPrefix)
        {
            List<string> portNames = new List<string>();
            foreach (string line in File.ReadAllLines(Environment.GetEnvironmentVariable("USB_DEVICES")))
            {
                string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 2 && fields[0].StartsWith(deviceInstanceIdPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    portNames.Add(fields[1]);
                }
            }
            return portNames;
        }
    }
}
