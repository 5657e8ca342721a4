namespace CommunicationDLL
{
    /// <summary>
    /// One transport to a probe: Comm encodes a frame, hands it to Write and decodes the reply.
    /// Frames the probe sends on its own (run stopped) go to the callback set by RegCallback.
    /// Status returns follow BuiltIn: 0 is success.
    /// </summary>
    public interface ICommDevice
    {
        /// <summary>Selects the device by the name DeviceManager listed.</summary>
        void Initialize(string name);

        /// <summary>A DeviceType value.</summary>
        byte GetDeviceType();

        uint RegCallback(Comm.DeviceCallBack proc);
        uint Open();
        uint Close();

        /// <summary>The link kind the handshake reports as 通信方式.</summary>
        uint GetStatus();

        /// <summary>Reads one whole frame.</summary>
        uint Read(ref byte[] buf);

        uint Write(ref byte[] buf);
        uint Write(ref byte[] in_buf, int w_time_out);

        /// <summary>Writes a frame and waits for its reply frame. -1 timeouts mean 10 s.</summary>
        uint Write(ref byte[] in_buf, ref byte[] out_buf, int r_time_out, int w_time_out, int wait_time);

        /// <summary>Starts or stops polling the probe for a run-stopped frame.</summary>
        void SetQueryState(bool enable);
    }
}
