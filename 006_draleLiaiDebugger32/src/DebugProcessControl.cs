using System;
using System.Collections.Generic;
using WeldeLia;

namespace draleLia.iDebugger32
{
    /// <summary>
    /// The 32-bit back end as the debug engine (004) sees it: IDeviceProcess to find and open a
    /// probe, IDebugProcess to run the session, each call passed to a DeviceController (GDB/MI and
    /// a GDB server per probe). The engine's order is GetDeviceInfo (starts the probe's server and
    /// lists the probes), Open, Initialize(metadata), Initialize(metadata, callback) (download and
    /// GDB), then Reset (connect, reset, stop). Instance holds what outlives one object: the
    /// logger, the remembered probe, the device type and the virtual step.
    /// </summary>
    public class DebugProcessControl : DebugTarget, IDebugProcess, IDeviceProcess
    {
        public static DebugProcessControl Instance = new DebugProcessControl();

        /// <summary>
        /// The device code that 011 and 013 give the 32-bit link probes (1538).
        /// </summary>
        public const int LinkDeviceType = 1538;

        // Return codes of DeviceController's start-up steps.
        private static readonly Dictionary<int, string> messages = new Dictionary<int, string>
        {
            { 24586, "设备启动失败，元数据无效" },
            { 24587, "设备启动失败，启动GDB Server失败" },
            { 24588, "调试器启动失败，元数据无效" },
            { 24589, "调试器启动失败，启动GDB Server失败" },
            { 24590, "调试器启动失败，启动GDB失败" },
            { 24592, "调试器启动失败，发送命令失败" },
        };

        private DeviceController controller;
        private bool device_initialized = false;

        public DebugProcessControl()
        {
            controller = new DeviceController();
        }

        private static int Code(int ret)
        {
            return ret == 0 ? iConstants.S_OK : (ret == -1 ? iConstants.S_FALSE : ret);
        }

        private bool Running()
        {
            if (controller.IsChipRunning())
            {
                ErrorInfo.SetLastError(ErrorType.S_RunStateError, "");
                return true;
            }
            return false;
        }

        #region IDeviceProcess

        /// <summary>
        /// Keeps the metadata for the session; the probe was started by GetDeviceInfo.
        /// </summary>
        public int Initialize(Metadata metadata)
        {
            if (metadata == null)
                return iConstants.E_INVALIDARG;
            return controller.StoreMetadata(metadata) ? iConstants.S_OK : 24586;
        }

        /// <summary>
        /// Starts the server of the DebugTool in the metadata and lists its probes.
        /// </summary>
        public int GetDeviceInfo(Metadata metadata, out DeviceInfo[] iDeviceInfo)
        {
            iDeviceInfo = null;
            int ret = controller.DeviceInitialize(metadata);
            if (ret != 0)
                return ret;
            device_initialized = true;
            string[] names = controller.GetDeviceList() ?? new string[0];
            iDeviceInfo = new DeviceInfo[names.Length];
            for (int i = 0; i < names.Length; i++)
                iDeviceInfo[i] = new DeviceInfo(names[i], LinkDeviceType, i);
            return iConstants.S_OK;
        }

        public int Open(DeviceInfo iDeviceInfo)
        {
            if (iDeviceInfo == null || !device_initialized)
                return iConstants.E_OPENDEVICEFAILED;
            controller.SetDevice(iDeviceInfo.Name);
            Instance.ConnectedDeviceInfo = iDeviceInfo;
            Instance.DeviceType = iDeviceInfo.Type;
            ConnectedDeviceInfo = iDeviceInfo;
            DeviceType = iDeviceInfo.Type;
            return iConstants.S_OK;
        }

        /// <summary>
        /// Ends GDB and the server; a new object is needed for the next session.
        /// </summary>
        public int Close()
        {
            try
            {
                controller.Terminate();
            }
            catch (Exception e)
            {
                draleLia.iDebugger32.Logger.ErrorMessage(e.Message);
            }
            device_initialized = false;
            return iConstants.S_OK;
        }

        public int GetDeviceMessageInfo(int iMessageID, out string iMessageInfo)
        {
            return GetMessageInfo(iMessageID, out iMessageInfo);
        }

        #endregion

        #region IDebugProcess

