/*
 * Declares the operations a debug-server backend offers to the debugger. GetDeviceStatus takes
 * Metadata by ref so an implementation can replace the caller's instance, and GetDeviceType
 * reports one of the EmulatorType values.
 */
using WeldeLia;
using System;

namespace draleLia.iDebugger32
{
    interface IServer
    {
        void SetDeviceName(String name);
        String[] GetDeviceList();
        String GetTcpPort();
        void StopReadThread();
        void Terminate();
        bool Reset(Metadata metadata);
        bool DeviceInitialize(Metadata metadata);
        bool DebugInitialize(Metadata metadata);
        bool ResetInitialize(Metadata metadata);
        bool SetDeviceStatus(Metadata metadata);
        bool GetDeviceStatus(ref Metadata metadata);
        EmulatorType GetDeviceType();
        bool IsAlive();
        String SendRemoteCommand(String cmd);
    }
}
