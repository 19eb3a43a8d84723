using System.IO.Ports;

namespace iolib.DeviceImplementations
{
    /// <summary>
    /// Empty implementation with no members of its own beyond the interface; it opens no serial
    /// port and sends no commands.
    /// </summary>
    public class SatelliteWebDevice : ICyvotroDevice
    {
        public SatelliteWebDevice()
        {

        }
    }
}
