/*
 * Implements ICyvotroDevice with no device I/O: each member does nothing or returns null or 0, so
 * callers get null for the serial and status and 0 for the AES and measure results.
 */
using System.IO.Ports;

namespace iolib.DeviceImplementations
{
    public class SatelliteWebDevice : ICyvotroDevice
    {
        public SatelliteWebDevice()
        {

        }

        public void Open()
        {
        }

        public string GetSerial()
        {
            return null;
        }

        public byte[] GetSerialBytes()
        {
            return null;
        }

        public byte SetAesKey(byte[] key, byte[] defaultSalt, byte[] salt)
        {
            return 0;
        }

        public void InitUrmium()
        {
        }

        public DeviceStatus GetStatus()
        {
            return null;
        }

        public byte WriteMeasureCommand()
        {
            return 0;
        }
    }
}
