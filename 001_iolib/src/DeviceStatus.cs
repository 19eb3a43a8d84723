namespace iolib
{
    /// <summary>
    /// The raw status block a device returns; bit 0 of its first byte tells whether the phones
    /// are connected.
    /// </summary>
    public class DeviceStatus
    {
        public DeviceStatus(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; private set; }

        public bool IsPhonesConnected
        {
            get { return Data != null && Data.Length > 0 && (Data[0] & 1) != 0; }
        }
    }

    public class DeviceStatusSensorsBoard : DeviceStatus
    {
        public DeviceStatusSensorsBoard(byte[] data)
            : base(data)
        {
        }
    }
}
