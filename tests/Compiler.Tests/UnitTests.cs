/*
 * Checks two parts of the compiler library. The first is the synchronous and asynchronous process
 * runners, including a tool path that cannot start. The second is the generation of Default.ld
 * from the memory layout held in MainViewModel's static collections. The LD test changes
 * process-wide state (the current SynchronizationContext, those collections and
 * Configuration.OutputPath) and puts the context back in finally.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using Xunit;
using static Compiler.LdFile;

namespace Compiler.Tests
{
    public class UnitTests
    {
        /// <summary>
        /// The process runner (CProcess) queues a tool's streams for the Print callback, calls it
        /// once, and a tool that cannot start is a failure the pool can report.
        /// </summary>
        [Fact]
        public void RunnerQueuesOutputAndPrintsOnce()
        {
            int prints = 0;
            string seen = null;
            // The shell writes one line to each stream and exits with 3. The last argument is the
            // Print callback, which counts its calls and keeps the text it receives.
            ProcessInfo pi = new ProcessInfo("/bin/sh", "-c \"echo out1; echo err1 >&2; exit 3\"", "/", null, null,
                cp => { prints++; seen = cp.PrintStandardOuputError(); });
            SyncProcess sp = new SyncProcess(pi);
            // Execute returns the tool's exit code, 3 here. The print count is only checked after
            // WaitSyncComplete.
            Assert.Equal(3, sp.Execute());
            Utils.WaitSyncComplete(sp);
            Assert.True(sp.IsExited());
            Assert.Equal(1, prints);
            Assert.Contains("out1", seen);
            Assert.Contains("err1", seen);
            // ErrorQ holds just the stderr line, while the printed text carries both streams.
            Assert.Equal(new[] { "err1" }, sp.ErrorQ.ToArray());

            // For a path that does not exist, Execute gives a nonzero result and the process still
            // reports as exited.
            AsyncProcess ap = new AsyncProcess(new ProcessInfo("/nonexistent/tool.exe", "", "", null, null, null));
            Assert.NotEqual(0, ap.Execute());
            Assert.True(ap.IsExited());
        }

        /// <summary>
        /// The LD editor's layout goes to GaldeRel.exe (part 003), which ships beside Compiler.dll
        /// and writes &lt;output&gt;\Default.ld.
        /// </summary>
        [Fact]
        public void GenerateDefineLDFileRunsGaldeRelBesideTheTaskAssembly()
        {
            // A fresh folder per run, named from the first 8 hex digits of a GUID and deleted in
            // finally.
            string outDir = Path.Combine(Path.GetTempPath(), "hrcc-galderel-" + System.Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(outDir);
            SynchronizationContext old = SynchronizationContext.Current;
            try
            {
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(typeof(GccGenH).Assembly.Location), "GaldeRel.exe")));
                // A plain context is installed before ResetUIContext, and UIContext is then
                // expected to be non-null.
                SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
                MainViewModel.ResetUIContext();
                Assert.NotNull(MainViewModel.UIContext);
                // One flash bank of size 32768 at address 0, one RAM bank of size 8192 at
                // 0x20000000, one section placed in RAM1, and no allocations. The generated file
                // must name FLASH1 and contain the RAM address.
                MainViewModel.FlashMemories = new ObservableCollection<FlashMemory> { new FlashMemory { flashName = "FLASH1", flashAddr = "0x00000000", flashSize = 32768 } };
                MainViewModel.RamMemories = new ObservableCollection<RamMemory> { new RamMemory { ramName = "RAM1", ramAddr = "0x20000000", ramSize = 8192 } };
                MainViewModel.Sections = new ObservableCollection<Section> { new Section { Name = "ram1", Memory = "RAM1" } };
                MainViewModel.MemoryAllocations = new ObservableCollection<MemoryAllocation>();
                Configuration.OutputPath = outDir;

                new GccGenH().GenerateDefineLDFile();

                string ld = Path.Combine(outDir, "Default.ld");
                Assert.True(File.Exists(ld));
                string text = File.ReadAllText(ld);
                Assert.Contains("FLASH1", text);
                Assert.Contains("0x20000000", text);
            }
            finally
            {
                // ResetUIContext runs again and the saved context is restored, so later tests in
                // the process see the earlier context.
                MainViewModel.ResetUIContext();
                SynchronizationContext.SetSynchronizationContext(old);
                Directory.Delete(outDir, true);
            }
        }
    }
}
