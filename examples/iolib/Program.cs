using System;
using System.Linq;
using iolib;

namespace IolibExample
{
    /// <summary>
    /// Does with iolib what the satellite app does (App.InitDevice and the device worker): finds
    /// the satellite, opens and unlocks it, reads its status and sends a measure command.
    /// Arguments: the AES key and the default salt in hex.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: IolibExample.exe <key hex> <default salt hex>");
                return;
            }

            DeviceNameDefines.ValidDeviceNames = new string[] { DeviceNameDefines.Satellite };
            DeviceDescription[] devices = DeviceSearcher.GetList().ToArray();
            if (devices.Length == 0)
            {
                Console.WriteLine("No satellite found.");
                return;
            }
            Console.WriteLine("Found " + devices[0].Name + " on " + devices[0].PortName);

            Device.SetInstance(devices[0]);
            Device.Instance.Open();
            Console.WriteLine("Serial: " + Device.Instance.GetSerial());
            byte[] serial = Device.Instance.GetSerialBytes();
            Console.WriteLine("Serial bytes: " + BitConverter.ToString(serial));
            Console.WriteLine("SetAesKey result: " + Device.Instance.SetAesKey(FromHex(args[0]), FromHex(args[1]), serial));
            Device.Instance.InitUrmium();
            Console.WriteLine("InitUrmium done");
            DeviceStatus status = Device.Instance.GetStatus();
            Console.WriteLine("Status: " + BitConverter.ToString(status.Data) + ", phones connected: " + status.IsPhonesConnected);
            Console.WriteLine("Measure command result: " + Device.Instance.WriteMeasureCommand());
        }

        private static byte[] FromHex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
        }
    }
}
