using System;
using System.Linq;
using draleLia.iDebugEngine;
using iDebugger.Tests;
using WeldeLia;
using Xunit;

namespace iDebugEngine.Tests
{
    /// <summary>
    /// The engine on the 8-bit back end (012, DebuggerType 8) with the probe stand-in
    /// (stubs/ProbeSim, an HR10M probe on 127.0.0.1) and the program, debug file and chip files of
    /// tests/iDebugger.Tests (Target, Idb, Probe). The probe is chosen the way 011's device page
    /// chooses it: Utils.GetDeviceInfos, then Utils.SetDeviceInfo.
    /// </summary>
    public class Thumb8Jobs : EngineJobs, IDisposable
    {
        readonly Probe probe = new Probe();
        readonly Target target = new Target();

        public Thumb8Jobs()
        {
            // As 011's device page does before any launch: GetDeviceInfos hands 012 its logger.
            draleLia.iDebugger.DebugProcessControl.Instance.Logger = null;
            try
            {
                DeviceInfo[] devices = null;
                Assert.Equal(0, Utils.Instance.GetDeviceInfos(NewMetadata(), ref devices));
                Assert.Equal(0, Utils.Instance.SetDeviceInfo(devices.Single(d => d.Name == probe.Name)));
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        protected override Metadata NewMetadata() { return target.Metadata(Probe.HR10M, (message, value) => { }); }
        protected override string Source { get { return target.Source; } }
        protected override string Function { get { return "main"; } }
        protected override int FirstLine { get { return 11; } }
        protected override int LaterLine { get { return 14; } }
        protected override string Variable { get { return "g_counter"; } }
        // The stand-in chip counts its PC through the program without executing it: RAM stays 0.
        protected override string VariableValue { get { return "0"; } }
        protected override uint Ram { get { return 0x50; } }
        protected override int Register { get { return draleLia.iDebugger.Debug_Constant.D_AReg; } }
        // 012 reads the A register but does not write registers.
        protected override bool RegistersWritable { get { return false; } }

        public void Dispose()
        {
            probe.Dispose();
            target.Dispose();
        }
    }
}
