/*
 * Lists attached devices by walking each USB device key and each of its instance keys in the local
 * machine registry, and splitting the FriendlyName of each instance into name and port. A device
 * is kept only when its name is in DeviceNameDefines.ValidDeviceNames and its port is among the
 * serial ports the system reports now. Registry entries whose port is not currently present
 * therefore drop out.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using Microsoft.Win32;

namespace iolib
{
    /// <summary>
    /// Finds attached devices from what the system records of its USB serial devices: a
    /// FriendlyName of the form "name (port)". No port is opened.
    /// </summary>
    public static class DeviceSearcher
    {
        private const string USB_KEY = @"SYSTEM\CurrentControlSet\Enum\USB";

        public static IEnumerable<DeviceDescription> GetList()
        {
            List<DeviceDescription> result = new List<DeviceDescription>();
            // A null list means no name is valid, so the result is empty.
            string[] validNames = DeviceNameDefines.ValidDeviceNames ?? new string[0];
            string[] ports = SerialPort.GetPortNames();

            using (RegistryKey usb = Registry.LocalMachine.OpenSubKey(USB_KEY))
            {
                // With no USB key, the empty list is returned.
                if (usb == null)
                    return result;
                foreach (string deviceName in usb.GetSubKeyNames())
                {
                    using (RegistryKey device = usb.OpenSubKey(deviceName))
                    {
                        foreach (string instanceName in device.GetSubKeyNames())
                        {
                            using (RegistryKey instance = device.OpenSubKey(instanceName))
                            {
                                string friendlyName = instance.GetValue("FriendlyName") as string;
                                // LastIndexOf lets a name that itself contains " (" keep it. For
                                // "Cyvotro-Lite-Satellite (COM3)", open is 22, so Name is the
                                // first 22 characters and PortName is the 29 - 22 - 3 = 4
                                // characters "COM3".
                                int open = friendlyName == null ? -1 : friendlyName.LastIndexOf(" (");
                                if (open < 0 || !friendlyName.EndsWith(")"))
                                    continue;
                                DeviceDescription description = new DeviceDescription
                                {
                                    Name = friendlyName.Substring(0, open),
                                    PortName = friendlyName.Substring(open + 2, friendlyName.Length - open - 3),
                                };
                                // Two instance keys with the same FriendlyName are both added.
                                if (validNames.Contains(description.Name) && ports.Contains(description.PortName))
                                    result.Add(description);
                            }
                        }
                    }
                }
            }
            return result;
        }
    }
}
