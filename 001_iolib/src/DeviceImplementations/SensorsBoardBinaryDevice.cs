/*
 * Drives a sensor board over a 1,000,000 baud serial link through the inherited ProcessCommand.
 * Each method builds a small payload, sends it with a command code, throws
 * InvalidOperationException when ResultCode is not ERR_NONE, and reads the reply's DataBlock with
 * BinaryReader. Many payloads start with 0xa5 followed by a start, stop or mode byte, and one
 * command serves both starting and stopping a sensor; for temperature, humidity and SGR the stop
 * call returns the measurement. Several replies open with an id byte, a 2 byte index and a 2 byte
 * length that are skipped or used for counts.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace iolib.DeviceImplementations
{
    class SensorsBoardBinaryDevice : BasicBinaryDevice, ICyvotroDevice, IUltrasoundDebugDevice
    {
        /// <summary>
        /// Always false for this board.
        /// </summary>
        public bool IsMedical
        {
            get { return false; }
        }

        public SensorsBoardBinaryDevice(DeviceDescription deviceDesc)
            : base(deviceDesc)
        {
            Packet.AutoFillVersion = 0x0f;
        }

        /// <summary>
        /// 1,000,000 baud, 8 data bits, odd parity, two stop bits, read and write timeouts of 5000.
        /// </summary>
        protected override void SetPortConfig()
        {
            ReadTimeout = 5000;
            WriteTimeout = 5000;
            DataBits = 8;

            StopBits = System.IO.Ports.StopBits.Two;
            Parity = System.IO.Ports.Parity.Odd;
            BaudRate = 1000000;
        }

        public string GetVersion()
        {
            Packet response = ProcessCommand(0x02, null, false);

            if (response.ResultCode != ERR_NONE)
                throw new InvalidOperationException();

            return System.Text.Encoding.ASCII.GetString(response.DataBlock);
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
        /// Serial, each activation code and the optional unblock code are joined as raw ASCII bytes
        /// with no separators or lengths and sent in one command 0x04.
        /// </summary>
        public bool InitCodes(string serial, string[] activationCodes, string unblockCode)
        {
            using (MemoryStream rawPacket = new MemoryStream())
            {
                byte[] serialBytes = System.Text.Encoding.ASCII.GetBytes(serial);
                rawPacket.Write(serialBytes, 0, serialBytes.Length);
                foreach (string code in activationCodes)
                {
                    byte[] codeBytes = System.Text.Encoding.ASCII.GetBytes(code);
                    rawPacket.Write(codeBytes, 0, codeBytes.Length);
                }
                if (!String.IsNullOrEmpty(unblockCode))
                {
                    byte[] unblockBytes = System.Text.Encoding.ASCII.GetBytes(unblockCode);
                    rawPacket.Write(unblockBytes, 0, unblockBytes.Length);
                }
                byte[] data = rawPacket.ToArray();

                Packet response = ProcessCommand(0x04, data, false);

                return response.ResultCode == ERR_NONE;
            }
        }
        public bool MemoryClean()
        {
            Packet response = ProcessCommand(0x05, new byte[] { 0xa5 }, false);

            return response.ResultCode == ERR_NONE;
        }

        public bool Restart()
        {
            Packet response = ProcessCommand(0x06, null, true);

            return response.ResultCode == ERR_NONE;
        }

        /// <summary>
        /// Returns the board's own status type; the explicit ICyvotroDevice.GetStatus below
        /// forwards to this method.
        /// </summary>
        public DeviceStatusSensorsBoard GetStatus()
        {
            Packet response = ProcessCommand(0x07, null, false);

            if (response.ResultCode != ERR_NONE)
                throw new InvalidOperationException();

            return new DeviceStatusSensorsBoard(response.DataBlock);
        }

        /// <summary>
        /// blockIndex goes out as four bytes from BitConverter. The reply's 7 byte header (an id
        /// byte, then three 2 byte fields) is read and discarded, and the rest is the image block,
        /// so a 1031 byte data block gives 1024 image bytes.
        /// </summary>
        public byte[] GetFingerprintImage(int blockIndex)
        {
            Packet response = ProcessCommand(0x08, BitConverter.GetBytes(blockIndex), false);

            if (response.ResultCode != ERR_NONE)
                throw new InvalidOperationException();

            using (MemoryStream ms = new MemoryStream(response.DataBlock))
            {
                using (BinaryReader reader = new BinaryReader(ms))
                {
                    reader.ReadByte();//id
                    reader.ReadInt16(); // index
                    reader.ReadInt16();//length
                    reader.ReadInt16();//rez

                    return reader.ReadBytes(response.DataBlock.Length - 7);//image
                }
            }
        }

        /// <summary>
        /// Builds an 11 byte payload: start flag, LED list, LED power, 2 byte sample rate, sample
        /// average, 2 byte pulse width, 2 byte ADC range, buffer seconds, with the short fields in
        /// BitConverter host byte order. A stop call still sends all the configuration bytes.
        /// </summary>
        public void ToggleSpectrometr(bool isStart, byte ledList = 0x3E, byte ledPower = 0x3C, short sampleRate = 50, byte sampleAverage = 0x04, short pulseWidth = 411, short adcRange = 4096, byte bufferSeconds = 10)
        {
            using (MemoryStream rawPacket = new MemoryStream())
            {
                byte[] sampleRateBytes = BitConverter.GetBytes(sampleRate);
                byte[] pulseWidthBytes = BitConverter.GetBytes(pulseWidth);
                byte[] adcRangeBytes = BitConverter.GetBytes(adcRange);

                rawPacket.WriteByte((byte)(isStart ? 1 : 0));
                rawPacket.WriteByte(ledList);
                rawPacket.WriteByte(ledPower);

                rawPacket.Write(sampleRateBytes, 0, sampleRateBytes.Length);
                rawPacket.WriteByte(sampleAverage);

                rawPacket.Write(pulseWidthBytes, 0, pulseWidthBytes.Length);
                rawPacket.Write(adcRangeBytes, 0, adcRangeBytes.Length);

                rawPacket.WriteByte(bufferSeconds);

                Packet response = ProcessCommand(0x09, rawPacket.ToArray(), false);
                if (response.ResultCode != ERR_NONE)
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// After a 7 byte header (id, 2 byte index, 2 byte length, two more bytes), the body is
        /// read as 4 byte records of one LED id byte and 3 data bytes. The count is the header
        /// length divided by 4, so length 8 gives two results; a length larger than the block holds
        /// makes ReadByte throw EndOfStreamException.
        /// </summary>
        public IEnumerable<SpectrometrResult> GetSpectrometrData()
        {
            Packet response = ProcessCommand(0x0A, null, false);

            if (response.ResultCode != ERR_NONE)
                throw new InvalidOperationException();

            List<SpectrometrResult> results = new List<SpectrometrResult>();

            using (MemoryStream ms = new MemoryStream(response.DataBlock))
            {
                using (BinaryReader reader = new BinaryReader(ms))
                {
                    reader.ReadByte();//id
                    reader.ReadInt16(); // index
                    short length = reader.ReadInt16();//length
                    reader.ReadByte();//rez
                    reader.ReadByte();//;rec num

                    for (int i = 0; i < length / 4; i++)
                    {
                        results.Add(new SpectrometrResult
                        {
                            LedId = reader.ReadByte(),
                            Data = reader.ReadBytes(3)
                        });
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// The mode byte after 0xA5 is 1 when isPulse, else 2 when isOxy, else 0, so isPulse wins
        /// when both are true. The reply's first byte is skipped and the second is returned.
        /// </summary>
        public byte GetPulseAndOxy(bool isPulse, bool isOxy)
        {
            Packet response;
            using (MemoryStream rawPack = new MemoryStream())
            {
                rawPack.WriteByte(0xA5);

                if (isPulse)
                    rawPack.WriteByte(1);
                else if (isOxy)
                    rawPack.WriteByte(2);
                else
                    rawPack.WriteByte(0);

                response = ProcessCommand(0x0B, rawPack.ToArray(), false);

                if (response.ResultCode != ERR_NONE)
                    throw new InvalidOperationException();

            }


            using (MemoryStream ms = new MemoryStream(response.DataBlock))
            {
                using (BinaryReader reader = new BinaryReader(ms))
                {
                    reader.ReadByte();
                    return reader.ReadByte();
                }
            }
        }

        /// <summary>
        /// Sends the three bytes in argument order: background, measure, power.
        /// </summary>
        public void SetupPulse(byte background, byte measure, byte power)
        {
            Packet response = ProcessCommand(0x19, new byte[] { background, measure, power }, false);

            if (response.ResultCode != ERR_NONE)
                throw new InvalidOperationException();
        }

        /// <summary>
        /// BinaryWriter writes each value as a 4 byte int, 12 bytes in all, with cycle widened from
        /// a byte. The first int is 0 when isStart is true and 1 when false, the reverse of the
        /// flag byte in the other toggle commands here.
        /// </summary>
        public void ToggleFreq(bool isStart, int freq, byte cycle)
        {
            using (MemoryStream rawPacket = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(rawPacket))
                {
                    writer.Write(isStart ? 0 : 1);
                    writer.Write(freq);
                    writer.Write((int)cycle);
                }

                Packet response = ProcessCommand(0x0C, rawPacket.ToArray(), false);

                if (response.ResultCode != ERR_NONE)
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Shared by the four ECG and SGR methods: the payload is the start flag (1 ECG, 2 SGR, 0
        /// stop) then the frequency as 2 bytes, 3 bytes in all. The reply is returned so StopSgr
        /// can decode it.
        /// </summary>
        private Packet ToggleEcgAndSgr(byte startFlag, short ecgFreq)
        {
            using (MemoryStream rawPacket = new MemoryStream())
            {
                byte[] ecgFreqBytes = BitConverter.GetBytes(ecgFreq);
                rawPacket.WriteByte(startFlag);
                rawPacket.Write(ecgFreqBytes, 0, ecgFreqBytes.Length);

                Packet response = ProcessCommand(0x0E, rawPacket.ToArray(), false);

                if (response.ResultCode != ERR_NONE)
                    throw new InvalidOperationException();

                return response;
            }
        }

        public void RunEcg(short ecqFreq)
        {
            ToggleEcgAndSgr(1, ecqFreq);
        }

        /// <summary>
        /// Sends flag 0 with a fixed frequency of 50; StopSgr sends exactly the same payload and is
        /// the only one that reads the reply.
        /// </summary>
        public void StopEcg()
        {
            ToggleEcgAndSgr(0, 50);
        }

        public void RunSgr(short ecgFreq)
        {
            ToggleEcgAndSgr(2, ecgFreq);
        }

        /// <summary>
        /// The data block starts directly with three 2 byte values, minimum, maximum and average,
        /// with no header skipped.
        /// </summary>
        public UltrasoundMinMaxResult StopSgr()
        {
            Packet response = ToggleEcgAndSgr(0, 50);
            using (MemoryStream ms = new MemoryStream(response.DataBlock))
            {
                using (BinaryReader reader = new BinaryReader(ms))
                {
                    return new UltrasoundMinMaxResult
                    {
                        Min = reader.ReadInt16(),
                        Max = reader.ReadInt16(),
                        Avr = reader.ReadInt16(),
                    };
                }
            }
        }

        /// <summary>
        /// After the id byte and 2 byte index, a 2 byte size in bytes is read; each sample is 2
        /// bytes, so size 10 yields 5 samples and an odd size leaves its last byte unread.
        /// </summary>
        public short[] GetRawEcg()
        {
            Packet response = ProcessCommand(0x0F, null, false);

            if (response.ResultCode != ERR_NONE)
                throw new InvalidOperationException();

            using (MemoryStream ms = new MemoryStream(response.DataBlock))
            {
                using (BinaryReader reader = new BinaryReader(ms))
                {
                    reader.ReadByte();
                    reader.ReadInt16();
                    short size = reader.ReadInt16();
                    short[] results = new short[size / 2];
                    for (int i = 0; i < (size / 2); i++)
                    {
                        results[i] = reader.ReadInt16();
                    }
                    return results;
                }
            }
        }

        /// <summary>
        /// Payload is 0xA5 then 1 to start or 0 to stop; the reply is only checked for its result
        /// code.
        /// </summary>
        public void ToggleFingerprint(bool isStart)
        {
            using (MemoryStream rawPack = new MemoryStream())
            {
                rawPack.WriteByte(0xA5);
                rawPack.WriteByte((byte)(isStart ? 1 : 0));
                Packet response = ProcessCommand(0x10, rawPack.ToArray(), false);

                if (response.ResultCode != ERR_NONE)
                    throw new InvalidOperationException();

            }
        }

        /// <summary>
        /// Only a stop call decodes the reply: two 2 byte values are skipped and the third holds
        /// tenths, so 253 returns 25.3. A start call returns 0.
        /// </summary>
        public float ToggleTemperature(bool isStart)
        {
            Packet response;
            using (MemoryStream rawPack = new MemoryStream())
            {

                rawPack.WriteByte(0xa5);
                rawPack.WriteByte((byte)(isStart ? 1 : 0));

                response = ProcessCommand(0x11, rawPack.ToArray(), false);

                if (response.ResultCode != ERR_NONE)
                    throw new InvalidOperationException();
            }
            if (!isStart)
            {
                using (MemoryStream ms = new MemoryStream(response.DataBlock))
                {
                    using (BinaryReader reader = new BinaryReader(ms))
                    {
                        reader.ReadInt16();
                        reader.ReadInt16();
                        Int16 rez = reader.ReadInt16();

                        return rez / 10F;
                    }
                }

            }
            return 0f;
        }

        /// <summary>
        /// Like ToggleTemperature, but the stop reply's third byte is the value, returned as a
        /// whole-number float; a start call returns 0.
        /// </summary>
        public float ToggleHumidity(bool isStart)
        {
            Packet response;
            using (MemoryStream rawPack = new MemoryStream())
            {
                rawPack.WriteByte(0xa5);
                rawPack.WriteByte((byte)(isStart ? 1 : 0));


                response = ProcessCommand(0x12, rawPack.ToArray(), false);

                if (response.ResultCode != ERR_NONE)
                    throw new InvalidOperationException();
            }
            if (!isStart)
            {

                using (MemoryStream ms = new MemoryStream(response.DataBlock))
                {
                    using (BinaryReader reader = new BinaryReader(ms))
                    {
                        reader.ReadByte();
                        reader.ReadByte();
                        return reader.ReadByte();
                    }
                }
            }

            return 0f;
        }

        /// <summary>
        /// Sends 0xa5 and the flag with command 0x13; the reply is only checked for its result
        /// code.
        /// </summary>
        public void Init(bool isStart)
        {
            using (MemoryStream rawPack = new MemoryStream())
            {
                rawPack.WriteByte(0xa5);
                rawPack.WriteByte((byte)(isStart ? 1 : 0));

                Packet response = ProcessCommand(0x13, rawPack.ToArray(), false);

                if (response.ResultCode != ERR_NONE)
                    throw new InvalidOperationException();

            }

        }
        
        /// <summary>
        /// The code's ASCII bytes are sent with no length check; a failing result throws, so the
        /// method returns true or throws, never false.
        /// </summary>
        public bool Activate(string activationCode)
        {
            Packet response = ProcessCommand(0x17, System.Text.Encoding.ASCII.GetBytes(activationCode), false);

            if (response.ResultCode != ERR_NONE)
                throw new InvalidOperationException();

            return true;
        }

        /// <summary>
        /// Uses command 29 with mode byte 0 and still sends 200 as a 2 byte value; SetKGRSensity
        /// uses the same command with mode 1 and the caller's value. On failure a message box shows
        /// the result code before the exception; otherwise the first two reply bytes are returned.
        /// </summary>
        public UInt16 GetKGRSensity()
        {
            Packet response;

            byte[] sensity = BitConverter.GetBytes((UInt16)200);

            using (MemoryStream rawPack = new MemoryStream())
            {
                rawPack.WriteByte(0xa5);
                rawPack.WriteByte(0);
                rawPack.Write(sensity, 0, sensity.Length);

                response = ProcessCommand(29, rawPack.ToArray(), false);

                if (response.ResultCode != ERR_NONE)
                {
                    System.Windows.MessageBox.Show(response.ResultCode.ToString());
                    throw new InvalidOperationException();
                }
                return BitConverter.ToUInt16(response.DataBlock, 0);
            }
        }

        public void SetKGRSensity(UInt16 sensity)
        {
            Packet response;
            byte[] value = BitConverter.GetBytes(sensity);
            using (MemoryStream rawPack = new MemoryStream())
            {
                rawPack.WriteByte(0xa5);
                rawPack.WriteByte(1);
                rawPack.Write(value, 0, value.Length);

                response = ProcessCommand(29, rawPack.ToArray(), false);
                if (response.ResultCode != ERR_NONE)
                {
                    System.Windows.MessageBox.Show(response.ResultCode.ToString());
                    throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// The first two reply bytes are an unsigned value in tenths, so 368 returns 36.8; a
        /// failing code shows a message box before throwing.
        /// </summary>
        public float GetCurrentTemp()
        {
            Packet response = ProcessCommand(0x1E, null, false);

            if (response.ResultCode != ERR_NONE)
            {
                System.Windows.MessageBox.Show(response.ResultCode.ToString());
                throw new InvalidOperationException();
            }
            return BitConverter.ToUInt16(response.DataBlock, 0) / 10F;
        }

        public byte GetCurrentHumidity()
        {
            Packet response = ProcessCommand(0x1F, null, false);//GetHumidity

            if (response.ResultCode != ERR_NONE)
            {
                System.Windows.MessageBox.Show(response.ResultCode.ToString());
                throw new InvalidOperationException();
            }
            return response.DataBlock[0];
        }

        /// <summary>
        /// Returns 0 without contacting the device.
        /// </summary>
        public byte SetAesKey(byte[] key, byte[] defaultSalt, byte[] salt)
        {
            return 0;
        }

        /// <summary>
        /// Explicit implementation, so ICyvotroDevice callers get the board status through the
        /// DeviceStatus type while the public GetStatus keeps DeviceStatusSensorsBoard.
        /// </summary>
        DeviceStatus ICyvotroDevice.GetStatus()
        {
            return GetStatus();
        }

        /// <summary>
        /// Always throws; WriteMeasureCommand below does the same.
        /// </summary>
        public void InitUrmium()
        {
            throw new InvalidOperationException();
        }

        public byte WriteMeasureCommand()
        {
            throw new InvalidOperationException();
        }
    }
}
