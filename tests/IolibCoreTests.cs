/*
 * Checks the building blocks without any device: Packet framing and its rejection of damaged
 * frames, AES key derivation and round trip, and how DeviceSearcher and Device.CreateInstance turn
 * registry FriendlyName entries and existing port files into drivers. DeviceSearcherTests writes
 * its own registry key and empty port file and removes both in Dispose. It shares the Devices
 * collection with the device tests because both change ValidDeviceNames, the registry and
 * Packet.AutoFillVersion.
 */
using System;
using System.IO;
using System.Linq;
using CryptographicException = System.Security.Cryptography.CryptographicException;
using iolib;
using iolib.Cryptography;
using iolib.DeviceImplementations;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class PacketTests
    {
        static byte[] Frame()
        {
            return new Packet { Version = 2, Command = 0x0e, Flags = 1, ResultCode = 3, DataBlock = new byte[] { 9, 8, 7 } }.ToBytes();
        }

        [Fact]
        public void FrameIsReadBack()
        {
            byte[] frame = Frame();
            // Traced from this frame: 0x5A, version 2, command 0x0e, flags 1, result 3, a
            // little-endian length of 3 (3 0), then the data 9 8 7; the frame continues past these
            // ten bytes.
            Assert.Equal(new byte[] { 0x5A, 2, 0x0e, 1, 3, 3, 0, 9, 8, 7 }, frame.Take(10));
            Packet packet = Packet.Read(new MemoryStream(frame));
            // Flags 1 reads back as IsEncrypted true.
            Assert.Equal(new object[] { (byte)2, (byte)0x0e, true, (byte)3 }, new object[] { packet.Version, packet.Command, packet.IsEncrypted, packet.ResultCode });
            Assert.Equal(new byte[] { 9, 8, 7 }, packet.DataBlock);
            // A packet with no data round-trips with DataBlock null rather than an empty array.
            Assert.Null(Packet.Read(new MemoryStream(new Packet().ToBytes())).DataBlock);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(10)]
        public void DamagedFrameIsRejected(int index)
        {
            // Flipping every bit of the leading 0x5A byte, or of the first byte after the data
            // block, makes Read throw InvalidDataException.
            byte[] frame = Frame();
            frame[index] ^= 0xFF;
            Assert.Throws<InvalidDataException>(() => Packet.Read(new MemoryStream(frame)));
        }
    }

    public class CryptographyTests
    {
        [Fact]
        public void BlockDecryptsOnlyUnderItsKey()
        {
            byte[] key = Aes.GenerateKey(new byte[] { 1 }, new byte[] { 2 }, new byte[] { 3 }, new byte[] { 4 });
            byte[] other = Aes.GenerateKey(new byte[] { 1 }, new byte[] { 2 }, new byte[] { 3 }, new byte[] { 5 });
            // Four one-byte inputs give a 32-byte key. Keys that differ only in the last input
            // can't stand in for each other, since decrypting under the other key throws.
            Assert.Equal(32, key.Length);
            byte[] data = Enumerable.Range(0, 20).Select(i => (byte)i).ToArray();
            byte[] cipher = Aes.Encrypt(data, key);
            // Only the first 20 cipher bytes are compared with the 20 plain bytes.
            Assert.NotEqual(data, cipher.Take(20));
            Assert.Equal(data, Aes.Decrypt(cipher, key));
            Assert.ThrowsAny<CryptographicException>(() => Aes.Decrypt(cipher, other));
        }
    }

    [Collection("Devices")]
    public class DeviceSearcherTests : IDisposable
    {
        const string UsbKey = @"SYSTEM\CurrentControlSet\Enum\USB\VID_CORE&PID_TEST";
        const string Port = "/dev/ttyUSB90";

        public DeviceSearcherTests()
        {
            // The empty file makes the port count as present. The three entries cover a valid name
            // on that port, an unknown name on it, and a valid name on a port with no file.
            File.WriteAllBytes(Port, new byte[0]);
            using (RegistryKey usb = Registry.LocalMachine.CreateSubKey(UsbKey))
            {
                usb.CreateSubKey("valid").SetValue("FriendlyName", DeviceNameDefines.Satellite + " (" + Port + ")");
                usb.CreateSubKey("unknown").SetValue("FriendlyName", "Other-Device (" + Port + ")");
                usb.CreateSubKey("absent").SetValue("FriendlyName", DeviceNameDefines.Satellite + " (/dev/ttyUSB91)");
            }
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(UsbKey);
            File.Delete(Port);
        }

        [Fact]
        public void FindsValidNameOnPresentPortOnly()
        {
            DeviceNameDefines.ValidDeviceNames = new[] { DeviceNameDefines.Satellite };
            // Filtering on the /dev/ttyUSB9 prefix keeps other registered devices out of the
            // count, and only the first entry qualifies.
            DeviceDescription[] found = DeviceSearcher.GetList().Where(d => d.PortName.StartsWith("/dev/ttyUSB9")).ToArray();
            Assert.Single(found);
            Assert.Equal(DeviceNameDefines.Satellite, found[0].Name);
            Assert.Equal(Port, found[0].PortName);
        }

        [Fact]
        public void CreateInstancePicksDriverByName()
        {
            Assert.IsType<SatelliteBinaryDevice>(Device.CreateInstance(new DeviceDescription { Name = DeviceNameDefines.Satellite, PortName = Port }));
            Assert.IsType<UltraSoundBinaryDevice>(Device.CreateInstance(new DeviceDescription { Name = DeviceNameDefines.UltraSound, PortName = Port }));
            Assert.IsType<SensorsBoardBinaryDevice>(Device.CreateInstance(new DeviceDescription { Name = DeviceNameDefines.SensorsBoard, PortName = Port }));
            // AutoFillVersion is put back to 1 after the drivers are made, as
            // StandInFixture.Dispose does.
            Packet.AutoFillVersion = 1;
            // A name that no driver takes makes CreateInstance throw ArgumentException.
            Assert.Throws<ArgumentException>(() => Device.CreateInstance(new DeviceDescription { Name = "Other-Device", PortName = Port }));
        }
    }
}
