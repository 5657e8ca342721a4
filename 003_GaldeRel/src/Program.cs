/*
 * Command-line entry point: reads a JSON memory-layout description and an output path, writes the
 * linker script to that path and a Default.h header one directory above it, then prints a success
 * message.
 */
using System;
using System.Diagnostics;
using System.IO;

using Newtonsoft.Json;
namespace GaldeRel
{
    class Program
    {

        static void Main(string[] args)
        {
            // Both arguments are required; with fewer the program exits silently and writes
            // nothing.
            if (args.Length < 2)
            {
                return;
            }
            string json = args[0];
            string LDFilePath = args[1];
            LDFile ld = JsonConvert.DeserializeObject<LDFile>(json);
            ld.FilePath = LDFilePath;

            // Example: an output path proj/link/app.ld puts the header at proj/Default.h.
            string dir = Directory.GetParent(Path.GetDirectoryName(ld.FilePath)).FullName;
            string path = Path.Combine(dir, "Default.h");

            Output output = new Output();
            // Both writers read the same LDFile; WriteLDFile rewrites any RAM size of "0x0" to "0"
            // before the header is generated.
            output.WriteLDFile(ld);
            output.GenerateText(ld, path);
            Console.WriteLine("LD file generated successfully");
        }

        private void Test()
        {
            LDFile l = new LDFile();

            l.Name = "example";
            l.Type = "example";

            FlashMemory[] flashs = new[] { new FlashMemory("1", "1", "1") };
            l.FlashMemories = flashs;

            RamMemory[] rams = new[] { new RamMemory("1", "1", "1") };
            l.RamMemories = rams;
            Section[] secs = new[] { new Section("1", "1", "1") };
            l.Sections = secs;
            MemoryAllocation[] mems = new[] { new MemoryAllocation("1", "1", "1", "1") };
            l.MemoryAllocations = mems;
            l.FilePath = "example";
            l.FileFormat = "example";
            l.Describe = "example";
            l.Entry = "example";
            l.Ramend = "example"; ;
            l.Heapend = "example";
            string json = JsonConvert.SerializeObject(l);

            json = json.Replace("\"", "\\\"");
            string exePath = "C:/Users/devuser/Desktop/GaldeRel/GaldeRel/bin/Debug/GaldeRel.exe";
            Process pro = new Process
            {
                StartInfo =
                {
                    FileName = exePath,
                    Arguments = json
                }
            };
            pro.Start();
            pro.WaitForExit();

        }
    }
}
