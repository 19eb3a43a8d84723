/*
 * Name and serial port of one found device, split from its system name.
 */
namespace iolib
{
    public class DeviceDescription
    {
        public string Name { get; set; }
        public string PortName { get; set; }
    }
}
