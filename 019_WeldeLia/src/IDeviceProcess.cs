/*
 * Contract for device discovery: initialize from Metadata, list DeviceInfo candidates, open one,
 * close it, and translate message IDs into text.
 */
namespace WeldeLia
{
    public interface IDeviceProcess
    {
        int Initialize(Metadata metadata);

        int GetDeviceInfo(
            Metadata metadata,
            out DeviceInfo[] iDeviceInfo);

        int Open(
            DeviceInfo	iDeviceInfo
            );

        int Close();

        int GetDeviceMessageInfo(
            int		iMessageID,
            out string	iMessageInfo
            );
    }
}
