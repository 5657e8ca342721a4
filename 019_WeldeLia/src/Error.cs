namespace WeldeLia
{
    /// <summary>
    /// Return codes of the debug launch (iDebugEngine.Utils); SUCCESS is the only success.
    /// </summary>
    public enum Error
    {
        SUCCESS = 0,
        SYS_ERR = 1,
        USER_CANCEL = 2,
        DEVICE_NO_FOUND = 255,
        TARGETFILE_ERROR = 0x4001,
        INITIALIZE_ERROR = 0x4002,
        PROCESS_NOT_RUNNING = 0x4004,
        DEBUGGER_ERROR = 0x4007,
        NO_DEVICE_CONNECTED = 0x4008,
        DEVICE_INFO = 0x4009,
        DEVICE_ERROR = 0x400A,
        DEVICE_NOT_CONNECTED = 0x400B,
    }

    /// <summary>
    /// Metadata "DebuggerType": which back end drives the device.
    /// </summary>
    public enum DebuggingMode
    {
        THUMB = 8,
        ARM = 32,
    }
}
