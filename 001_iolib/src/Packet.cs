using System;
using System.IO;

namespace iolib
{
    /// <summary>
    /// One frame of the binary protocol, both directions: 0x5A, version, command, flags, result
    /// code, a two byte little-endian data length, the data block and an XOR checksum of every
    /// byte before it.
    /// </summary>
    public class Packet
    {
        public const byte START_BYTE = 0x5A;
        public const byte FLAG_ENCRYPTED = 0x01;
        private const int HEADER_LENGTH = 7;

        /// <summary>
        /// Version written into every request; a driver sets the value its device expects.
        /// </summary>
        public static byte AutoFillVersion { get; set; } = 1;

        public byte Version { get; set; }
        public byte Command { get; set; }
        public byte Flags { get; set; }
        public byte ResultCode { get; set; }

        /// <summary>
        /// Null when the frame carries no data.
        /// </summary>
        public byte[] DataBlock { get; set; }

        public bool IsEncrypted
        {
            get { return (Flags & FLAG_ENCRYPTED) != 0; }
        }

        public byte[] ToBytes()
        {
            int length = DataBlock == null ? 0 : DataBlock.Length;
            byte[] frame = new byte[HEADER_LENGTH + length + 1];
            frame[0] = START_BYTE;
            frame[1] = Version;
            frame[2] = Command;
            frame[3] = Flags;
            frame[4] = ResultCode;
            BitConverter.GetBytes((ushort)length).CopyTo(frame, 5);
            if (length > 0)
                DataBlock.CopyTo(frame, HEADER_LENGTH);
            frame[frame.Length - 1] = Checksum(frame, frame.Length - 1);
            return frame;
        }

        /// <summary>
        /// Reads one frame; a bad start byte or checksum throws InvalidDataException.
        /// </summary>
        public static Packet Read(Stream stream)
        {
            byte[] header = ReadExactly(stream, HEADER_LENGTH);
            if (header[0] != START_BYTE)
                throw new InvalidDataException("Bad start byte");
            int length = BitConverter.ToUInt16(header, 5);
            byte[] rest = ReadExactly(stream, length + 1);

            byte[] frame = new byte[HEADER_LENGTH + length + 1];
            header.CopyTo(frame, 0);
            rest.CopyTo(frame, HEADER_LENGTH);
            if (Checksum(frame, frame.Length - 1) != frame[frame.Length - 1])
                throw new InvalidDataException("Bad checksum");

            Packet packet = new Packet
            {
                Version = header[1],
                Command = header[2],
                Flags = header[3],
                ResultCode = header[4],
            };
            if (length > 0)
            {
                packet.DataBlock = new byte[length];
                Array.Copy(rest, packet.DataBlock, length);
            }
            return packet;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read <= 0)
                    throw new EndOfStreamException();
                offset += read;
            }
            return buffer;
        }

        private static byte Checksum(byte[] frame, int count)
        {
            byte sum = 0;
            for (int i = 0; i < count; i++)
                sum ^= frame[i];
            return sum;
        }
    }
}
