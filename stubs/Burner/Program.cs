// Stand-in for Burner.exe, the maker's programmer tool (ESBurner) that drives ES-Link/ES10M programmers
// over USB. 005 QUAVONIX.UpdateDevice starts it as "Burner.exe -" and talks to it line by line over
// stdin/stdout; this program answers those commands from its own state instead of real hardware:
//   <folder of Burner.exe>\devices\<name>   one file per connected programmer; it holds the timing
//                                          data last written to that programmer
//   <folder of Burner.exe>\timing\<chip>    the timing data the tool has for each chip it supports
// Commands (each answered, then the prompt again):
//   -d                   "设备列表：<name>;<name>..." or "无有效设备"
//   -s;<device>;<chip>   writes the chip's timing to the device in four parts, printing 25, 50, 75, 100,
//                        then "时序更新成功"; "不支持指定芯片" for an unknown chip; a line with "失败"
//                        when the device is not connected
//   -q                   ends the program
// Started with a programmer's name instead of "-" (011's Tools menu: "Burner.exe HR10M"), the tool opens
// its window for that programmer: here it stays running, as that window would, until it is ended (2 min at most).
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Burner
{
    static class Program
    {
        const string Prompt = "请输入命令：";

        static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            Console.InputEncoding = new UTF8Encoding(false);
            string home = AppDomain.CurrentDomain.BaseDirectory;
            string devices = Path.Combine(home, "devices");
            string timing = Path.Combine(home, "timing");

            if (args.Length > 0 && args[0] != "-")
            {
                System.Threading.Thread.Sleep(TimeSpan.FromMinutes(2));
                return 0;
            }
            Console.WriteLine(Prompt);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] cmd = line.Trim().Split(';');
                if (cmd[0] == "-q")
                    return 0;
                if (cmd[0] == "-d")
                {
                    string[] names = Directory.Exists(devices)
                        ? Directory.GetFiles(devices).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray()
                        : new string[0];
                    Console.WriteLine(names.Length == 0 ? "无有效设备" : "设备列表：" + string.Join(";", names));
                }
                else if (cmd[0] == "-s" && cmd.Length == 3)
                {
                    UpdateTiming(Path.Combine(devices, cmd[1]), Path.Combine(timing, cmd[2]));
                }
                else
                {
                    Console.WriteLine("命令错误：" + line);
                }
                Console.WriteLine(Prompt);
            }
            return 0;
        }

        static void UpdateTiming(string device, string chipTiming)
        {
            if (!File.Exists(device))
            {
                Console.WriteLine("设备未连接，时序更新失败");
                return;
            }
            if (!File.Exists(chipTiming))
            {
                Console.WriteLine("不支持指定芯片");
                return;
            }
            byte[] data = File.ReadAllBytes(chipTiming);
            using (FileStream target = new FileStream(device, FileMode.Create, FileAccess.Write))
            {
                for (int part = 1; part <= 4; part++)
                {
                    int from = data.Length * (part - 1) / 4, to = data.Length * part / 4;
                    target.Write(data, from, to - from);
                    target.Flush();
                    Console.WriteLine(part * 25);
                }
            }
            Console.WriteLine("时序更新成功");
        }
    }
}
