/*
 * Drives the three device drivers against StandInDevice over a socat pty pair. For each call it
 * checks the frame the device received (command, flags, decrypted data) and how the driver reads
 * the reply set beforehand. StandInFixture starts the device, finds and opens the driver, and each
 * test class casts that driver to its own type. xUnit builds a new instance for every test, so
 * replies and Requests start empty each time. A command with no reply set gets result 0xFF. Only
 * the satellite fixture sets an AES key, so flag 1 appears only in satellite requests.
 */
using System;
using System.Linq;
using System.Text;
using DeviceStandIn;
using iolib;
using iolib.Cryptography;
using iolib.DeviceImplementations;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the stand-in device on a pty link and makes its driver as the app does:
    /// DeviceSearcher finds it, Device.CreateInstance picks the driver (each class's Driver cast
    /// checks which), and the port is opened.
    /// </summary>
    public abstract class StandInFixture : IDisposable
    {
        /// <summary>
        /// Secret and Salt go both to StandInDevice, which uses them in its 0x14 key derivation,
        /// and to the satellite's SetAesKey, so both sides derive their key from the same inputs.
        /// </summary>
        protected static readonly byte[] Secret = Hex("0102"), Salt = Hex("0304");
        protected readonly StandInDevice Stand;
        protected readonly BasicBinaryDevice Port;

        /// <summary>
        /// Start must run first so that the pty link file and the FriendlyName registry entry exist
        /// when DeviceSearcher.GetList looks for them. Narrowing ValidDeviceNames to this one name
        /// and using Single on the link makes setup throw if the device is missing or listed twice.
        /// </summary>
        protected StandInFixture(string name, string link)
        {
            Stand = new StandInDevice(name, link, Secret, Salt);
            Stand.Start();
            DeviceNameDefines.ValidDeviceNames = new[] { name };
            Port = (BasicBinaryDevice)Device.CreateInstance(DeviceSearcher.GetList().Single(d => d.PortName == link));
            Port.Open();
        }

        /// <summary>
        /// The driver's port is closed before the device ends socat. Packet.AutoFillVersion is
        /// static, so it is put back to 1; otherwise the frame version seen while one fixture ran
        /// (0x0d for the ultrasound, 0x0f for the sensors board, as their tests check) would carry
        /// into later tests.
        /// </summary>
        public void Dispose()
        {
            Port.Close();
            Stand.Dispose();
            Packet.AutoFillVersion = 1;
        }

        protected static byte[] Hex(string hex)
        {
            return StandInDevice.Hex(hex);
        }

        /// <summary>
        /// Requests keeps every frame since Start, including the satellite's key setup, so Last is
        /// the frame of the most recent driver call.
        /// </summary>
        protected Packet Last
        {
            get { return Stand.Requests.Last(); }
        }

        /// <summary>
        /// An empty data string gives an empty array, which SetReply stores as null, so the reply
        /// frame has no data block; result defaults to 0, which the drivers treat as success.
        /// </summary>
        protected void Reply(byte command, string data, byte result = 0)
        {
            Stand.SetReply(command, result, Hex(data));
        }

        /// <summary>
        /// The last request the stand-in got: command, flags and its data decrypted.
        /// </summary>
        protected void AssertSent(byte command, byte flags, string data)
        {
            // Command and flags are compared as one pair so a failure shows both. A missing data
            // block counts as empty, so passing "" asserts that no data was sent.
            Assert.Equal(new object[] { command, flags }, new object[] { Last.Command, Last.Flags });
            Assert.Equal(Hex(data), Last.DataBlock ?? new byte[0]);
        }
    }

    /// <summary>
    /// Every class in the Devices collection changes static or machine-wide state
    /// (ValidDeviceNames, Packet.AutoFillVersion, registry keys, port files), and xUnit runs the
    /// tests of one collection one at a time.
    /// </summary>
    [Collection("Devices")]
    public class SatelliteTests : StandInFixture
    {
        SatelliteBinaryDevice Driver
        {
            get { return (SatelliteBinaryDevice)Port; }
        }

        /// <summary>
        /// Each test starts with the key already set. GetSerialBytes reads the 0x03 reply, then
        /// SetAesKey sends 0x14, which the device answers with result 0. The device derives its own
        /// key from that frame and the same 0x03 reply, and from then on requests with flag 1 reach
        /// Requests decrypted.
        /// </summary>
        public SatelliteTests()
            : base(DeviceNameDefines.Satellite, "/dev/ttyUSB1")
        {
            Reply(3, "5341542D37");
            Assert.Equal((byte)0, Driver.SetAesKey(Secret, Salt, Driver.GetSerialBytes()));
        }

        [Fact]
        public void UnlockSendsInitDataThenUrmiumEncrypted()
        {
            // The 0x14 frame went out before the device had a key, so it was stored undecrypted;
            // its data is the driver's fixed init data.
            AssertSent(0x14, 0, BitConverter.ToString(CyvotroAes.AesInitData).Replace("-", ""));
            Reply(0x0d, "");
            Driver.InitUrmium();
            AssertSent(0x0d, 1, "01");
            Driver.FinishUrmium();
            AssertSent(0x0d, 1, "00");
        }

        [Fact]
        public void StatusAndMeasureCommand()
        {
            Reply(7, "0120");
            Reply(0x0e, "2A");
            // GetStatus returns the reply data unchanged. WriteMeasureCommand, after status 0120,
            // goes on to send 0x0e with one data byte and returns the one-byte reply 0x2A.
            Assert.Equal(Hex("0120"), Driver.GetStatus().Data);
            AssertSent(7, 1, "");
            Assert.Equal(0x2A, Driver.WriteMeasureCommand());
            Assert.Equal(new object[] { (byte)0x0e, (byte)1, 1 }, new object[] { Last.Command, Last.Flags, Last.DataBlock.Length });
            // With status data 00, WriteMeasureCommand throws after reading the status, so the
            // last frame is command 7 and no 0x0e went out.
            Reply(7, "00");
            Assert.Throws<BioInductorException>(() => Driver.WriteMeasureCommand());
            AssertSent(7, 1, "");
        }

        [Fact]
        public void ActivateSendsCodeThenTime()
        {
            Reply(8, "");
            // now is taken before the call, so the minute-precision time the driver sends must
            // fall between one minute earlier and now.
            DateTime now = DateTime.Now;
            Assert.True(Driver.Activate("ABC123"));
            byte[] sent = Last.DataBlock;
            Assert.Equal("ABC123", Encoding.ASCII.GetString(sent, 0, 6));
            // Bytes 0 to 5 hold the code. Day, month, a two-byte year, hour and minute follow at
            // offsets 6, 7, 8 to 9, 10 and 11.
            Assert.InRange(new DateTime(BitConverter.ToUInt16(sent, 8), sent[7], sent[6], sent[10], sent[11], 0), now.AddMinutes(-1), now);
            Assert.Equal(1, Last.Flags);
            // A five-character code is refused with InvalidOperationException, while the
            // six-character one above is sent.
            Assert.Throws<InvalidOperationException>(() => Driver.Activate("ABC12"));
        }

        [Fact]
        public void ActivationInfoIsParsed()
        {
            // Each seven-byte record is index, day, month, little-endian year, hour, minute. For
            // example, 01 0F 0A E807 09 1E gives index 1 and 15 October 2024 09:30 (0x07E8 =
            // 2024), and the second record gives 1 January 2025 00:00.
            Reply(0x0a, "010F0AE807091E 020101E9070000");
            ActivationInfo[] info = Driver.GetActivationInfo().ToArray();
            Assert.Equal(new byte[] { 1, 2 }, info.Select(i => i.Index));
            Assert.Equal(new[] { new DateTime(2024, 10, 15, 9, 30, 0), new DateTime(2025, 1, 1) }, info.Select(i => i.Date));
            // Six bytes, one short of a full record, make GetActivationInfo throw.
            Reply(0x0a, "010F0AE80709");
            Assert.Throws<InvalidOperationException>(() => Driver.GetActivationInfo());
        }

        [Fact]
        public void BlockSendsFlagAndCode()
        {
            Reply(9, "");
            // The first data byte is the flag, 00 for false, followed by the twelve-character code
            // as ASCII (41 to 4C for A to L). An eleven-character code is refused, and with the
            // flag set and a null code only 01 is sent.
            Assert.True(Driver.Block(false, "ABCDEFGHIJKL"));
            AssertSent(9, 1, "00 4142434445464748494A4B4C");
            Assert.Throws<InvalidOperationException>(() => Driver.Block(false, "ABCDEFGHIJK"));
            Assert.True(Driver.Block(true, null));
            AssertSent(9, 1, "01");
        }

        [Fact]
        public void SystemTime()
        {
            DateTime time = new DateTime(2024, 12, 31, 23, 59, 0);
            // The six bytes are day, month, little-endian year, hour, minute: 1F 0C E807 17 3B
            // reads as 31, 12, 2024, 23, 59. SetSystemTime sends the same layout back.
            Reply(0x0c, "1F0CE807173B");
            Assert.Equal(time, Driver.GetSystemTime());
            Reply(0x0b, "");
            Assert.True(Driver.SetSystemTime(time));
            AssertSent(0x0b, 1, "1F0CE807173B");
        }

        [Fact]
        public void InitCodesSendsThemJoined()
        {
            Reply(4, "");
            // Serial, codes and the last string go out joined in one frame with no separators.
            Assert.True(Driver.InitCodes("S1", new[] { "AAAAAA", "BBBBBB" }, "U"));
            Assert.Equal("S1AAAAAABBBBBBU", Encoding.ASCII.GetString(Last.DataBlock));
            Assert.Equal(1, Last.Flags);
        }

        [Fact]
        public void ServiceCommands()
        {
            Reply(5, "");
            Reply(6, "");
            Reply(2, "312E32");
            Reply(0, "");
            Assert.True(Driver.MemoryClean());
            AssertSent(5, 1, "");
            Assert.True(Driver.Restart());
            AssertSent(6, 1, "");
            // Version and protocol queries go out with flags 0 even though the key is set, unlike
            // memory clean and restart. An empty 0x00 reply is read as protocol version 1.0.
            Assert.Equal("1.2", Driver.GetVersion());
            AssertSent(2, 0, "");
            Assert.Equal(new Version(1, 0), Driver.GetProtocolVersion());
            AssertSent(0, 0, "");
        }

        [Fact]
        public void NonZeroResultThrows()
        {
            // Result code 3 makes GetStatus throw even though data is present. GetVersion and
            // MemoryClean have no reply set, so the device answers 0xFF, which GetVersion turns
            // into an exception and MemoryClean into false.
            Reply(7, "01", 3);
            Assert.Throws<InvalidOperationException>(() => Driver.GetStatus());
            Assert.Throws<InvalidOperationException>(() => Driver.GetVersion());
            Assert.False(Driver.MemoryClean());
        }
    }

    [Collection("Devices")]
    public class SensorsBoardTests : StandInFixture
    {
        IUltrasoundDebugDevice Driver
        {
            get { return (IUltrasoundDebugDevice)Port; }
        }

        /// <summary>
        /// No key is set for this board, so every frame in these tests has flags 0.
        /// </summary>
        public SensorsBoardTests()
            : base(DeviceNameDefines.SensorsBoard, "/dev/ttyUSB2")
        {
        }

        [Fact]
        public void Spectrometr()
        {
            Reply(9, "");
            Driver.ToggleSpectrometr(true);
            AssertSent(9, 0, "01 3E 3C 32 00 04 9B 01 00 10 0A");
            Assert.Equal(0x0f, Last.Version);
            // After six leading bytes come 02, equal to the number of records, and two four-byte
            // records, each an LED id followed by three data bytes.
            Reply(0x0a, "00 0100 0800 00 02 21AABBCC 22DDEEFF");
            SpectrometrResult[] data = Driver.GetSpectrometrData().ToArray();
            Assert.Equal(new byte[] { 0x21, 0x22 }, data.Select(r => r.LedId));
            Assert.Equal(Hex("DDEEFF"), data[1].Data);
        }

        [Fact]
        public void PulseAndOxy()
        {
            Reply(0x0b, "0063");
            // The two-byte reply 0063 yields 0x63 = 99, and the request is A5 followed by 02 for
            // the arguments (false, true).
            Assert.Equal(0x63, Driver.GetPulseAndOxy(false, true));
            AssertSent(0x0b, 0, "A502");
            Reply(0x19, "");
            // SetupPulse sends its three arguments as one byte each.
            Driver.SetupPulse(1, 2, 3);
            AssertSent(0x19, 0, "010203");
        }

        [Fact]
        public void ToggleFreqSendsBinaryIntegers()
        {
            Reply(0x0c, "");
            // Each argument goes out as a four-byte little-endian integer: true becomes 00000000,
            // 1000 = 0x3E8 becomes E8030000, and 5 becomes 05000000.
            Driver.ToggleFreq(true, 1000, 5);
            AssertSent(0x0c, 0, "00000000 E8030000 05000000");
        }

        [Fact]
        public void Ecg()
        {
            Reply(0x0e, "");
            // RunEcg sends 01 and then its argument as a little-endian short (250 = 0xFA). StopEcg
            // sends 00 and 0x32 = 50 in the same layout.
            Driver.RunEcg(250);
            AssertSent(0x0e, 0, "01FA00");
            Driver.StopEcg();
            AssertSent(0x0e, 0, "003200");
            // The samples are the trailing little-endian shorts 0100 and FFFF, read as 1 and -1;
            // the 0400 just before them equals their byte count.
            Reply(0x0f, "00 0000 0400 0100 FFFF");
            Assert.Equal(new short[] { 1, -1 }, Driver.GetRawEcg());
        }

        [Fact]
        public void Sgr()
        {
            // RunSgr uses command 0x0e like the ECG calls, with 02 first. StopSgr sends the same
            // 003200 frame and reads min, max and average from the reply as little-endian shorts
            // 1, 9 and 5.
            Reply(0x0e, "0100 0900 0500");
            Driver.RunSgr(100);
            AssertSent(0x0e, 0, "026400");
            UltrasoundMinMaxResult result = Driver.StopSgr();
            AssertSent(0x0e, 0, "003200");
            Assert.Equal(new short[] { 1, 9, 5 }, new[] { result.Min, result.Max, result.Avr });
        }

        [Fact]
        public void Fingerprint()
        {
            Reply(0x10, "");
            Driver.ToggleFingerprint(true);
            AssertSent(0x10, 0, "A501");
            // GetFingerprintImage(3) sends 3 as a four-byte integer and returns the three bytes
            // that follow the reply's first seven.
            Reply(8, "01 0300 0300 0000 AABBCC");
            Assert.Equal(Hex("AABBCC"), Driver.GetFingerprintImage(3));
            AssertSent(8, 0, "03000000");
        }

        [Fact]
        public void TemperatureAndHumidity()
        {
            // Only the last two bytes are non-zero: 6D01 is little-endian 365, returned as 36.5.
            // For humidity, the single byte 0x37 = 55 gives 55.
            Reply(0x11, "0000 0000 6D01");
            Assert.Equal(36.5f, Driver.ToggleTemperature(false));
            AssertSent(0x11, 0, "A500");
            Reply(0x12, "0000 37");
            Assert.Equal(55f, Driver.ToggleHumidity(false));
            AssertSent(0x12, 0, "A500");
        }

        [Fact]
        public void InitActivateStatusAndCodes()
        {
            Reply(0x13, "");
            Reply(0x17, "");
            Reply(7, "0102");
            Reply(4, "");
            // Activation uses command 0x17 on this board and sends the code as bare ASCII.
            // InitCodes joins serial and code (53 41) into one frame, and the null last string
            // adds nothing.
            Driver.Init(true);
            AssertSent(0x13, 0, "A501");
            Assert.True(Driver.Activate("AB"));
            AssertSent(0x17, 0, "4142");
            Assert.Equal(Hex("0102"), Driver.GetStatus().Data);
            Assert.True(Driver.InitCodes("S", new[] { "A" }, null));
            AssertSent(4, 0, "5341");
        }
    }

    [Collection("Devices")]
    public class UltraSoundTests : StandInFixture
    {
        UltraSoundBinaryDevice Driver
        {
            get { return (UltraSoundBinaryDevice)Port; }
        }

        public UltraSoundTests()
            : base(DeviceNameDefines.UltraSound, "/dev/ttyUSB3")
        {
        }

        [Fact]
        public void InitCodesSendsSerialThenCodes()
        {
            Reply(4, "");
            Assert.True(Driver.InitCodes("S", new[] { "A", "B" }, "U"));
            // Unlike the satellite, this driver sends two frames with command 4: the serial alone,
            // then the codes joined with the last string. Requests holds only these two, so
            // opening the driver sent no frame.
            Assert.Equal(new[] { "4:S", "4:ABU" }, Stand.Requests.Select(p => p.Command + ":" + Encoding.ASCII.GetString(p.DataBlock)));
            Assert.True(Driver.InitCodes("S", new[] { "A" }, null));
            AssertSent(4, 0, "41");
        }

        [Fact]
        public void ServiceCommands()
        {
            Reply(2, "7632");
            Reply(3, "0A0B");
            Reply(5, "");
            Reply(6, "");
            // GetVersion reads the reply as ASCII (76 32 is v2), and GetSerialBytes returns the
            // raw reply. MemoryClean sends the lone byte A5, and these frames carry version 0x0d.
            Assert.Equal("v2", Driver.GetVersion());
            Assert.Equal(Hex("0A0B"), Driver.GetSerialBytes());
            Assert.True(Driver.MemoryClean());
            AssertSent(5, 0, "A5");
            Assert.True(Driver.Restart());
            AssertSent(6, 0, "");
            Assert.Equal(0x0d, Last.Version);
        }

        [Fact]
        public void PlazmaOperationsThrow()
        {
            // No replies are set here, and each of the three calls ends in
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => Driver.SetPlazmaTask(1, 2, 3, 4, "t"));
            Assert.Throws<InvalidOperationException>(() => Driver.ClearPlazmaTaskList());
            Assert.Throws<InvalidOperationException>(() => Driver.TogglePlazmaWork(true));
        }
    }
}
