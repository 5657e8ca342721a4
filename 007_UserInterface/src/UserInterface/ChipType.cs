namespace UserInterface
{
    /// <summary>
    /// The device types (DebugConfig.DeviceType) whose registers are read and written 4 bytes at a
    /// time through ReadRegisters / WriteRegister; 011's SFRWindow reads them that way for 1537 and 1538.
    /// </summary>
    public enum ChipType
    {
        mcs51 = 1537,
        xa = 1538
    }
}
