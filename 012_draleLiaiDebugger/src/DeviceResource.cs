using System;
using System.Collections.Generic;
using WeldeLia;

namespace draleLia.iDebugger
{
    /// <summary>
    /// What a DeviceController keeps about its probe and chip: the session metadata, the run
    /// state, breakpoints and the registers and memory read at the last stop.
    /// </summary>
    public class DeviceResource
    {
        public enum RunState
        {
            RS_Null,            // stopped
            RS_Run,
            RS_Stopping,
            RS_Reset,
            RS_AsmStepIn,
            RS_AsmStepOver,
            RS_CStepIn,
            RS_CStepOver,
            RS_StepOut,
        }

        public class EEPInfos
        {
            public int EEPAddress;
            public int EEPType;     // 1: the metadata size counts words, so EEPSize is twice it
            public int EEPSize;
        }

        /// <summary>Timing files and their address ranges, keyed by probe type.</summary>
        public class TimingInfo
        {
            public Dictionary<int, string> TimingFile = new Dictionary<int, string>();
            public Dictionary<int, int> StartAddress = new Dictionary<int, int>();
            public Dictionary<int, int> EndAddress = new Dictionary<int, int>();
        }

        public class FirmwareInfo
        {
            public string FirmwareFile;
            public Dictionary<int, int> FirmVersionDict;
            public int FirmwareVer;
            public int FPGAVer;
            public int HardwareVer;
        }

        // The chip and the session (from the metadata).
        public string ChipName;
        public int RomSize;         // bytes, two per PC
        public int RamSize;
        public int InstBits;
        public Dictionary<int, byte[]> ChipInfo;
        public EEPInfos EEPInfo = new EEPInfos();
        public TimingInfo TimingInfos = new TimingInfo();
        public FirmwareInfo FirmwareInfos = new FirmwareInfo();
        public string HexFile;
        public byte[] ConfigWord;
        public string ConditionBreakpoint = "";
        public bool DebugInterrupt;
        public bool VerifyAfterDownload;
        public bool SkipDownloadHex;
        public byte OperationSetting;
        public List<Tuple<int, int>> SFRRanges;
        /// <summary>Config word index and bit of the debug-enable bit; (-1, -1) when the chip has none.</summary>
        public Tuple<int, int> DebugBit = new Tuple<int, int>(-1, -1);
        public int DebugType;       // the debug file's type

        // The probe.
        public DeviceInfo CurrentDevice;
        public bool UserCancelFlag;

        // Run state.
        public RunState CurrentRunState = RunState.RS_Null;
        /// <summary>Set while the chip is moved on to a source line by itself; the chip then counts as stopped.</summary>
        public bool SpecialRunning;
        public bool AlreadyStopped;
        public Tuple<int, int> StepRange;
        public bool CanStepOut;
        public bool CanSetBreakpointWhenRunning = true;
        public bool SetBreakpointWhenRuningFlag;

        // Breakpoints.
        public int MaxBreakpointCount;
        public List<BreakpointInfo> BreakpointPool = new List<BreakpointInfo>();
        public BreakpointInfo TempBreakpoint;   // set while running to a source line
        public BreakpointInfo RentBreakpoint;   // a user breakpoint lifted meanwhile

        // Registers and memory at the last stop.
        public int CurrentPC;
        public int LastPC;
        public int AReg;
        public int BReg;
        public int StopWatch;
        public int CurrnetStackPC;  // PC of the frame selected for symbols
        public FrameInfo[] StackInfo = new FrameInfo[0];
        public Dictionary<Tuple<uint, int>, byte[]> RamBuffer = new Dictionary<Tuple<uint, int>, byte[]>();
        public uint SPB_Address;    // RAM address of the software stack base pointer
        public int SPB_Value;
    }
}