        public int Initialize(Metadata metadata, OnDebugCallback callback)
        {
            if (metadata == null)
                return iConstants.E_INVALIDARG;
            if (callback == null)
                return iConstants.E_NULLCALLBACKPARAM;
            return Code(controller.DebugInitialize(callback, metadata));
        }

        public int GetMessageInfo(int iMessageID, out string iMessageInfo)
        {
            if (messages.ContainsKey(iMessageID))
                iMessageInfo = messages[iMessageID];
            else
                iMessageInfo = ErrorInfo.GetLastError(iMessageID);
            if (string.IsNullOrEmpty(iMessageInfo))
                iMessageInfo = "Unknown Message";
            return iConstants.S_OK;
        }

        /// <summary>
        /// Takes SourceFolder; the other session keys are read at Initialize.
        /// </summary>
        public int SetMetadata(Metadata metadata)
        {
            object value;
            if (metadata != null && metadata.GetMetadata("SourceFolder", out value) == iConstants.S_OK && value != null)
                MI.MIInfoLine.SourceFolder = value.ToString();
            return iConstants.S_OK;
        }

        public int GetStackInfo(out FrameInfo[] iFrameInfo)
        {
            iFrameInfo = null;
            if (Running())
                return (int)ErrorType.S_RunStateError;
            iFrameInfo = controller.GetFrameInfo();
            return iConstants.S_OK;
        }

        /// <summary>
        /// Selects the frame whose locals the symbol calls read.
        /// </summary>
        public int SetStackInfo(FrameInfo iFrameInfo)
        {
            if (iFrameInfo == null)
                return iConstants.E_INVALIDARG;
            if (Running())
                return (int)ErrorType.S_RunStateError;
            controller.CommandString("frame " + iFrameInfo.Deep);
            return iConstants.S_OK;
        }

        /// <summary>
        /// Before Reset has connected the target, file:line breakpoints wait in the controller's
        /// pool and are set on connecting.
        /// </summary>
        public int SetBreakpoint(BreakpointInfo iBreakpointInfo)
        {
            if (iBreakpointInfo == null)
                return iConstants.E_INVALIDARG;
            if (controller.IsChipTerminated() && iBreakpointInfo.Type == BreakpointInfo.BreakpointType.CodeFileLine)
                return Code(controller.PreSetBreakpoint(iBreakpointInfo));
            return Code(controller.SetBreakpoint(iBreakpointInfo));
        }

        public int RemoveBreakpoint(BreakpointInfo iBreakpointInfo)
        {
            if (iBreakpointInfo == null)
                return iConstants.E_INVALIDARG;
            return Code(controller.RemoveBreakpoint(iBreakpointInfo));
        }

        public int ReadMemory(uint address, int size, out Dictionary<uint, byte[]> buffer)
        {
            buffer = new Dictionary<uint, byte[]>();
            if (Running())
                return (int)ErrorType.S_RunStateError;
            return Code(controller.ReadMemory(address, size, ref buffer));
        }

        public int WriteMemory(uint address, byte[] buffer)
        {
            if (buffer == null)
                return iConstants.E_INVALIDARG;
            if (Running())
                return (int)ErrorType.S_RunStateError;
            return Code(controller.WriteMemory(address, buffer));
        }

        public int FillMemory(int address, int size, byte value)
        {
            if (size < 0)
                return iConstants.E_INVALIDARG;
            if (Running())
                return (int)ErrorType.S_RunStateError;
            return Code(controller.FillMemory((uint)address, size, value));
        }

        public int GetDisassemblyStream(int address, int size, out DisassemblyInfo[] iDisassemblyInfo)
        {
            iDisassemblyInfo = null;
            if (Running())
                return (int)ErrorType.S_RunStateError;
            return Code(controller.GetDisassemblyStream(address, size, ref iDisassemblyInfo));
        }

        public int GetLineInfo(int address, out LineInfo iLineInfo)
        {
            iLineInfo = controller.GetLineInfo(address);
            return iLineInfo != null ? iConstants.S_OK : (int)ErrorType.S_InvalidLineNum;
        }

        public int GetLineInfo(string FileName, int LineNo, out LineInfo iLineInfo)
        {
            iLineInfo = controller.GetLineInfo(FileName, LineNo);
            return iLineInfo != null ? iConstants.S_OK : (int)ErrorType.S_InvalidLineNum;
        }

