using System.Collections.Generic;

namespace WeldeLia
{
    public enum VirtualStepType
    { 
        None,
        Reset,
        RefreshMemory,
    };
    /// <summary>
    /// Per-session state for the connected device; every property starts unset (null, None or
    /// zero).
    /// </summary>
    public class DebugTarget
    {
        public DeviceInfo ConnectedDeviceInfo { get; set; }
        public VirtualStepType VirtualStep { get; set; }
        public ILog Logger { get; set; }
        public int DeviceType { get; set; }

        // What the 8-bit back end (012) learns at a stop, read by the engine (004) and the project
        // system (011): the debug file's version, the SPB/SP3 stack window and its local symbols.
        public static int file_Version;
        public static string SPB, SPB3;
        public static List<string> StackBuffer = new List<string>();
        public static List<SymbolInfo> localSymbols = new List<SymbolInfo>();
    }
}
