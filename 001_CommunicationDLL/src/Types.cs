namespace CommunicationDLL
{
    /// <summary>Link kinds, as GetDeviceType and DeviceManager.GetDevices use them.</summary>
    public enum DeviceType : ushort
    {
        ST_SERIAL = 0,
        DT_USB = 1,
        DT_TCP = 2,
    }

    /// <summary>Status codes of the transports; Comm.Send takes DEV_SUCCESS (0) as success.</summary>
    public enum BuiltIn : uint
    {
        DEV_SUCCESS = 0,
        DEV_OPEN_FAIL = 1,
        DEV_TIME_OUT = 2,
        DEV_READ_ERROR = 3,
        DEV_WRITE_ERROR = 4,
    }

    /// <summary>
    /// Command bytes of the serial probes. SI_CMD_POST is the byte [7] a probe puts in a frame it
    /// sends on its own, as SiUSBComm checks 0x70. In a BA DC CD AB frame, SI_CMD_READ at byte [4]
    /// marks a fixed-size reply, 1024 bytes for the commands SendFrame pads to 1024 (QUE 0x11 ...
    /// WAVE 0xD9), else 100.
    /// </summary>
    public enum SiCmd : byte
    {
        SI_CMD_READ = 0x52,
        SI_CMD_QUE = 0x11,
        SI_CMD_RES = 0x12,
        SI_CMD_CTRL = 0x18,
        SI_CMD_ACK = 0x19,
        SI_CMD_L_DATA = 0x1F,
        SI_CMD_PARA_ECHO = 0x2A,
        SI_CMD_WAVE = 0xD9,
        SI_CMD_POST = 0x70,
    }

    /// <summary>Probe families that DeviceManager.GetDeviceType tells apart by name.</summary>
    public enum QUAVONIXDeviceType
    {
        ESSEMIDEVICE_UNKNOWN = 0,
        ESSEMIDEVICE_ESLINK2 = 0x603,
        ESSEMIDEVICE_ESLINK2PRO = 0x604,
    }

    /// <summary>Comm.SynSend results as callers compare them; the values are Comm.ErrInfo's.</summary>
    public enum ComErr : uint
    {
        X_NO_ERROR = Comm.ErrInfo.K_OK,
        X_FAILED = Comm.ErrInfo.K_Failed,
        X_READ_TIMEOUT = Comm.ErrInfo.K_ReadTimeout,
        X_INVALID_DEVICE = Comm.ErrInfo.K_ErrorInvalidDevice,
        X_COMM_FAILED = Comm.ErrInfo.K_ErrorCommFailed,
        X_NO_EEPROM = Comm.ErrInfo.K_ErrorNoEEPRom,
        X_NOT_CONNECTED = Comm.ErrInfo.K_ErrorNotConnected,
    }
}