        public int GetLineInfo(string FunctionName, out LineInfo iLineInfo)
        {
            iLineInfo = controller.GetLineInfo(FunctionName);
            return iLineInfo != null ? iConstants.S_OK : (int)ErrorType.S_InvalidLineNum;
        }

        public int GetSymbolInfo(string SymbolName, out SymbolInfo iSymbolInfo)
        {
            iSymbolInfo = null;
            if (Running())
                return (int)ErrorType.S_RunStateError;
            return controller.GetSymbolInfo(SymbolName, out iSymbolInfo);
        }

        public int SetSymbolInfo(string SymbolName, string value, int radix)
        {
            if (Running())
                return (int)ErrorType.S_RunStateError;
            return Code(controller.SetSymbolInfo(SymbolName, value, radix));
        }

        public int GetLocalSymbols(out List<SymbolInfo> symbols)
        {
            symbols = null;
            if (Running())
                return (int)ErrorType.S_RunStateError;
            return controller.GetLocalSymbols(out symbols);
        }

        public int GetGlobalSymbols(out List<SymbolInfo> symbols)
        {
            symbols = null;
            if (Running())
                return (int)ErrorType.S_RunStateError;
            return controller.GetGlobalSymbols(out symbols);
        }

        public int GetGlobalStaticSymbols(out List<SymbolInfo> symbols)
        {
            symbols = null;
            if (Running())
                return (int)ErrorType.S_RunStateError;
            return controller.GetGlobalStaticSymbols(out symbols);
        }

        /// <summary>
        /// Runs; the stop comes later through the callback as RunStoppedCall.
        /// </summary>
        public int Execute()
        {
            return Code(controller.Execute(false));
        }

        public int CauseBreak()
        {
            return Code(controller.CauseBreak(false));
        }

        /// <summary>
        /// Statement steps are GDB's step, next and finish; instruction steps stepi and nexti
        /// (InstructionStepOut is finish). The stop comes through the callback.
        /// </summary>
        public int Step(StepType type)
        {
            if (type == StepType.None)
                return iConstants.S_OK;
            return Code(controller.Step(type));
        }

        public int Terminate()
        {
            controller.Terminate();
            device_initialized = false;
            return iConstants.S_OK;
        }

        /// <summary>
        /// Connects GDB to the server, resets the core, sets the waiting breakpoints and stops
        /// after one instruction, which the callback reports as RunStoppedCall.
        /// </summary>
        public int Reset()
        {
            return Code(controller.Reset());
        }

        /// <summary>
        /// Checks only that file:line has code, as 012's does: the C service's view filter passes
        /// Run To Cursor on to the debugger, whose own Run To Cursor runs there.
        /// </summary>
        public int GotoCursor(string file, int line)
        {
            return controller.GetLineInfo(file, line) == null ? (int)ErrorType.S_InvalidLineNum : iConstants.S_OK;
        }

        /// <summary>
        /// address 0 reads every core register, as 5-byte records (register number, then the
        /// value in host order); -1 reads the CSRs of the CSRList metadata as 8-byte records; any
        /// other number reads that one register as 4 bytes.
        /// </summary>
        public int ReadRegisters(int address, out byte[] value)
        {
            value = null;
            if (Running())
                return (int)ErrorType.S_RunStateError;
            if (address == -1)
                return Code(controller.ReadCSRs(out value));

            byte[] all;
            int ret = controller.ReadRegisters(out all);
            if (ret != 0 || all == null)
                return Code(ret == 0 ? -1 : ret);
            if (address == 0)
            {
                value = all;
                return iConstants.S_OK;
            }
            for (int i = 0; i + 5 <= all.Length; i += 5)
            {
                if (all[i] == address)
                {
                    value = new byte[4];
                    Array.Copy(all, i + 1, value, 0, 4);
                    return iConstants.S_OK;
                }
            }
            return iConstants.E_INVALIDARG;
        }

        public int WriteRegister(int address, byte[] value)
        {
            if (Running())
                return (int)ErrorType.S_RunStateError;
            return Code(controller.WriteRegister(address, value));
        }

        public int CommandString(string command, out string result)
        {
            result = controller.CommandString(command);
            return iConstants.S_OK;
        }

        public int SetVarFormat(VarFormat format)
        {
            return Code(controller.SetVarFormat(format));
        }

        #endregion
    }
}
