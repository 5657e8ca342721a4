// ProbeSim: stands in for the ICD / ES-Link II / ES-Link II Pro / HR10M / ICE probes (and the
// ES-Link ARM probe LinkServer drives), which are USB hardware behind SiUSBXp.dll, WinUSB or HID,
// each with a target chip on it. It listens on 127.0.0.1 at the port given, reads the same
// Prot\<type>.prot file the host's CommunicationDLL loads, and answers every frame as the probe
// would, from the state of its own probe and chip: 8-bit HR chip for types 0x103, 0x200, 0x501,
// 0x603, 0x604; Cortex-M chip behind SWD for type 0x701. The host reaches it through
// CommunicationDLL's TCPComm with the device name "127.0.0.1:<port>".
//
//   ProbeSim.exe --port <n> [--type <device type, decimal or 0x..>] [--prot <folder of .prot files>]
//                [--chip-id <0x..>] [--voltage <mV>]
//
// Port 0 picks a free port. The first line printed is "listening on 127.0.0.1:<port>".
using System;
using System.IO;
using System.Threading;

namespace ProbeSim
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = -1;
            uint type = 0x603, chip_id = 0, voltage = 3300;
            string prot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Prot");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--port": port = int.Parse(value); break;
                    case "--type": type = ProtFile.Number(value); break;
                    case "--prot": prot = value; break;
                    case "--chip-id": chip_id = ProtFile.Number(value); break;
                    case "--voltage": voltage = ProtFile.Number(value); break;
                    default: return Usage();
                }
            }
            if (port < 0 || args.Length % 2 != 0)
            {
                return Usage();
            }

            Server server = Server.Start(port, type, prot, chip_id, voltage);
            Console.WriteLine("listening on 127.0.0.1:" + server.Port);
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        static int Usage()
        {
            Console.Error.WriteLine("usage: ProbeSim --port <n> [--type <id>] [--prot <dir>] [--chip-id <id>] [--voltage <mV>]");
            return 2;
        }
    }
}
