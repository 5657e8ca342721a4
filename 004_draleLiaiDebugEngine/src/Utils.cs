/*
 * Holds one debug session's shared state in a singleton and carries a launch from device selection
 * to Visual Studio starting the program. LaunchDebug creates the logger and calls LaunchDevice.
 * LaunchDevice picks a THUMB (iDebugger) or ARM (iDebugger32) back end from the "DebuggerType"
 * metadata, opens a remembered or user-chosen device and initializes it. LaunchDebug then asks
 * Visual Studio to start the target file under this engine's GUID. After launch, cursor, register
 * and memory requests go to that back end, one at a time under VISUALBLOCKLOCK. Sentinel matches a
 * run of stack frames, and ProgramProvider and ProgramNode give Visual Studio a single program
 * node for a process id.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Debugger.Interop;
using WeldeLia;
using System.Windows.Forms;

#region draleLia
using draleLia.iDebugger;
#endregion

#region draleLia32
using draleLia.iDebugger32;
#endregion

namespace draleLia.iDebugEngine
{
    public class Utils
    {
        #region Constructor
        /// <summary>
        /// The private constructor means the static instance below is the only Utils object.
        /// </summary>
        private Utils() { }
        #endregion

        #region properties
        /// <summary>
        /// logger property
        /// </summary>
        private Log logger;
        /// <summary>
        /// Null until LaunchDebug creates it, and replaced on every launch; GetDeviceInfos falls
        /// back to a fresh Log when it is still null.
        /// </summary>
        public Log Logger { get { return logger; } set { logger = value; } }
        private DeviceInfo connected_deviceinfo;

        /// <summary>
        /// Set from outside through the write-only UserCancel; LaunchDevice reads it after the
        /// device dialog closes and clears it again.
        /// </summary>
        private bool user_cancel;
        private int return_code;
        private IDebugProcess iDebugProcess;
        private Metadata metadata;
        private Sentinel sentinel;
        private string preUrl;
        private VirtualStepType virtual_step;
        private VsDebugState debug_state;

        /// <summary>
        /// Every forwarded back-end call (GotoCursor, register and memory reads and writes) takes
        /// this lock, so only one reaches the device at a time.
        /// </summary>
        public Object VISUALBLOCKLOCK = new object();
        /// <summary>
        /// Filled from the active back end right after a device opens successfully in LaunchDevice.
        /// </summary>
        private int device_type;
        #endregion

        #region static method

        /// <summary>
        /// Created eagerly when the class is first used, so Instance is never null.
        /// </summary>
        private static Utils instance = new Utils();
        public static Utils Instance { get { return instance; } }

        public bool UserCancel { set { user_cancel = value; } }
        public int ReturnCode { get { return return_code; } set { return_code = value; } }
        public DeviceInfo ConnectedDeviceInfo { get { return connected_deviceinfo; } set { connected_deviceinfo = value; } }
        public IDebugProcess IDebugProcess { get { return iDebugProcess; } set { iDebugProcess = value; } }
        /// <summary>
        /// Read-only from outside; only LaunchDebug assigns it.
        /// </summary>
        public Metadata Metadata { get { return metadata; } }
        public Sentinel Sentinel { get { return sentinel; } set { sentinel = value; } }
        public string PreUrl { get { return preUrl; } set { preUrl = value; } }
        public VirtualStepType VirtualStep
        {
            get
            {
                return virtual_step;
            }
            set
            {
                // Chooses the back end by the runtime type of iDebugProcess: anything other than
                // iDebugger.DebugProcessControl goes to iDebugger32. iDebugProcess must already be
                // set by a launch, since GetType on null throws. The enum is converted to
                // WeldeLia.VirtualStepType by its underlying value.
                if (iDebugProcess.GetType() == typeof(iDebugger.DebugProcessControl))
                    ((DebugTarget)iDebugger.DebugProcessControl.Instance).VirtualStep = (WeldeLia.VirtualStepType)value;
                else
                    ((DebugTarget)iDebugger32.DebugProcessControl.Instance).VirtualStep = (WeldeLia.VirtualStepType)value;
                
                // Stored only after the back end accepted the value, so a throwing cast leaves the
                // cached step unchanged.
                virtual_step = value;
            }
        }
        public VsDebugState DebugState { get { return debug_state; } set { debug_state = value; } }
        public int DeviceType { get { return device_type; } set { device_type = value; } }
        #endregion

        /// <summary>
        /// 启动调试之前的操作（调试和下载文件的分离）
        /// 在这里根据具体的参数，启动具体的设备
        /// </summary>
        /// <param name="metadata"></param>
        /// <returns></returns>
        public int LaunchDebug(IServiceProvider iServiceProvider, Metadata metadata)
        {
            // Stored before LaunchDevice runs, because that call reads it back through
            // Instance.Metadata.
            this.metadata = metadata;

            #region Device Connect
            // The logger is built before any device work, since LaunchDevice and the back ends log
            // through it.
            logger = new Log(iServiceProvider);

            //initialize the Message xml table
            iConstants.InitilizeMessageTable();

            object target_file, grfLaunch;
            // The out argument is the iDebugProcess field itself, so a back end created inside
            // LaunchDevice stays in the field even when the call fails.
            int returncode = this.LaunchDevice(Instance.Metadata, out iDebugProcess);
            if (!Succeed(returncode))
            {
                // A user cancel is reported with its own code. All other device failures are
                // logged and collapsed into SYS_ERR below.
                if (returncode == (int)Error.USER_CANCEL)
                {
                    Instance.Logger.LogError2(iConstants.Message(returncode));
                    return returncode;
                }

                // A non-null back end means the failure came from the device, so its own message
                // text is added to the log line with the raw code.
                if (iDebugProcess != null)
                {
                    string errMessage;
                    ((IDeviceProcess)iDebugProcess).GetDeviceMessageInfo(returncode, out errMessage);
                    Instance.Logger.LogError2(string.Format("{0} : {1} [{2}]", iConstants.Message((int)WeldeLia.Error.DEVICE_ERROR), errMessage, returncode));
                }
                else
                {
                    Instance.Logger.LogError2(iConstants.Message((int)WeldeLia.Error.DEVICE_NOT_CONNECTED));
                }

                return (int)Error.SYS_ERR;
            }
            #endregion

            #region Launch Device
            // Both keys must be present. TargetFile is cast to string and grfLaunch is unboxed as
            // uint, so a value boxed as any other type throws.
            if (Succeed(this.metadata.GetMetadata("TargetFile", out target_file))
                && Succeed(this.metadata.GetMetadata("grfLaunch", out grfLaunch)))
            {
                string target_fileStr = (string)target_file;
                uint grfLaunchUint = (uint)grfLaunch;

                // A single launch entry with DLO_CreateProcess. The engine GUID is the one
                // ProgramNode.GetEngineInfo reports, which ties the new process to this engine.
                // The result is the HRESULT from LaunchDebugTargets3, returned as is.
                IVsDebugger3 vsdebug = (IVsDebugger3)iServiceProvider.GetService(typeof(IVsDebugger));
                VsDebugTargetInfo3[] di = new VsDebugTargetInfo3[1];
                di[0].dlo = (uint)DEBUG_LAUNCH_OPERATION.DLO_CreateProcess;
                di[0].bstrExe = target_fileStr;
                di[0].guidLaunchDebugEngine = new Guid("{7745DC5B-3E73-4B8B-B0CA-245D03DDCE59}");
                di[0].LaunchFlags = grfLaunchUint;
                VsDebugTargetProcessInfo[] dpi = new VsDebugTargetProcessInfo[di.Length];
                return vsdebug.LaunchDebugTargets3((uint)di.Length, di, dpi);
            }
            else
            {
                return (int)WeldeLia.Error.TARGETFILE_ERROR;
            }
            #endregion
        }


        /// <summary>
        /// Treats two DeviceInfo values as the same device when Name and Index both match; used
        /// when looking for the remembered device in a new device list.
        /// </summary>
        private static DeviceCompare device_compare = new DeviceCompare();

        /// <summary>
        /// Returns an Error code, and on success leaves iDebugProcess set to an opened and
        /// initialized back end.
        /// </summary>
        public int LaunchDevice(Metadata iMetadata, out IDebugProcess iDebugProcess)
        {
            iDebugProcess = null;
            try
            {
                object debuggerType;
                // If the key is missing, no back end is made and iDebugProcess stays null. The
                // GetDeviceInfo call below then throws, and the catch returns DEVICE_NO_FOUND.
                if (Succeed(iMetadata.GetMetadata("DebuggerType", out debuggerType)))
                {
                    // The metadata value must be a boxed int for this unboxing; an unknown mode
                    // returns DEBUGGER_ERROR before any device work.
                    switch ((int)debuggerType)
                    {
                        case (int)DebuggingMode.THUMB://08
                            // The new object becomes the session's process, while the logger is
                            // handed to the back end's shared Instance, which later code also
                            // reads DeviceType from.
                            iDebugProcess = new iDebugger.DebugProcessControl();
                            ((DebugTarget)iDebugger.DebugProcessControl.Instance).Logger = this.logger;
                            break;
                        case (int)DebuggingMode.ARM://20
                            iDebugProcess = new iDebugger32.DebugProcessControl();
                            ((DebugTarget)iDebugger32.DebugProcessControl.Instance).Logger = this.logger;
                            break;
                        default:
                            return (int)Error.DEBUGGER_ERROR;
                    }
                }

                IDeviceProcess iDeviceProcess = (IDeviceProcess)iDebugProcess;
                DeviceInfo[] iDevices;
                int returncode = iDeviceProcess.GetDeviceInfo(iMetadata, out iDevices);
                if (!Succeed(returncode))
                {
                    logger.LogError2(iConstants.Message((int)WeldeLia.Error.NO_DEVICE_CONNECTED));
                    return returncode;
                }

                logger.LogDebugMessage(string.Format("Metadatas:\n{0}", iMetadata.GetMetaArgs()));
                bool isDeviceItemSelected = false;
                if (iDevices != null)
                {
                    // With no remembered device and exactly one device found, that device is
                    // picked without asking the user.
                    if (connected_deviceinfo == null)
                    {
                        if (iDevices.Length == 1)
                            connected_deviceinfo = iDevices[0];
                    }

                    // At most two passes. The first (iCount 2) tries the remembered device and, if
                    // it is absent or fails to open, shows the selection dialog. The second
                    // (iCount 1) tries whatever connected_deviceinfo holds after the dialog and
                    // shows no dialog. Example: remembered device unplugged → dialog → user picks
                    // one → second pass opens it.
                    for (int iCount = 2; iCount > 0; iCount--)
                    {
                        if (connected_deviceinfo != null && iDevices.Contains(connected_deviceinfo, device_compare))
                        {
                            returncode = iDeviceProcess.Open(connected_deviceinfo);
                            if (Succeed(returncode))
                            {
                                // debuggerType can only be THUMB or ARM here, because other values
                                // returned earlier.
                                if ((int)debuggerType == (int)DebuggingMode.THUMB)
                                    instance.device_type = ((DebugTarget)iDebugger.DebugProcessControl.Instance).DeviceType;
                                else
                                    instance.device_type = ((DebugTarget)iDebugger32.DebugProcessControl.Instance).DeviceType;
                                isDeviceItemSelected = true;
                                break;
                            }
                            else
                            {
                                // Forgets a device that failed to open, so the next pass depends
                                // on a new choice from the dialog.
                                connected_deviceinfo = null;
                            }
                        }

                        if (iCount > 1)
                        {
                            DeviceConnection deviceDialog = new DeviceConnection();
                            deviceDialog.InitializeContent(iDevices);
                            deviceDialog.ShowDialog();
                            // The flag is cleared after cancelling so the next launch does not
                            // start out cancelled; the back end is closed first.
                            if (user_cancel)
                            {
                                iDeviceProcess.Close();
                                user_cancel = false;
                                return (int)Error.USER_CANCEL;
                            }
                        }

                    }

                }
                else
                {
                    // A null device list is reported as not found without opening anything.
                    return (int)Error.DEVICE_NO_FOUND;
                }

                // Both passes ended without an open device.
                if (!isDeviceItemSelected)
                {
                    logger.LogError2(iConstants.Message((int)WeldeLia.Error.DEVICE_INFO));
                    return (int)Error.DEVICE_NO_FOUND;
                }

                logger.LogDebugMessage("设备已连接");

                // Initialization happens only after a successful Open, and a failure closes the
                // device again before returning.
                returncode = iDeviceProcess.Initialize(iMetadata);
                if (!Succeed(returncode))
                {
                    iDeviceProcess.Close();
                    logger.LogError2(iConstants.Message((int)WeldeLia.Error.INITIALIZE_ERROR));
                    return returncode;
                }

                // The same object as before, cast back so the out parameter keeps it on success.
                iDebugProcess = (IDebugProcess)iDeviceProcess;
                return (int)Error.SUCCESS;
            }
            catch (Exception e)
            {
                // Any exception during selection or opening is logged and reported as
                // DEVICE_NO_FOUND.
                Instance.Logger.LogException(e);
                return (int)Error.DEVICE_NO_FOUND;
            }
        }
        /// <summary>
        /// True when preUrl's extension is one of the four listed spellings; the match is exact, so
        /// ".Asm" gives false, and a null preUrl gives a null extension and false.
        /// </summary>
        public bool AssemblySource()
        {
            string[] exts = new string[] { ".asm", ".S", ".ASM", ".s" };
            return exts.Contains(System.IO.Path.GetExtension(preUrl));
        }

        #region Common
        /// <summary>
        /// Only the SUCCESS code counts; every other value, including positive ones, is a failure.
        /// </summary>
        public static bool Succeed(int ID) { return ID == ((int)Error.SUCCESS); }
        /// <summary>
        /// Accepts only system process ids. Otherwise ID stays 0 and PROCESS_NOT_RUNNING is
        /// returned, even when GetPhysicalProcessId itself failed.
        /// </summary>
        public static int GetProcessID(IDebugProcess2 iDebugProcess, out int ID)
        {
            ID = 0;
            AD_PROCESS_ID[] pProcessId = new AD_PROCESS_ID[1];
            if (Succeed(iDebugProcess.GetPhysicalProcessId(pProcessId))
                && pProcessId[0].ProcessIdType == (uint)enum_AD_PROCESS_ID.AD_PROCESS_ID_SYSTEM)
            {
                ID = (int)pProcessId[0].dwProcessId;
                return (int)Error.SUCCESS;
            }

            return (int)Error.PROCESS_NOT_RUNNING;
        }
        #endregion

        #region GetDevices
        /// <summary>
        /// Lists devices with a short-lived back end that is closed again, without touching the
        /// session's process or the remembered device.
        /// </summary>
        public int GetDeviceInfos(Metadata iMetadata, ref DeviceInfo[] iDevices)
        {
            object debuggerType;
            iMetadata.GetMetadata("DebuggerType", out debuggerType);
            IDeviceProcess iDeviceProcess;
            switch ((int)debuggerType)
            {
                case (int)DebuggingMode.THUMB:
                    iDeviceProcess = (IDeviceProcess)new iDebugger.DebugProcessControl();
                    // The back ends log through their shared instance, as LaunchDevice sets it up;
                    // before the first launch there is no launch log yet.
                    ((DebugTarget)iDebugger.DebugProcessControl.Instance).Logger = logger ?? new Log();
                    break;
                case (int)DebuggingMode.ARM:
                    iDeviceProcess = (IDeviceProcess)new iDebugger32.DebugProcessControl();
                    ((DebugTarget)iDebugger32.DebugProcessControl.Instance).Logger = logger ?? new Log();
                    break;
                default:
                    {
                        return (int)Error.DEBUGGER_ERROR;
                    }
            }

            int returncode = iDeviceProcess.GetDeviceInfo(iMetadata, out iDevices);
            // Closed before the result is checked, so the back end is released on both the success
            // and failure paths.
            iDeviceProcess.Close();
            if (!Succeed(returncode))
            {
                return returncode;
            }

            return (int)WeldeLia.Error.SUCCESS;
        }
        #endregion

        #region SetDevices
        /// <summary>
        /// Only records the choice; the next LaunchDevice tries this device first.
        /// </summary>
        public int SetDeviceInfo(DeviceInfo info)
        {
            connected_deviceinfo = info;
            return (int)WeldeLia.Error.SUCCESS;
        }

        #endregion

        #region Goto Cursors
        public int GotoCursor(string file, int line)
        {
            Instance.Logger.LogDebugTrace("GotoCursor@draleLia.iDebugEngine.Utils");
            // IDebugProcess must have been set by a launch; before that the property is null.
            lock (VISUALBLOCKLOCK)
            {
                return IDebugProcess.GotoCursor(file, line);
            }
        }
        #endregion

        #region Data Request
        /// <summary>
        /// 读取硬件上的寄存器，返回的进制格式和实际硬件一致
        /// 将解析过的数据返回给客户端，由客户解析数据
        /// </summary>
        /// <param name="address"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public int ReadRegisters(int address, out byte[] value)
        {
            Instance.Logger.LogDebugTrace("ReadRegisters@draleLia.iDebugEngine.Utils");
            lock (VISUALBLOCKLOCK)
            {
                return IDebugProcess.ReadRegisters(address, out value);
            }
        }

        /// <summary>
        /// Numbers ReadMemory calls in the trace log. It is incremented inside the lock after the
        /// read, so the first call logs "idx : 0" on start and finish, and the next call logs 1.
        /// </summary>
        int count = 0;
        public int ReadMemory(UInt32 address, int size, out Dictionary<UInt32, Byte[]> buffer)
        {
            Instance.Logger.LogDebugTrace("ReadMemory@draleLia.iDebugEngine.Utils, idx : " + count);
            lock (VISUALBLOCKLOCK)
            {
                int returnCode = IDebugProcess.ReadMemory(address, size, out buffer);
                Instance.Logger.LogDebugTrace("ReadMemory finish, idx : " + count++);
                return returnCode;
            }
        }

        /// <summary>
        /// 往硬件上写寄存器，实际硬件上的进制由硬件解析，客户端提供的参数进制和实际硬件一致
        /// 将解析好的数据发给客户端，由客户端和硬件解析  
        /// </summary>
        /// <param name="address"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public int WriteRegister(int address, Byte[] value)
        {
            Instance.Logger.LogDebugTrace("WriteRegister@draleLia.iDebugEngine.Utils");
            lock (VISUALBLOCKLOCK)
            {
                return IDebugProcess.WriteRegister(address, value);
            }
        }

        public int WriteMemory(UInt32 address, Byte[] buffer)
        {
            Instance.Logger.LogDebugTrace("WriteMemory@draleLia.iDebugEngine.Utils");
            lock (VISUALBLOCKLOCK)
            {
                return IDebugProcess.WriteMemory(address, buffer);
            }
        }
        #endregion
    }

    /// <summary>
    /// Equality by Name and Index only; both arguments must be non-null.
    /// </summary>
    public class DeviceCompare : IEqualityComparer<DeviceInfo>
    {

        public bool Equals(DeviceInfo x, DeviceInfo y)
        {
            if (x.Name == y.Name && x.Index == y.Index)
            {
                return true;
            }
            return false;
        }

        public int GetHashCode(DeviceInfo obj)
        {
            return obj.GetHashCode();
        }
    }

    /// <summary>
    /// Watches for the frames in StackInfo to arrive one after another through Match. When the
    /// whole run has been seen and at least one frame was pushed, it hands back the first pushed
    /// frame and resets.
    /// </summary>
    public class Sentinel
    {
        readonly FrameInfo[] StackInfo;
        FrameInfo[] doc_stacks;
        int pos;

        public Sentinel(FrameInfo[] iStackInfo)
        {
            this.StackInfo = iStackInfo;
            pos = 0;
        }

        public bool SetCompleted;
        /// <summary>
        /// Example with StackInfo [A, B] after Push(D): Match(A) sets pos 1 and returns false;
        /// Match(B) reaches pos 2, returns true with D and clears the pushed frames. With nothing
        /// pushed, Match returns false and pos does not move; an empty StackInfo never matches.
        /// </summary>
        public bool Match(FrameInfo current_stackinfo, out FrameInfo doc_stackinfo)
        {
            doc_stackinfo = null;
            if (pos < StackInfo.Count() && doc_stacks != null)
            {
                if (StackInfo[pos].Equals(current_stackinfo))
                {
                    pos++;
                    if (pos == StackInfo.Count())
                    {
                        doc_stackinfo = doc_stacks[0];
                        doc_stacks = null;
                        pos = 0;
                        return true;
                    }
                }
                else
                {
                    // On a mismatch the run restarts, but the current frame may itself begin a new
                    // run. Example: after A, a second A resets pos to 0 and then advances it to 1.
                    pos = 0;
                    if (StackInfo[pos].Equals(current_stackinfo))
                        pos++;
                }
            }

            return false;
        }

        /// <summary>
        /// Appends by copying into a new array, so frames keep push order and index 0 stays the
        /// first one pushed.
        /// </summary>
        public void Push(FrameInfo iStackInfo)
        {
            if (doc_stacks == null)
                doc_stacks = new[] { iStackInfo };
            else
                doc_stacks = doc_stacks.Concat(new[] { iStackInfo }).ToArray();
        }
    }

    /// <summary>
    /// COM-visible provider that gives Visual Studio one program node per requested process.
    /// </summary>
    [Guid("84815C93-7AB3-442B-9C99-A9FB96306EBF")]
    [ComVisible(true)]
    public class ProgramProvider : IDebugProgramProvider2
    {
        public int GetProviderProcessData(enum_PROVIDER_FLAGS Flags, IDebugDefaultPort2 pPort, AD_PROCESS_ID ProcessId, CONST_GUID_ARRAY EngineFilter, PROVIDER_PROCESS_DATA[] pProcess)
        {
            // The first entry is reset first, so a call without the program-nodes flag returns it
            // empty with S_FALSE.
            pProcess[0] = new PROVIDER_PROCESS_DATA();
            if ((Flags & enum_PROVIDER_FLAGS.PFLAG_GET_PROGRAM_NODES) != 0)
            {
                IDebugProgramNode2 programNode = new ProgramNode((int)ProcessId.dwProcessId);
                // One COM interface pointer for a new ProgramNode. It is copied into a CoTaskMem
                // buffer that is handed out through ProgramNodes and not freed here.
                IntPtr[] programNodes = new IntPtr[] { Marshal.GetComInterfaceForObject(programNode, typeof(IDebugProgramNode2)) };
                IntPtr buffer = Marshal.AllocCoTaskMem(IntPtr.Size * programNodes.Length);

                Marshal.Copy(programNodes, 0, buffer, programNodes.Length);

                pProcess[0].Fields = enum_PROVIDER_FIELDS.PFIELD_PROGRAM_NODES;
                pProcess[0].ProgramNodes.Members = buffer;
                pProcess[0].ProgramNodes.dwCount = (uint)programNodes.Length;

                return VSConstants.S_OK;
            }
            return VSConstants.S_FALSE;
        }

        /// <summary>
        /// Single node lookup is not supported; callers get E_NOTIMPL and a null node.
        /// </summary>
        public int GetProviderProgramNode(enum_PROVIDER_FLAGS Flags, IDebugDefaultPort2 pPort, AD_PROCESS_ID ProcessId, ref Guid guidEngine, ulong programId, out IDebugProgramNode2 ppProgramNode)
        {
            ppProgramNode = null;
            return VSConstants.E_NOTIMPL;
        }

        public int SetLocale(ushort wLangID)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// No provider events are watched, but S_OK is returned so the caller proceeds.
        /// </summary>
        public int WatchForProviderEvents(enum_PROVIDER_FLAGS Flags, IDebugDefaultPort2 pPort, AD_PROCESS_ID ProcessId, CONST_GUID_ARRAY EngineFilter, ref Guid guidLaunchingEngine, IDebugPortNotify2 pEventCallback)
        {
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// Describes one program running in a given system process, reporting this engine's name and
    /// GUID.
    /// </summary>
    public class ProgramNode : IDebugProgramNode2
    {
        #region Constructor

        private readonly int iProcessID;

        public ProgramNode(int iProcessID)
        {
            this.iProcessID = iProcessID;
        }

        #endregion

        #region IDebugProgramNode2 Members

        public int Attach_V7(IDebugProgram2 pMDMProgram, IDebugEventCallback2 pCallback, uint dwReason)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int DetachDebugger_V7()
        {
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// The GUID matches the one LaunchDebug passes to LaunchDebugTargets3.
        /// </summary>
        public int GetEngineInfo(out string pbstrEngine, out Guid pguidEngine)
        {
            pbstrEngine = "draleLia Debug Engine";
            pguidEngine = new Guid("{7745DC5B-3E73-4B8B-B0CA-245D03DDCE59}");
            return VSConstants.S_OK;
        }

        public int GetHostMachineName_V7(out string pbstrHostMachineName)
        {
            pbstrHostMachineName = null;
            return VSConstants.E_NOTIMPL;
        }

        public int GetHostName(enum_GETHOSTNAME_TYPE dwHostNameType, out string pbstrHostName)
        {
            pbstrHostName = null;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// Writes only the first element, so the caller's array needs at least one; the stored id
        /// is reported as a system process id.
        /// </summary>
        public int GetHostPid(AD_PROCESS_ID[] pHostProcessId)
        {
            pHostProcessId[0].ProcessIdType = (UInt32)enum_AD_PROCESS_ID.AD_PROCESS_ID_SYSTEM;
            pHostProcessId[0].dwProcessId = (uint)iProcessID;
            return VSConstants.S_OK;
        }

        public int GetProgramName(out string pbstrProgramName)
        {
            pbstrProgramName = "draleLia Program";
            return VSConstants.S_OK;
        }

        #endregion
    }
}
