/*
 * Picks a driver class from the name a found device reports and keeps one driver as the shared
 * instance.
 */
using System;
using iolib.DeviceImplementations;

namespace iolib
{
    /// <summary>
    /// The device the application works with, and the factory choosing its driver by name.
    /// </summary>
    public static class Device
    {
        public static ICyvotroDevice Instance { get; private set; }

        public static void SetInstance(DeviceDescription deviceDesc)
        {
            // Replaces any earlier instance without closing it.
            Instance = CreateInstance(deviceDesc);
        }

        public static ICyvotroDevice CreateInstance(DeviceDescription deviceDesc)
        {
            // Matches exact name strings. A name listed in ValidDeviceNames that has no case here
            // still throws.
            switch (deviceDesc.Name)
            {
                case DeviceNameDefines.Satellite:
                    return new SatelliteBinaryDevice(deviceDesc);
                case DeviceNameDefines.SensorsBoard:
                    return new SensorsBoardBinaryDevice(deviceDesc);
                case DeviceNameDefines.UltraSound:
                    return new UltraSoundBinaryDevice(deviceDesc);
                default:
                    throw new ArgumentException("Unknown device " + deviceDesc.Name);
            }
        }
    }
}
