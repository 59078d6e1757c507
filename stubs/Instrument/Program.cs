// Plain stand-in for the nanoparticle emission tester instrument: serves its commands on
// 127.0.0.1 until Enter is pressed or the process is stopped.
//   Instrument.exe [port] [--model M] [--serial S] [--firmware F] [--id V]
using System;
using System.Threading;

namespace Instrument
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var server = new InstrumentServer();
            int port = 3602;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : string.Empty;
                switch (args[i])
                {
                    case "--model": server.Model = value; i++; break;
                    case "--serial": server.Serial = value; i++; break;
                    case "--firmware": server.FirmwareVersion = value; i++; break;
                    case "--id": server.DeviceId = value; i++; break;
                    default:
                        if (!int.TryParse(args[i], out port))
                        {
                            Console.Error.WriteLine("usage: Instrument.exe [port] [--model M] [--serial S] [--firmware F] [--id V]");
                            return 2;
                        }
                        break;
                }
            }

            server.Start(port);
            Console.WriteLine("Instrument stand-in listening on 127.0.0.1:{0}", server.Port);
            if (Console.IsInputRedirected)
                Thread.Sleep(Timeout.Infinite);
            Console.ReadLine();
            server.Stop();
            return 0;
        }
    }
}
