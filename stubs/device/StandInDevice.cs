// Stand-in for the real device (satellite, sensors board or ultrasound unit): answers the binary
// protocol on one end of a socat pty pair from a table of replies.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using iolib;
using iolib.Cryptography;
using Microsoft.Win32;

namespace DeviceStandIn
{
    /// <summary>
    /// Makes the pty pair, registers "name (link)" as Windows records a USB serial device, prints
    /// and records every request (payload decrypted) and answers it from its replies; command 0x14
    /// derives the AES key from the init data, the secret, the 0x03 reply and the default salt.
    /// </summary>
    public class StandInDevice : IDisposable
    {
        private const byte ERR_UNKNOWN = 0xFF;

        private readonly string name;
        private readonly string link;
        private readonly byte[] secret;
        private readonly byte[] defaultSalt;
        private readonly string peer;
        private readonly string usbKey;
        private readonly Dictionary<byte, Tuple<byte, byte[]>> replies = new Dictionary<byte, Tuple<byte, byte[]>>();
        private byte[] aesKey;
        private Process socat;
        private SerialPort port;
        private Thread reader;
        private volatile bool running;

        public StandInDevice(string name, string link, byte[] secret, byte[] defaultSalt)
        {
            this.name = name;
            this.link = link;
            this.secret = secret;
            this.defaultSalt = defaultSalt;
            peer = Path.Combine(Path.GetTempPath(), "standin-" + Path.GetFileName(link));
            usbKey = @"SYSTEM\CurrentControlSet\Enum\USB\StandIn_" + Path.GetFileName(link);
        }

        /// <summary>
        /// Every request received, its data block decrypted.
        /// </summary>
        public List<Packet> Requests { get; } = new List<Packet>();

        /// <summary>
        /// Lines "name ...", "link ...", "key hex", "salt hex", then "cmd result [data]" in hex;
        /// blank lines and lines starting with # are skipped.
        /// </summary>
        public static StandInDevice Load(string path)
        {
            string[][] lines = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToArray();
            Func<string, string> field = key => string.Join(" ", lines.First(l => l[0] == key).Skip(1));
            StandInDevice device = new StandInDevice(field("name"), field("link"), Hex(field("key")), Hex(field("salt")));
            foreach (string[] line in lines.Where(l => l[0].Length == 2))
                device.SetReply(Convert.ToByte(line[0], 16), Convert.ToByte(line[1], 16), Hex(string.Concat(line.Skip(2))));
            return device;
        }

        public static byte[] Hex(string hex)
        {
            hex = hex.Replace(" ", "");
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
        }

        public void SetReply(byte command, byte result, byte[] data)
        {
            lock (replies)
                replies[command] = Tuple.Create(result, data != null && data.Length > 0 ? data : null);
        }

        public void Start()
        {
            File.Delete(peer);
            socat = Process.Start("socat", "PTY,link=" + link + ",raw,echo=0 PTY,link=" + peer + ",raw,echo=0");
            for (int i = 0; i < 100 && !(File.Exists(link) && File.Exists(peer)); i++)
                Thread.Sleep(50);

            port = new SerialPort(peer, name == DeviceNameDefines.Satellite ? 12500 : 1000000, Parity.Odd, 8, StopBits.Two);
            port.ReadTimeout = 100;
            port.Open();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(usbKey + "\\0"))
                key.SetValue("FriendlyName", name + " (" + link + ")");

            running = true;
            reader = new Thread(Serve) { IsBackground = true };
            reader.Start();
        }

        private void Serve()
        {
            while (running)
            {
                try
                {
                    Answer(Packet.Read(port.BaseStream));
                }
                catch (TimeoutException)
                {
                }
                catch (EndOfStreamException)
                {
                    // socat has ended (Ctrl+C reaches it too).
                    return;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                }
            }
        }

        private void Answer(Packet request)
        {
            bool encrypted = request.IsEncrypted && aesKey != null;
            if (encrypted && request.DataBlock != null)
                request.DataBlock = Aes.Decrypt(request.DataBlock, aesKey);
            Console.WriteLine("request {0:X2} flags {1:X2} data {2}", request.Command, request.Flags,
                request.DataBlock == null ? "-" : BitConverter.ToString(request.DataBlock).Replace("-", " "));
            lock (Requests)
                Requests.Add(request);

            Tuple<byte, byte[]> reply;
            lock (replies)
            {
                if (!replies.TryGetValue(request.Command, out reply))
                    reply = Tuple.Create(request.Command == 0x14 ? (byte)0 : ERR_UNKNOWN, (byte[])null);
                if (request.Command == 0x14)
                {
                    Tuple<byte, byte[]> serial;
                    replies.TryGetValue(0x03, out serial);
                    aesKey = Aes.GenerateKey(request.DataBlock ?? new byte[0], secret, serial?.Item2 ?? new byte[0], defaultSalt);
                }
            }

            Packet response = new Packet
            {
                Version = request.Version,
                Command = request.Command,
                Flags = (byte)(encrypted ? Packet.FLAG_ENCRYPTED : 0),
                ResultCode = reply.Item1,
                DataBlock = encrypted && reply.Item2 != null ? Aes.Encrypt(reply.Item2, aesKey) : reply.Item2,
            };
            byte[] frame = response.ToBytes();
            port.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// Stops answering, removes the registry key and ends socat.
        /// </summary>
        public void Dispose()
        {
            running = false;
            reader?.Join();
            port?.Close();
            Registry.LocalMachine.DeleteSubKeyTree(usbKey, false);
            if (socat != null)
            {
                if (!socat.HasExited)
                {
                    socat.Kill();
                    socat.WaitForExit();
                }
                socat.Dispose();
                File.Delete(link);
                File.Delete(peer);
            }
        }
    }
}
