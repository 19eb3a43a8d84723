using System;
using System.IO.Ports;
using iolib.Cryptography;

namespace iolib
{
    /// <summary>
    /// Serial port of a device that speaks the binary packet protocol; each driver sets its own
    /// port settings in SetPortConfig.
    /// </summary>
    public abstract class BasicBinaryDevice : SerialPort
    {
        protected const byte ERR_NONE = 0;

        protected static readonly Random Random = new Random();

        protected BasicBinaryDevice(DeviceDescription deviceDesc)
            : base(deviceDesc.PortName)
        {
            SetPortConfig();
        }

        protected abstract void SetPortConfig();

        public bool IsConnected()
        {
            return IsOpen;
        }

        protected void WriteBytes(byte[] buffer)
        {
            Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Sends one command and reads its reply. When encrypted is set, a non-empty data block
        /// goes out encrypted with CyvotroAes.AesKey, and a reply block flagged as encrypted is
        /// decrypted with it.
        /// </summary>
        protected Packet ProcessCommand(byte command, byte[] data, bool encrypted)
        {
            bool encrypt = encrypted && data != null && data.Length > 0;
            Packet request = new Packet
            {
                Version = Packet.AutoFillVersion,
                Command = command,
                Flags = (byte)(encrypted ? Packet.FLAG_ENCRYPTED : 0),
                DataBlock = encrypt ? Aes.Encrypt(data, CyvotroAes.AesKey) : data,
            };
            DiscardInBuffer();
            WriteBytes(request.ToBytes());

            Packet response = Packet.Read(BaseStream);
            if (encrypted && response.IsEncrypted && response.DataBlock != null)
                response.DataBlock = Aes.Decrypt(response.DataBlock, CyvotroAes.AesKey);
            return response;
        }
    }
}
