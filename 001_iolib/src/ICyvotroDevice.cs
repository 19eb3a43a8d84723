namespace iolib
{
    /// <summary>
    /// The calls the application makes on the device it found, whatever its driver.
    /// </summary>
    public interface ICyvotroDevice
    {
        void Open();

        string GetSerial();
        byte[] GetSerialBytes();

        byte SetAesKey(byte[] key, byte[] defaultSalt, byte[] salt);
        void InitUrmium();

        DeviceStatus GetStatus();
        byte WriteMeasureCommand();
    }
}
