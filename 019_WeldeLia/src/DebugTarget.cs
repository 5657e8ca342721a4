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
    }
}
