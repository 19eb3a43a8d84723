namespace iolib
{
    /// <summary>
    /// Names the devices report to the system; DeviceSearcher returns only those named in
    /// ValidDeviceNames.
    /// </summary>
    public static class DeviceNameDefines
    {
        public const string Satellite = "Cyvotro-Lite-Satellite";
        public const string SensorsBoard = "Cyvotro-Lite-SensorsBoard";
        public const string UltraSound = "Cyvotro-Lite-UltraSound";

        public static string[] ValidDeviceNames { get; set; }
    }
}
