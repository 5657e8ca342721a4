using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using draleLia.iDebugger;
using WeldeLia;
using Xunit;

namespace iDebugger.Tests
{
    /// <summary>Collects what 012 logs, as 004's logger would.</summary>
    public class TestLog : ILog
    {
        /// <summary>
        /// A concurrent queue lets the back end log from its own threads while a failed assertion
        /// reads the lines.
        /// </summary>
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
        public void LogMessage(string msg) { Lines.Enqueue(msg); }
        public void LogDebugMessage(string msg) { Lines.Enqueue(msg); }
        public void LogException(Exception e) { Lines.Enqueue(e.ToString()); }
        /// <summary>
        /// Errors are marked with an "error: " prefix; the hide flag is ignored.
        /// </summary>
        public void LogError(string msg, bool hide = false) { Lines.Enqueue("error: " + msg); }
        public void LogError2(string msg) { Lines.Enqueue("error: " + msg); }
    }

    /// <summary>
    /// A debug session driven the way 004 (iDebugEngine Utils.LaunchDevice, then the engine)
    /// drives 012: a new DebugProcessControl with the shared Instance's Logger set, GetDeviceInfo,
    /// Open, Initialize(metadata) for the probe, then Initialize(metadata, callback) for the
    /// program; stops come back through the callback.
    /// </summary>
    public sealed class Session : IDisposable
    {
        public readonly Probe Probe;
        public readonly Target Target;
        public readonly DebugProcessControl Control;
        public readonly TestLog Log = new TestLog();
        /// <summary>
        /// Message and value pairs reported through the metadata's progress callback, in arrival
        /// order.
        /// </summary>
        public readonly ConcurrentQueue<Tuple<string, int>> Progress = new ConcurrentQueue<Tuple<string, int>>();
        /// <summary>
        /// Each callback's message code and parameters; blocking so the test can wait for the next
        /// one with a timeout.
        /// </summary>
        readonly BlockingCollection<Tuple<int, int[]>> events = new BlockingCollection<Tuple<int, int[]>>();
        public readonly Metadata Metadata;

        public IDebugProcess Debug { get { return Control; } }
        public IDeviceProcess Device { get { return Control; } }

        public Session(int file_type = 1, Action<Metadata> change = null)
        {
            // Starting the probe first sets COMM_TCP_DEVICES before any device listing.
            Probe = new Probe();
            Target = new Target(file_type);
            Control = new DebugProcessControl();
            // The logger goes on the shared Instance, not on the new Control.
            DebugProcessControl.Instance.Logger = Log;
            Metadata = Target.Metadata(Probe.HR10M, (message, value) => Progress.Enqueue(Tuple.Create(message, value)));
            // Lets a test change the metadata before Start uses it.
            change?.Invoke(Metadata);
        }

        /// <summary>Finds the stand-in among the listed devices and opens it.</summary>
        public void Open()
        {
            DeviceInfo[] devices;
            Assert.Equal(Debug_Constant.S_OK, Device.GetDeviceInfo(Metadata, out devices));
            DeviceInfo probe = devices.Single(d => d.Name == Probe.Name);
            Assert.Equal(Debug_Constant.S_OK, Device.Open(probe));
        }

        /// <summary>Open, prepare the probe, load and download the program.</summary>
        public Session Start()
        {
            Open();
            // The probe is initialized before the program is loaded with the event callback.
            Assert.Equal(Debug_Constant.S_OK, Device.Initialize(Metadata));
            Assert.Equal(Debug_Constant.S_OK, Debug.Initialize(Metadata, OnDebug));
            return this;
        }

        public void OnDebug(int msg, int[] parms)
        {
            events.Add(Tuple.Create(msg, parms));
        }

        /// <summary>The next event the callback got; fails after 10 s.</summary>
        public Tuple<int, int[]> NextEvent()
        {
            Tuple<int, int[]> e;
            Assert.True(events.TryTake(out e, 10000), "no debug event within 10 s; log:\n" + string.Join("\n", Log.Lines));
            return e;
        }

        /// <summary>Waits for the run-stopped event and gives the PC it stopped at.</summary>
        public int WaitStop()
        {
            Tuple<int, int[]> e = NextEvent();
            Assert.Equal(iConstants.RunStoppedCall, e.Item1);
            // A plain run stop carries exactly two zero parameters.
            Assert.Equal(new[] { 0, 0 }, e.Item2);
            return Pc();
        }

        public bool NoEventFor(int ms)
        {
            Tuple<int, int[]> e;
            // Returns true when nothing arrives within ms; an event that does arrive is taken off
            // the queue.
            return !events.TryTake(out e, ms);
        }

        public int Pc()
        {
            byte[] value;
            Assert.Equal(Debug_Constant.S_OK, Debug.ReadRegisters(Debug_Constant.D_CurrentPC, out value));
            // Reads the PC from the first 4 bytes of the register value.
            return BitConverter.ToInt32(value, 0);
        }

        public int RunTo(int line)
        {
            BreakpointInfo bp = new BreakpointInfo(BreakpointInfo.BreakpointType.CodeFileLine, 0, Target.Source, line, null);
            Assert.Equal(Debug_Constant.S_OK, Debug.SetBreakpoint(bp));
            Assert.Equal(Debug_Constant.S_OK, Debug.Execute());
            int pc = WaitStop();
            // The breakpoint is removed after the stop so later runs do not halt at the same line.
            Assert.Equal(Debug_Constant.S_OK, Debug.RemoveBreakpoint(bp));
            return pc;
        }

        public byte[] Read(uint address, int size)
        {
            Dictionary<uint, byte[]> buffer;
            Assert.Equal(Debug_Constant.S_OK, Debug.ReadMemory(address, size, out buffer));
            // ReadMemory keys its result by start address, so the read block is found under
            // address.
            return buffer[address];
        }

        public SymbolInfo Symbol(string expression)
        {
            SymbolInfo info;
            Assert.Equal(Debug_Constant.S_OK, Debug.GetSymbolInfo(expression, out info));
            return info;
        }

        public void Dispose()
        {
            // Closing the control before stopping the probe lets it close its connection while the
            // simulator is still running.
            Control.Close();
            Probe.Dispose();
            Target.Dispose();
        }
    }
}
