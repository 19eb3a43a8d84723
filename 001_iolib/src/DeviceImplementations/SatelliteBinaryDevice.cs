/*
 * Drives a serial device through request and response commands. Each public method builds an
 * optional byte payload, passes it with a command code to the inherited ProcessCommand, and checks
 * the returned packet's ResultCode against ERR_NONE. Queries throw InvalidOperationException on a
 * failing code, while most commands that change device state return false instead. Dates travel in
 * one six byte layout (day, month, two year bytes, hour, minute), shared by Activate,
 * GetSystemTime, SetSystemTime and each activation record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using iolib.Cryptography;

namespace iolib.DeviceImplementations
{
    class SatelliteBinaryDevice : BasicBinaryDevice, ICyvotroDevice
    {
        public SatelliteBinaryDevice(DeviceDescription deviceDesc)
            : base(deviceDesc)
        {
            IsMedical = false;
        }

        public bool IsMedical { get; protected set; }

        /// <summary>
        /// Sets the serial framing this device expects: 12500 baud, 8 data bits, odd parity, two
        /// stop bits, and read and write timeouts of 10000.
        /// </summary>
        protected override void SetPortConfig()
        {
            ReadTimeout = 10000;
            WriteTimeout = 10000;
            DataBits = 8;
            StopBits = StopBits.Two;
            Parity = Parity.Odd;
            BaudRate = 12500;
        }

        public void Write(byte[] buffer)
        {
            WriteBytes(buffer);
        }
        
        /// <summary>
        /// Returns null rather than an empty sequence when the reply has no data block. A block
        /// whose length is not a multiple of 7 throws, so a 14 byte block yields two records and a
        /// 10 byte block fails.
        /// </summary>
        public IEnumerable<ActivationInfo> GetActivationInfo()
        {
            Packet packet = ProcessCommand(0x0a, null, true);
            if (packet.ResultCode != ERR_NONE)
                throw new InvalidOperationException();
            if (packet.DataBlock == null)
                return null;
            if ((packet.DataBlock.Length % 7) != 0)
                throw new InvalidOperationException();
            int activationsCount = packet.DataBlock.Length / 7;
            ActivationInfo[] result = new ActivationInfo[activationsCount];
            for (int i = 0; i < activationsCount; i++)
            {
                byte[] record = new byte[7];
                Array.Copy(packet.DataBlock, 7 * i, record, 0, 7);
                // Each 7 byte record holds the index in byte 0, then the six byte date layout in
                // bytes 1 to 6, with the year read by BitConverter in host byte order; seconds are
                // always 0, and out-of-range fields make the DateTime constructor throw.
                result[i] = new ActivationInfo
                {
                    Index = record[0],
                    Date = new DateTime(BitConverter.ToInt16(record, 3), record[2], record[1], record[5], record[6], 0),
                };
            }
            return result;
        }


        /// <summary>
        /// Only a 6 character code passes; ASCII gives one byte per character, so the payload is
        /// always 12 bytes: the code, then the local time in the six byte date layout. A failing
        /// result code returns false rather than throwing.
        /// </summary>
        public bool Activate(string activationCode)
        {
            if (string.IsNullOrEmpty(activationCode) || (activationCode.Length != 6))
                throw new InvalidOperationException();
            DateTime systemTime = DateTime.Now;
            byte[] code = Encoding.ASCII.GetBytes(activationCode);
            byte[] year = BitConverter.GetBytes((ushort)systemTime.Year);
            byte[] data = new byte[] { (byte)systemTime.Day, (byte)systemTime.Month, year[0], year[1], (byte)systemTime.Hour, (byte)systemTime.Minute };
            byte[] payload = new byte[code.Length + data.Length];
            code.CopyTo(payload, 0);
            data.CopyTo(payload, code.Length);
            Packet packet = ProcessCommand(0x08, payload, true);
            return packet.ResultCode == ERR_NONE;
        }

        public bool Block(bool block, string unblockCode)
        {
            // The 12 character code is only checked when unblocking; a block request may leave it
            // null, and then sends the flag byte alone.
            if (!block)
            {
                if (string.IsNullOrEmpty(unblockCode) || (unblockCode.Length != 12))
                    throw new InvalidOperationException();
            }
            // When unblocking with a 12 character code the payload is 13 bytes, the flag byte then
            // the code; a block request that does pass a code sends its bytes too, with no length
            // check.
            byte[] blockBytes = Encoding.ASCII.GetBytes(unblockCode ?? string.Empty);
            byte[] payload = new byte[blockBytes.Length + 1];
            payload[0] = (byte)(block ? 1 : 0);
            blockBytes.CopyTo(payload, 1);
            Packet packet = ProcessCommand(0x09, payload, true);
            return packet.ResultCode == ERR_NONE;
        }

        /// <summary>
        /// Sends flag 1 with command 0x0d; FinishUrmium sends the same command with flag 0, since a
        /// new one byte array is zero filled.
        /// </summary>
        public void InitUrmium()
        {
            if (ProcessCommand(0x0d, new byte[] { 1 }, true).ResultCode != ERR_NONE)
                throw new InvalidOperationException();
        }

        public void FinishUrmium()
        {
            if (ProcessCommand(0x0d, new byte[1], true).ResultCode != ERR_NONE)
                throw new InvalidOperationException();
        }

        /// <summary>
        /// Costs two round trips: GetStatus is queried first, and a false IsPhonesConnected throws
        /// BioInductorException before anything is sent. The command carries one byte from
        /// Random.Next(0, 0xFF), whose upper bound is exclusive, so 0 to 254; the first reply byte
        /// is returned.
        /// </summary>
        public byte WriteMeasureCommand()
        {
            if (!GetStatus().IsPhonesConnected)
                throw new BioInductorException();
            Packet packet = ProcessCommand(0x0e, new byte[] { (byte)Random.Next(0, 0xFF) }, true);
            if (packet.ResultCode != ERR_NONE)
                throw new InvalidOperationException();
            return packet.DataBlock[0];
        }
        
        public DeviceStatus GetStatus()
        {
            Packet response = ProcessCommand(0x07, null, true);

            if (response.ResultCode != ERR_NONE)
                throw new InvalidOperationException();

            return new DeviceStatus(response.DataBlock);
        }

        /// <summary>
        /// Decodes the reply as UTF-8, while GetSerial decodes its reply as ASCII.
        /// </summary>
        public string GetVersion()
        {
            Packet response = ProcessCommand(0x02, null, false);

            if (response.ResultCode != ERR_NONE)
                throw new InvalidOperationException();

            return Encoding.UTF8.GetString(response.DataBlock);
        }

        public string GetSerial()
        {
            Packet response = ProcessCommand(0x03, null, false);

            if (response.ResultCode != ERR_NONE)
                throw new InvalidOperationException();

            return Encoding.ASCII.GetString(response.DataBlock);
        }

        public byte[] GetSerialBytes()
        {
            Packet response = ProcessCommand(0x03, null, false);

            if (response.ResultCode != ERR_NONE)
                throw new InvalidOperationException();

            return response.DataBlock;
        }

        /// <summary>
        /// Reads the reply packet's Version field rather than its data block; the minor part is
        /// always 0.
        /// </summary>
        public Version GetProtocolVersion()
        {
            Packet response = ProcessCommand(0x00, null, false);

            if (response.ResultCode != ERR_NONE)
                throw new InvalidOperationException();

            return new Version(response.Version, 0);
        }

        public DateTime GetSystemTime()
        {

            Packet response = ProcessCommand(0x0c, null, true);

            if (response.ResultCode != ERR_NONE)
                throw new InvalidOperationException();

            return new DateTime(BitConverter.ToUInt16(response.DataBlock, 2),
                                response.DataBlock[1],
                                response.DataBlock[0],
                                response.DataBlock[4],
                                response.DataBlock[5],
                                0);
        }

        /// <summary>
        /// Writes the same six byte layout GetSystemTime reads; seconds and smaller parts of the
        /// time are dropped.
        /// </summary>
        public bool SetSystemTime(DateTime time)
        {
            byte[] year = BitConverter.GetBytes((short)time.Year);
            byte[] payload = new byte[] { (byte)time.Day, (byte)time.Month, year[0], year[1], (byte)time.Hour, (byte)time.Minute };

            Packet response = ProcessCommand(0x0B, payload, true);

            return response.ResultCode == ERR_NONE;
        }

        public bool MemoryClean()
        {
            Packet response = ProcessCommand(0x05, null, true);

            return response.ResultCode == ERR_NONE;
        }

        /// <summary>
        /// Joins the ASCII bytes of the serial, every activation code and, if present, the unblock
        /// code with no separators or length prefixes, all in a single command 0x04.
        /// </summary>
        public bool InitCodes(string serial, string[] activationCodes, string unblockCode)
        {
            using (MemoryStream rawPacket = new MemoryStream())
            {
                byte[] serialBytes = Encoding.ASCII.GetBytes(serial);
                rawPacket.Write(serialBytes, 0, serialBytes.Length);

                foreach (string code in activationCodes)
                {
                    byte[] codeBytes = Encoding.ASCII.GetBytes(code);
                    rawPacket.Write(codeBytes, 0, codeBytes.Length);
                }

                if (!String.IsNullOrEmpty(unblockCode))
                {
                    byte[] unblockBytes = Encoding.ASCII.GetBytes(unblockCode);
                    rawPacket.Write(unblockBytes, 0, unblockBytes.Length);
                }

                byte[] data = rawPacket.ToArray();

                Packet response = ProcessCommand(0x04, data, true);

                return response.ResultCode == ERR_NONE;
            }
        }

        public bool Restart()
        {
            Packet response = ProcessCommand(0x06, null, true);

            return response.ResultCode == ERR_NONE;
        }

        /// <summary>
        /// CyvotroAes.Init runs first with key and defaultSalt, because the next line reads
        /// AesInitData, AesSecretData and AesDefaultSalt from CyvotroAes. The derived key is stored
        /// in CyvotroAes.AesKey, only AesInitData is sent, and the raw result code is returned
        /// rather than a bool.
        /// </summary>
        public byte SetAesKey(byte[] key, byte[] defaultSalt, byte[] salt)
        {
            CyvotroAes.Init(key, defaultSalt);

            CyvotroAes.AesKey = Aes.GenerateKey(CyvotroAes.AesInitData, CyvotroAes.AesSecretData, salt, CyvotroAes.AesDefaultSalt);

            Packet response = ProcessCommand(0x14, CyvotroAes.AesInitData, false);

            return response.ResultCode;
        }

        /// <summary>
        /// Always throws InvalidOperationException, whatever the arguments.
        /// </summary>
        public void ToggleUltraSoundWork(bool start, int freq, short cycle)
        {
            throw new InvalidOperationException();
        }
    }
}
