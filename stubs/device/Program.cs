// Stand-in for the real device: runs StandInDevice from a reply file until Ctrl+C or end of input.
using System;
using System.Threading;

namespace DeviceStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: DeviceStandIn.exe <reply file>");
                return;
            }
            using (StandInDevice device = StandInDevice.Load(args[0]))
            using (ManualResetEvent stop = new ManualResetEvent(false))
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                new Thread(() =>
                {
                    while (Console.ReadLine() != null)
                    {
                    }
                    stop.Set();
                }) { IsBackground = true }.Start();

                device.Start();
                Console.WriteLine("stand-in device ready; Ctrl+C or end of input stops it");
                stop.WaitOne();
            }
        }
    }
}
