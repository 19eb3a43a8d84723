/*
 * Drives an ultrasound device over a 1,000,000 baud serial link with 500 read and write timeouts,
 * sending commands through the inherited ProcessCommand. Queries throw on a failing ResultCode and
 * commands return a bool. The ICyvotroDevice status, AES, urmium and measure members, and the
 * plazma methods, always throw InvalidOperationException.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace iolib.DeviceImplementations
{
    class UltraSoundBinaryDevice : BasicBinaryDevice, ICyvotroDevice
    {
        public bool IsMedical { get; protected set; }

        public UltraSoundBinaryDevice(DeviceDescription deviceDesc)
            : base(deviceDesc)
        {
            IsMedical = false;
            Packet.AutoFillVersion = 0x0D;
        }

        protected override void SetPortConfig()
        {
            ReadTimeout = 500;
            WriteTimeout = 500;
            DataBits = 8;
            StopBits = StopBits.Two;
            Parity = Parity.Odd;
            BaudRate = 1000000;
        }

        public void Write(byte[] buffer)
        {
            WriteBytes(buffer);
        }



        public string GetVersion()
        {
            Packet response = ProcessCommand(0x02, null, false);

            if (response.ResultCode != ERR_NONE)
                throw new InvalidOperationException();

            return Encoding.ASCII.GetString(response.DataBlock);
        }

        public string GetSerial()
        {
            Packet response = ProcessCommand(0x03, null, false);

            if (response.ResultCode != ERR_NONE)
                throw new InvalidOperationException();

            return System.Text.Encoding.ASCII.GetString(response.DataBlock);
        }

        public byte[] GetSerialBytes()
        {
            Packet response = ProcessCommand(0x03, null, false);

            if (response.ResultCode != ERR_NONE)
                throw new InvalidOperationException();

            return response.DataBlock;
        }

        /// <summary>
        /// Uses the reply packet's Version field rather than its data block; the minor part is
        /// always 0.
        /// </summary>
        public Version GetProtocolVersion()
        {
            Packet response = ProcessCommand(0x00, null, false);

            if (response.ResultCode != ERR_NONE)
                throw new InvalidOperationException();

            return new Version(response.Version, 0);
        }

        public bool MemoryClean()
        {
            Packet response = ProcessCommand(0x05, new byte[] { 0xa5 }, false);

            return response.ResultCode == ERR_NONE;
        }

        /// <summary>
        /// Sends two 0x04 commands: the serial alone first, then the activation codes and unblock
        /// code joined with no separators. The second is sent even when the first fails, and true
        /// needs both result codes to be ERR_NONE.
        /// </summary>
        public bool InitCodes(string serial, string[] activationCodes, string unblockCode)
        {
            using (MemoryStream rawPacket = new MemoryStream())
            {
                byte[] serialBytes = System.Text.Encoding.ASCII.GetBytes(serial);
                Packet response1 = ProcessCommand(0x04, serialBytes, false);
                foreach (string code in activationCodes)
                {
                    byte[] codeBytes = System.Text.Encoding.ASCII.GetBytes(code);
                    rawPacket.Write(codeBytes, 0, codeBytes.Length);
                }
                // Unlike the other devices, the unblock code is always written; a null code adds
                // nothing.
                byte[] unblockBytes = System.Text.Encoding.ASCII.GetBytes(unblockCode ?? string.Empty);
                rawPacket.Write(unblockBytes, 0, unblockBytes.Length);
                byte[] data = rawPacket.ToArray();

                Packet response2 = ProcessCommand(0x04, data, false);

                return response1.ResultCode == ERR_NONE && response2.ResultCode == ERR_NONE;
            }
        }

        public bool Restart()
        {
            Packet response = ProcessCommand(0x06, null, false);

            return response.ResultCode == ERR_NONE;
        }

        /// <summary>
        /// The payload is 7 bytes: the start flag, freq as 4 unsigned bytes and cycle as 2 unsigned
        /// bytes, in BitConverter host order; a negative freq such as -1 goes out as 0xFFFFFFFF. On
        /// a failing code a message box shows the code before the exception.
        /// </summary>
        public void ToggleUltraSoundWork(bool start, int freq, short cycle)
        {
            byte startByte = (byte)(start ? 1 : 0);
            byte[] freqHz = BitConverter.GetBytes((UInt32)freq);
            byte[] cycleBytes = BitConverter.GetBytes((UInt16)cycle);

            using (MemoryStream rawPacket = new MemoryStream())
            {
                rawPacket.WriteByte(startByte);
                rawPacket.Write(freqHz, 0, freqHz.Length);
                rawPacket.Write(cycleBytes, 0, cycleBytes.Length);
                Packet response = ProcessCommand(8, rawPacket.ToArray(), false);
                if (response.ResultCode != ERR_NONE)
                {
                    System.Windows.MessageBox.Show(response.ResultCode.ToString());
                    throw new InvalidOperationException();
                }
            }
        }


        /// <summary>
        /// This and each member below always throw, whatever the arguments.
        /// </summary>
        public byte SetAesKey(byte[] key, byte[] defaultSalt, byte[] salt)
        {
            throw new InvalidOperationException();
        }

        public void InitUrmium()
        {
            throw new InvalidOperationException();
        }

        public DeviceStatus GetStatus()
        {
            throw new InvalidOperationException();
        }

        public byte WriteMeasureCommand()
        {
            throw new InvalidOperationException();
        }

        public void SetPlazmaTask(int freqStart, int freqEnd, short time, byte distance, string name)
        {
            throw new InvalidOperationException();
        }

        public void ClearPlazmaTaskList()
        {
            throw new InvalidOperationException();
        }

        public void TogglePlazmaWork(bool start)
        {
            throw new InvalidOperationException();
        }
    }
}
