/*
 * Connects the debugger host to a device debugging back end and carries messages between them.
 * Utils is one shared instance: LaunchDebug creates the Log, picks one of two back ends from the
 * metadata's DebuggerType, connects and initializes a device (showing a connection dialog when
 * needed), then asks the host debugger to start a session under this engine's id. After that,
 * register, memory and run-to-cursor calls pass through Utils under one lock. Log keeps a shared
 * queue that Output drains into the Debug output pane. The event classes wrap their data and send
 * themselves through the engine callback, logging through Utils.Instance.Logger, so they need
 * LaunchDebug to have run first.
 */
using draleLia.iDebugger;
using draleLia.iDebugger32;
using WeldeLia;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;


namespace draleLia.iDebugEngine
{
    #region 异步Debug事件类
    /// <summary>
    /// Event sent when a breakpoint could not be bound.
    /// </summary>
    sealed class DebugBreakpointErrorEvent : AsynchronousEvent, IDebugBreakpointErrorEvent2
    {
        /// <summary>
        /// Kept only so the event can hold the engine it was raised for; GetErrorBreakpoint does
        /// not read it.
        /// </summary>
        private readonly Engine iEngine;
        private readonly ErrorBreakpoint iErrorBreakpoint;
        public DebugBreakpointErrorEvent(Engine iEngine, ErrorBreakpoint iErrorBreakpoint)
        {
            this.iEngine = iEngine;
            this.iErrorBreakpoint = iErrorBreakpoint;
        }

        /// <summary>
        /// Builds the event and sends it with a null thread argument, unlike the other events here,
        /// which pass the engine's main thread.
        /// </summary>
        public static void Send(Engine iEngine, ErrorBreakpoint iErrorBreakpoint)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugBreakpointErrorEvent2.Send@draleLia.iDebugEngine.DebugBreakpointErrorEvent");

            DebugBreakpointErrorEvent evt = new DebugBreakpointErrorEvent(iEngine, iErrorBreakpoint);
            iEngine.Callback.Send(evt, "ABB0CA42-F82B-4622-84E4-6903AE90F210", iEngine, null);
        }

        #region IDebugBreakpointErrorEvent2 Members
        /// <summary>
        /// The `as` cast gives null instead of throwing when the stored breakpoint does not
        /// implement IDebugErrorBreakpoint2, and S_OK is returned either way.
        /// </summary>
        public int GetErrorBreakpoint(out IDebugErrorBreakpoint2 ppErrorBP)
        {
            ppErrorBP = iErrorBreakpoint as IDebugErrorBreakpoint2;
            return Constants.S_OK;
        }
        #endregion
    }

    /// <summary>
    /// Event sent from the debug engine to the session debug manager to indicate the exit of a program being debugged.
    /// </summary>
    /// <remarks>
    /// This event is sent when a program being debugged exits.
    /// </remarks>
    sealed class DebugProgramDestroyEvent : AsynchronousEvent, IDebugProgramDestroyEvent2
    {
        /// <summary>
        /// Stored as the interface, but no member of this class reads it.
        /// </summary>
        private IDebugEngine2 iDebugEngine = null;
        private int iExitCode = 0;

        public DebugProgramDestroyEvent(Engine iEngine, int iExitCode)
        {
            this.iDebugEngine = iEngine;
            this.iExitCode = iExitCode;
        }

        /// <summary>
        /// Sends with the engine's main thread as the thread argument, so the event is tied to that
        /// thread.
        /// </summary>
        public static void Send(Engine iEngine, int iExitCode)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProgramDestroyEvent2.Send@draleLia.iDebugEngine.DebugProgramDestroyEvent");

            DebugProgramDestroyEvent obj = new DebugProgramDestroyEvent(iEngine, iExitCode);
            iEngine.Callback.Send(obj, "E147E9E3-6440-4073-A7B7-A65592C714B5", iEngine, iEngine.MainThread);
        }

        #region IDebugProgramDestroyEvent2 Members
        public int GetExitCode(out uint pdwExit)
        {
            // The signed exit code is reinterpreted as unsigned, so a code of -1 comes out as
            // 4294967295.
            pdwExit = (uint)iExitCode;

            return Constants.S_OK;
        }
        #endregion
    }

    /// <summary>
    /// This event is sent from the debug engine (DE) to the session debug manager (SDM) 
    /// to indicate that the debugger wants to send a string to the output window.
    /// </summary>
    sealed class DebugOutputStringEvent : AsynchronousEvent, IDebugOutputStringEvent2
    {
        /// <summary>
        /// An instance holds either a message id or ready text, depending on which constructor
        /// built it; GetString uses the text when it is not null.
        /// </summary>
        Engine iEngine ;
        int iMsgID;
        string iMessage;
        /// <summary>
        /// Leaves iMessage null, which sends GetString down the id lookup path.
        /// </summary>
        public DebugOutputStringEvent(Engine iEngine, int iMsgID)
        {
            this.iEngine = iEngine;
            this.iMsgID = iMsgID;
        }

        /// <summary>
        /// A null iMessage here also falls through to the id path, where iMsgID is 0.
        /// </summary>
        public DebugOutputStringEvent(Engine iEngine, string iMessage)
        {
            this.iEngine = iEngine;
            this.iMessage = iMessage;
        }

        /// <summary>
        /// Overload for an id from the process's message table; the readable text is fetched only
        /// when the host reads the string.
        /// </summary>
        public static void Send(Engine iEngine, int iMsgID)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugOutputStringEvent2.Send@draleLia.iDebugEngine.DebugOutputStringEvent");

            DebugOutputStringEvent evt = new DebugOutputStringEvent(iEngine, iMsgID);
            iEngine.Callback.Send(evt, "569C4BB1-7B82-46FC-AE28-4536DDAD753E", iEngine, iEngine.MainThread);
        }

        /// <summary>
        /// Overload for text that is already formatted and is shown as given, with no prefix or
        /// added line end.
        /// </summary>
        public static void Send(Engine iEngine, string iMessage)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugOutputStringEvent2.Send@draleLia.iDebugEngine.DebugOutputStringEvent");

            DebugOutputStringEvent evt = new DebugOutputStringEvent(iEngine, iMessage);
            iEngine.Callback.Send(evt, "569C4BB1-7B82-46FC-AE28-4536DDAD753E", iEngine, iEngine.MainThread);

        }

        #region IDebugOutputStringEvent2 Members
        public int GetString(out string pbstrString)
        {
            string ids;
            // Messages built from an id are looked up at the time the string is read, not when the
            // event is sent; an event built from text returns that text.
            if (iMessage != null)
            {
                pbstrString = iMessage;
                return Constants.S_OK;
            }
            // Asks the engine's current debug process for the text, so it must still be set when
            // the host reads the event.
            iEngine.DebugProcess.GetMessageInfo(iMsgID, out ids);
            // For id 7 whose text is "timeout", the pane line is "error[7] timeout" followed by CR
            // LF.
            pbstrString = string.Format("error[{0}] {1}\r\n",iMsgID,ids);
            return Constants.S_OK;
        }

        #endregion
    }

    /// <summary>
    /// This interface is called to display and send to the debug client any warning or error information.
    /// </summary>
    sealed class DebugErrorEvent : SynchronousStoppingEvent, IDebugErrorEvent2
    {
        /// <summary>
        /// Derives from SynchronousStoppingEvent, unlike the asynchronous events above.
        /// </summary>
        private readonly Engine iEngine;
        private readonly string iErrorMsg;
        private readonly int iErrorCode;

        public DebugErrorEvent(Engine iEngine, string iErrorMsg, int iErrorCode)
        {
            this.iEngine = iEngine;
            this.iErrorMsg = iErrorMsg;
            this.iErrorCode = iErrorCode;
        }

        #region IDebugErrorEvent2 Members
        /// <summary>
        /// Writes pMessageType[0], so the caller must pass an array of at least one element. Every
        /// call asks for a message box, and no help file or help id is given.
        /// </summary>
        public int GetErrorMessage(enum_MESSAGETYPE[] pMessageType, out string pbstrErrorFormat, out int phrErrorReason, out uint pdwType, out string pbstrHelpFileName, out uint pdwHelpId)
        {
            pMessageType[0] = enum_MESSAGETYPE.MT_MESSAGEBOX;
            pbstrErrorFormat = iErrorMsg;
            phrErrorReason = iErrorCode;
            pdwType = 0;
            pbstrHelpFileName = "";
            pdwHelpId = 0;

            return Constants.S_OK;
        }

        /// <summary>
        /// Unlike the other event classes, Send comes after the interface member here; it also
        /// sends with the engine's main thread.
        /// </summary>
        public static void Send(Engine iEngine, string iErrorMsg, int iErrorCode)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugErrorEvent2.Send@draleLia.iDebugEngine.DebugErrorEvent");

            DebugErrorEvent evt = new DebugErrorEvent(iEngine, iErrorMsg, iErrorCode);
            iEngine.Callback.Send(evt, "FDB7A36C-8C53-41DA-A337-8BD86B14D5CB", iEngine, iEngine.MainThread);
        }
        #endregion
    }
    #endregion

    public class ThreadInfo
    {
        /// <summary>
        /// Starts at 0 and changes only through the Ip setter.
        /// </summary>
        int ip;

        public int Ip
        {
            get { return ip; }
            set { ip = value; }
        }

        /// <summary>
        /// An AutoResetEvent lets exactly one waiting thread through per Set and then resets by
        /// itself.
        /// </summary>
        System.Threading.AutoResetEvent iTerminateEvent;

        public System.Threading.AutoResetEvent TerminateEvent
        {
            get { return iTerminateEvent; }
            set { iTerminateEvent = value; }
        }

        public ThreadInfo()
        {
            ip = 0;
            // Created unsignaled, so a thread waiting on it blocks until someone calls Set.
            iTerminateEvent = new System.Threading.AutoResetEvent(false);
        }
    }

    public class BreakpointManager
    {
        /// <summary>
        /// Kept from construction; no member of this class reads it.
        /// </summary>
        private readonly Engine iEngine;    
        private List<BoundBreakpoint> iBoundBreakpoints;
        private List<ErrorBreakpoint> iErrorBreakpoints;

        public BreakpointManager(Engine iEngine)
        {
            iBoundBreakpoints = new List<BoundBreakpoint>();
            iErrorBreakpoints = new List<ErrorBreakpoint>();
            this.iEngine = iEngine;
        }

        /// <summary>
        /// Appends without checking, so adding the same breakpoint twice leaves two entries.
        /// </summary>
        public void push_back(BoundBreakpoint iBoundBreakpoint)
        {
            iBoundBreakpoints.Add(iBoundBreakpoint);
        }

        public void push_back(ErrorBreakpoint iErrorBreakpoint)
        {
            iErrorBreakpoints.Add(iErrorBreakpoint);
        }

        /// <summary>
        /// Despite the name, it removes the first entry that Equals the argument, wherever it sits,
        /// and does nothing when none matches.
        /// </summary>
        public void pop_back(BoundBreakpoint iBoundBreakpoint)
        {
            for (int i = 0; i < iBoundBreakpoints.Count; i++)
            {
                if (iBoundBreakpoints[i].Equals(iBoundBreakpoint))
                {
                    iBoundBreakpoints.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Same as the bound version: removes only the first match and ignores a breakpoint that is
        /// not in the list.
        /// </summary>
        public void pop_back(ErrorBreakpoint iErrorBreakpoint)
        {
            for (int i = 0; i < iErrorBreakpoints.Count; i++)
            {
                if (iErrorBreakpoints[i].Equals(iErrorBreakpoint))
                {
                    iErrorBreakpoints.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// ToArray returns a new array on each read, so a caller can loop over it while push_back
        /// or pop_back change the list.
        /// </summary>
        public BoundBreakpoint[] BoundBreakpoints
        {
            get
            {
                return iBoundBreakpoints.ToArray();
            }
        }

        /// <summary>
        /// Also a snapshot; changing the returned array does not touch the stored list.
        /// </summary>
        public ErrorBreakpoint[] ErrorBreakpoints
        {
            get
            {
                return iErrorBreakpoints.ToArray();
            }
        }
    }

    [ComVisible(true), Guid("84815C93-7AB3-442B-9C99-A9FB96306EBF")]
    public class ProgramProvider : IDebugProgramProvider2
    {
        #region 注释
        /// <summary>
        /// Only the program-nodes request is answered; any other flag combination gets S_FALSE and
        /// an empty PROVIDER_PROCESS_DATA.
        /// </summary>
        public int GetProviderProcessData(enum_PROVIDER_FLAGS Flags, IDebugDefaultPort2 pPort, AD_PROCESS_ID ProcessId, CONST_GUID_ARRAY EngineFilter, PROVIDER_PROCESS_DATA[] pProcess)
        {
            // Resets the caller's slot first, so no field from an earlier call remains when
            // S_FALSE is returned.
            pProcess[0] = new PROVIDER_PROCESS_DATA();
            if ((Flags & enum_PROVIDER_FLAGS.PFLAG_GET_PROGRAM_NODES) != 0)
            {
                // Builds one node for the requested process id, so the answer always lists exactly
                // one program.
                IDebugProgramNode2 iDebugProgramNode = new ProgramNode((int)ProcessId.dwProcessId);
                // Gets a COM interface pointer for the managed node so the host can use it through
                // unmanaged memory.
                IntPtr[] ary = { Marshal.GetComInterfaceForObject(iDebugProgramNode, typeof(IDebugProgramNode2)) };
                // Room for one pointer per node; this method allocates the block with CoTaskMem,
                // hands it out through ProgramNodes.Members and does not free it.
                IntPtr unmanagedPointer = Marshal.AllocCoTaskMem(IntPtr.Size * ary.Length);

                Marshal.Copy(ary, 0, unmanagedPointer, ary.Length);

                pProcess[0].Fields = enum_PROVIDER_FIELDS.PFIELD_PROGRAM_NODES;
                pProcess[0].ProgramNodes.Members = unmanagedPointer;
                pProcess[0].ProgramNodes.dwCount = (uint)ary.Length;

                return Constants.S_OK;
            }
            else return Constants.S_FALSE;
        }

        /// <summary>
        /// Not implemented; the output node is set to null before returning.
        /// </summary>
        public int GetProviderProgramNode(enum_PROVIDER_FLAGS Flags, IDebugDefaultPort2 pPort, AD_PROCESS_ID ProcessId, ref Guid guidEngine, ulong programId, out IDebugProgramNode2 ppProgramNode)
        {
            ppProgramNode = null;
            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// Accepts any language id and ignores it.
        /// </summary>
        public int SetLocale(ushort wLangID)
        {
            return Constants.S_OK;
        }

        /// <summary>
        /// Reports success without registering the callback, so no provider events are sent from
        /// here.
        /// </summary>
        public int WatchForProviderEvents(enum_PROVIDER_FLAGS Flags, IDebugDefaultPort2 pPort, AD_PROCESS_ID ProcessId, CONST_GUID_ARRAY EngineFilter, ref Guid guidLaunchingEngine, IDebugPortNotify2 pEventCallback)
        {
            return Constants.S_OK;
        }
        #endregion

    }

    public class ProgramNode : IDebugProgramNode2
    {
        /// <summary>
        /// The process id given when the node was built; GetHostPid reports it back.
        /// </summary>
        private readonly int iProcessID;

        public ProgramNode(int iProcessID)
        {
            this.iProcessID = iProcessID;
        }

        #region 注释
        /// <summary>
        /// Attaches to a program node that the user selects in a Processes dialog box. If your debug engine (DE) implements the AttachEx method, you do not need to implement the Attach method.
        /// </summary>
        public int Attach_V7(IDebugProgram2 pMDMProgram, IDebugEventCallback2 pCallback, uint dwReason)
        {
            // Not implemented; a host that attaches must use another path.
            return Constants.E_NOTIMPL;
        }

        public int DetachDebugger_V7()
        {
            return Constants.E_NOTIMPL;
        }

        public int GetEngineInfo(out string pbstrEngine, out Guid pguidEngine)
        {
            pbstrEngine = "draleLia Debug Engine";
            // The same engine id that LaunchDebug puts into the launch request, which links the
            // launched target to this engine.
            pguidEngine = new Guid("{7745DC5B-3E73-4B8B-B0CA-245D03DDCE59}");
            return Constants.S_OK;
        }

        public int GetHostMachineName_V7(out string pbstrHostMachineName)
        {
            pbstrHostMachineName = null;
            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// Host names are not provided; both host-name queries return E_NOTIMPL with a null string.
        /// </summary>
        public int GetHostName(enum_GETHOSTNAME_TYPE dwHostNameType, out string pbstrHostName)
        {
            pbstrHostName = null;
            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// Fills only the first element and marks the id as a system process id.
        /// </summary>
        public int GetHostPid(AD_PROCESS_ID[] pHostProcessId)
        {
            pHostProcessId[0].ProcessIdType = (uint)enum_AD_PROCESS_ID.AD_PROCESS_ID_SYSTEM;
            pHostProcessId[0].dwProcessId = (uint)iProcessID;
            return Constants.S_OK;
        }

        public int GetProgramName(out string pbstrProgramName)
        {
            pbstrProgramName = "draleLia Program";
            return Constants.S_OK;
        }
        #endregion
    }

    #region 打印类
    public class Log: ILog
    {
        /// <summary>
        /// Stored by the constructor; no other member reads it.
        /// </summary>
        private readonly System.IServiceProvider iServiceProvider;
        /// <summary>
        /// Null when the output window service or the pane is missing; Output and LogError2 then
        /// write nothing to the pane.
        /// </summary>
        private readonly IVsOutputWindowPane iVsDebugOutputWindowPane;
        private readonly IVsOutputWindowPane iVsBuildOutputWindowPane;
        /// <summary>
        /// Path of iDebugEngine.dll.ini beside the executing assembly; LogMessage and LogDebugTrace
        /// queue text only while this file exists.
        /// </summary>
        private readonly string log;
        /// <summary>
        /// Set only when the dated log folder exists after creation, and LogException writes
        /// nothing when it is unset.
        /// </summary>
        private readonly string log_directory;
        /// <summary>
        /// One counter shared by all queue writers; it is increased inside the queue lock, so
        /// numbers stay unique across threads.
        /// </summary>
        private int MessageCount = 0;
        private int TraceCount = 0;
        /// <summary>
        /// Shared buffer of formatted lines, filled by the Log methods and emptied by Output.
        /// </summary>
        private Queue<string> message_queue = new Queue<string>();

        public Log(System.IServiceProvider iServiceProvider)
        {
            this.iServiceProvider = iServiceProvider;
            Guid guidDebug = Microsoft.VisualStudio.VSConstants.DebugOutput;
            Guid guidBuild = Microsoft.VisualStudio.VSConstants.GUID_BuildOutputWindowPane;
            // The pane GUIDs above pick the Debug and Build panes; both stay null when the service
            // is not available.
            IVsOutputWindow iVsOutputWindow = iServiceProvider.GetService(typeof(IVsOutputWindow)) as IVsOutputWindow;

            if (iVsOutputWindow != null)
            {
                iVsOutputWindow.GetPane(ref guidDebug, out iVsDebugOutputWindowPane);
                iVsOutputWindow.GetPane(ref guidBuild, out iVsBuildOutputWindowPane);
            }
            string default_path = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // The presence of this file acts as a switch for the trace-level messages.
            log = string.Format("{0}\\iDebugEngine.dll.ini", default_path);
            // The date is part of a folder name, so any colon from the current culture's long date
            // format is replaced with a dash.
            string date = DateTime.Today.ToLongDateString().Replace(':', '-');

            // CreateDirectory also creates missing parents and does nothing when the folder
            // already exists.
            DirectoryInfo directory = System.IO.Directory.CreateDirectory(string.Format("{0}\\Log\\iDebugEngine\\{1}", Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), date));

            if (directory.Exists)
            {
                log_directory = directory.FullName;
            }
        }

        /// <summary>
        /// Leaves every path and pane null: LogMessage and LogDebugTrace then queue nothing,
        /// LogException writes nothing, and Output and LogError2 reach no pane.
        /// </summary>
        public Log()
        {
        }

        /// <summary>
        /// Queued only while the ini switch file exists; the text reaches the pane only when Output
        /// runs.
        /// </summary>
        public void LogMessage(string message)
        {
            if (File.Exists(log))
            {
                lock (DebugMessage)
                {
                    DebugMessage.Enqueue(string.Format("message[{0}] {1}\r\n", MessageCount++, message));
                }
            }
        }

        /// <summary>
        /// Holds the queue lock for the whole loop, so writers wait until the queue is empty. When
        /// the pane is null the lines are still taken out and lost.
        /// </summary>
        public void Output()
        {
            lock (message_queue)
            {
                while (message_queue.Count != 0 )
                {
                    string item = message_queue.Dequeue();

                    if (iVsDebugOutputWindowPane != null)
                    {
                        // Locks on the pane object itself, which LogError2 does as well, so their
                        // writes do not interleave.
                        lock (iVsDebugOutputWindowPane)
                        {
                            iVsDebugOutputWindowPane.OutputString(item);
                        }

                    }
                }
            }
        }

        #region DebugMessage
        /// <summary>
        /// The setter swaps the queue object. Methods lock on whatever queue the property returns
        /// at that moment, so a swap while another thread holds the lock changes which object is
        /// locked.
        /// </summary>
        public Queue<string> DebugMessage
        {
            get { return message_queue; }
            set { message_queue = value; }
        }
        #endregion

        public void LogDebugMessage(string message)
        {
            // Writes the raw text to DebugMessage.txt with no line ending added, and queues a
            // numbered copy for the pane.
            if (File.Exists(log) || !File.Exists(log))
            {
                // Application.StartupPath is the folder of the running host executable, not of
                // this assembly, so this log lives apart from the dated exception folder.
                string folderPath = Application.StartupPath + "\\Log";  //Log文件的存储路径，Application.StartupPath是程序启动路径

                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                string filePath = folderPath + "\\DebugMessage.txt";

                // File append and enqueue happen under the same lock, so calls from several
                // threads keep file order and message numbers matching.
                lock (DebugMessage)
                {
                    File.AppendAllText(filePath, message);

                    DebugMessage.Enqueue(string.Format("message[{0}] {1}\r\n", MessageCount++, message));
                }
            }
        }

        /// <summary>
        /// Unlike LogDebugMessage, it has no guard around it and writes to SymbolMessage.txt; the
        /// queued copy is numbered from the same shared counter.
        /// </summary>
        public void LogSymbolMessage(string message)
        {
            string folderPath = Application.StartupPath + "\\Log";  //Log文件的存储路径，Application.StartupPath是程序启动路径

            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            string filePath = folderPath + "\\SymbolMessage.txt";

            lock (DebugMessage)
            {
                File.AppendAllText(filePath, message);

                DebugMessage.Enqueue(string.Format("message[{0}] {1}\r\n", MessageCount++, message));
            }
        }

        /// <summary>
        /// Trace lines appear only while the ini switch file exists; the prefix has minutes,
        /// seconds and milliseconds but no hour.
        /// </summary>
        public void LogDebugTrace(string message)
        {
            if (File.Exists(log))
            {
                lock (DebugMessage)
                {
                    // At 10:05:07.042 the prefix is "05-07-042", because the milliseconds are
                    // padded to three digits.
                    DebugMessage.Enqueue(string.Format("{0}: message[{1}] {2}\r\n", DateTime.Now.ToString("mm-ss") + "-" + DateTime.Now.Millisecond.ToString().PadLeft(3, '0'), MessageCount++, message));
                }
            }
        }

        /// <summary>
        /// Each exception goes to its own file named after the current time, with colons turned
        /// into dashes. WriteAllText replaces an existing file, so two exceptions in the same
        /// second leave only the later one.
        /// </summary>
        public void LogException(Exception e)
        {
            if (Directory.Exists(log_directory))
            {
                string filepath = string.Format("{0}\\{1}", log_directory, DateTime.Now.ToLongTimeString().Replace(':', '-'));
                File.WriteAllText(filepath, string.Format("{0} : \r\n{1}", e.Message, e.StackTrace));
            }
        }

        /// <summary>
        /// Sends the id as an output-string event; the readable text is fetched when the host reads
        /// the event.
        /// </summary>
        public void LogErrorEvent(Engine iEngine, int iMsgID)
        {
            DebugOutputStringEvent.Send(iEngine, iMsgID);
        }

        /// <summary>
        /// Always queued, whether or not the ini switch file exists; the hide parameter is not
        /// used.
        /// </summary>
        public void LogError(string message, bool hide = false)
        {
            lock (DebugMessage)
            {
                DebugMessage.Enqueue(string.Format("error[{0}] {1}\r\n", MessageCount++, message));
            }
        }

        /// <summary>
        /// Skips the queue and writes straight to the Debug pane, then brings that pane forward so
        /// the user sees the error right away.
        /// </summary>
        public void LogError2(string message)
        {
            if (iVsDebugOutputWindowPane != null)
            {
                lock (iVsDebugOutputWindowPane)
                {
                    iVsDebugOutputWindowPane.OutputString(message + "\r\n");
                }

                iVsDebugOutputWindowPane.Activate();
            }
        }
    }
    #endregion

    #region Utils 类
    public class Utils
    {
        /// <summary>
        /// Created when the class is first used; with the private constructor, Instance is the only
        /// object of this class.
        /// </summary>
        private static Utils instance = new Utils();

        /// <summary>
        /// Locked by GotoCursor and the register and memory wrappers, so only one of them talks to
        /// the device at a time.
        /// </summary>
        public object VISUALBLOCKLOCK = new object();

        /// <summary>
        /// Null until LaunchDebug builds it with the service provider.
        /// </summary>
        private Log logger;

        public Log Logger
        {
            get { return logger; }
            set { logger = value; }
        }

        /// <summary>
        /// Read by LaunchDevice after the connection dialog closes; when it is true the device is
        /// closed, 2 is returned and the flag is cleared.
        /// </summary>
        private bool user_cancel = false;

        private int return_code = 0;

        /// <summary>
        /// The remembered device; LaunchDevice opens it when it is in the current device list and
        /// clears it when opening fails.
        /// </summary>
        private DeviceInfo connected_deviceinfo;

        private VsDebugState debug_state = VsDebugState.Design;

        // 烧录器路径
        public static string SPB;
        // 烧录器 IDE3.0 路径
        public static string SPB3;
        public static int file_Version;

        #region add
        private IDebugProcess iDebugProcess;
        private Metadata metadata;

        private Sentinel sentinel;

        private string preUrl;

        private int count = 0;

        private VirtualStepType virtual_step;

        /// <summary>
        /// Copied from the chosen back end after a successful Open in LaunchDevice.
        /// </summary>
        private int device_type;
        private Utils()
        {
        }

        public static Utils Instance
        {
            get
            {
                return instance;
            }
        }

        #region 1
        /// <summary>
        /// Write-only, and set from outside this class; LaunchDevice reads the field.
        /// </summary>
        public bool UserCancel
        {
            set { user_cancel = value; }
        }

        public int ReturnCode
        {
            get { return return_code; }
            set { return_code = value; }
        }

        public DeviceInfo ConnectedDeviceInfo
        {
            get { return connected_deviceinfo; }
            set { connected_deviceinfo = value; }
        }

        /// <summary>
        /// IDE/中断调试器向调试进程发送命令接口
        /// </summary>
        public IDebugProcess IDebugProcess
        {
            get { return iDebugProcess; }
            set { iDebugProcess = value; }
        }

        /// <summary>
        /// 得到调试设置的参数，如调试文件，内存大小等。
        /// </summary>
        public Metadata Metadata
        {
            // Read-only here; only LaunchDebug sets it.
            get { return metadata; }
        }

        public Sentinel Sentinel
        {
            get { return sentinel; }
            set { sentinel = value; }
        }

        /// <summary>
        /// 从IDE中获取当前断点地址
        /// </summary>
        public string PreUrl
        {
            get { return preUrl; }
            set { preUrl = value; }
        }

        /// <summary>
        /// 设置中断调试器虚拟单步方式（IN、OUT、OVER、NO）四种
        /// </summary>
        public VirtualStepType VirtualStep
        {
            get { return virtual_step; }
            set
            {
                // Uses the runtime type of the current process to choose which back end receives
                // the step mode; the value is also kept locally for the getter.
                if (iDebugProcess.GetType() == typeof(draleLia.iDebugger.DebugProcessControl))
                {
                    draleLia.iDebugger.DebugProcessControl.Instance.VirtualStep = value;
                }
                else
                {
                    draleLia.iDebugger32.DebugProcessControl.Instance.VirtualStep = value;
                }

                virtual_step = value;
            }
        }

        /// <summary>
        /// 返回调试设备调试状态（StepInto/Design/break/StepOut/StepOver/Close）
        /// </summary>
        public VsDebugState DebugState
        {
            get { return debug_state; }
            set { debug_state = value; }
        }

        /// <summary>
        /// 调试设备类型
        /// </summary>
        public int DeviceType
        {
            get { return device_type; }
            set { device_type = value; }
        }
        #endregion


        /// <summary>
        /// 调试器调试入口
        /// </summary>
        /// <param name="iServiceProvider">服务类</param>
        /// <param name="metadata">调试调试参数的集合，例如:中断调试的协议类型，使用IDE版本号等；
        /// 可以访问metadata.GetMetadata(typeName, out typeValue);typeName的取值，有Version、
        /// Url、DebugEngineType、TargetFile</param>
        /// <returns>调试器调试入口返回值IDebugProcess.GetErrorMessage()。</returns>
        public int LaunchDebug(IServiceProvider iServiceProvider, Metadata metadata)
        {
            // Stored before anything else because LaunchDevice is passed Instance.Metadata, which
            // reads this field.
            this.metadata = metadata;
            // A new Log, and with it an empty message queue, on every launch.
            logger = new Log(iServiceProvider);
            iConstants.InitilizeMessageTable();

            //日志 添加
            logger.LogDebugMessage("LaunchDebug:Metadatas:\n" + this.metadata.GetMetaArgs());

            // The field is passed as the out argument, so it keeps whatever LaunchDevice last
            // assigned, even on a failure return. That is why the error path below can still ask
            // it for a device message.
            int ret_code = LaunchDevice(Instance.Metadata, out iDebugProcess);

            if (!Succeed(ret_code))
            {
                // 2 is what LaunchDevice returns when the user cancels the connection dialog; it
                // is shown and passed back unchanged instead of being mapped to 1.
                if (ret_code == 2)
                {
                    Instance.Logger.LogError2(iConstants.Message(ret_code));
                    return ret_code;
                }

                // Null here means no back end was chosen, for example for an unknown DebuggerType,
                // so only a generic message can be shown.
                if (iDebugProcess != null)
                {
                    string message;
                    (iDebugProcess as IDeviceProcess).GetDeviceMessageInfo(ret_code, out message);
                    Instance.Logger.LogError2(string.Format("{0} : {1} [{2}]", iConstants.Message(16394), message, ret_code));
                }
                else
                {
                    Instance.Logger.LogError2(iConstants.Message(16395));
                }

                // Any other failure is reported to the caller as 1 after the detailed message has
                // been written to the pane.
                return 1;
            }

            object Value;
            object value;

            // Both entries must be present; without either one no debug target is launched and
            // 16385 is returned.
            if (Succeed(this.metadata.GetMetadata("TargetFile",out Value)) && Succeed(this.metadata.GetMetadata("grfLaunch",out value)))
            {
                string targetFile = (string)Value;
                uint grfLaunch = (uint)value;

                IVsDebugger3 iVsDebugger3 = (IVsDebugger3)iServiceProvider.GetService(typeof(IVsDebugger));

                Microsoft.VisualStudio.Shell.Interop.VsDebugTargetInfo3[] debugTargetInfo = new Microsoft.VisualStudio.Shell.Interop.VsDebugTargetInfo3[1];

                // DLO_AlreadyRunning, because the device connection was set up above; the host is
                // told to attach this engine instead of starting an executable.
                debugTargetInfo[0].dlo = (uint)Microsoft.VisualStudio.Shell.Interop.DEBUG_LAUNCH_OPERATION.DLO_AlreadyRunning;
                debugTargetInfo[0].bstrExe = targetFile;
                debugTargetInfo[0].guidLaunchDebugEngine = new Guid("{7745DC5B-3E73-4B8B-B0CA-245D03DDCE59}");
                debugTargetInfo[0].LaunchFlags = grfLaunch;

                Microsoft.VisualStudio.Shell.Interop.VsDebugTargetProcessInfo[] debugTargetProcInfos = new Microsoft.VisualStudio.Shell.Interop.VsDebugTargetProcessInfo[debugTargetInfo.Length];

                // The host's result is returned as it is, so success here means the host accepted
                // the target.
                return iVsDebugger3.LaunchDebugTargets3((uint)(debugTargetInfo.Length), debugTargetInfo, debugTargetProcInfos);
            }

            return 16385;
        }


        public int LaunchDevice(Metadata iMetadata, out IDebugProcess iDebugProcess)
        {
            // Cleared first, so every early return leaves null unless a back end was already
            // created.
            iDebugProcess = null;

            try
            {
                // 协议类型arm的DebuggerType为8；协议类型为CORTEX_M的DebuggerType为32
                // 根据IDE传进来的协议类型使用不同的调试器
                object Value;
                // If the entry is missing, no back end is created, the cast below gives null and
                // the call on it throws; the catch turns that into 255.
                if (iMetadata.GetMetadata("DebuggerType", out Value) == Constants.S_OK)
                {
                    switch ((int)Value)
                    {
                        case 8:
                        iDebugProcess = new draleLia.iDebugger.DebugProcessControl();
                        ((DebugTarget)draleLia.iDebugger.DebugProcessControl.Instance).Logger = logger;
                        break;
                        case 32:
                        iDebugProcess = new draleLia.iDebugger32.DebugProcessControl();
                        ((DebugTarget)draleLia.iDebugger32.DebugProcessControl.Instance).Logger = logger;
                        break;
                        default:
                        return 16391;
                    }
                }

                var iDeviceProcess = iDebugProcess as IDeviceProcess;
                DeviceInfo[] devices;
                int ret_code = iDeviceProcess.GetDeviceInfo(iMetadata, out devices);

                if (!Succeed(ret_code))
                {
                    logger.LogError2(iConstants.Message(16392));
                    return ret_code;
                }

                #region add 
                logger.LogDebugMessage("Metadatas:\n" + iMetadata.GetMetaArgs());
                #endregion

                bool connected = false;

                if (devices != null)
                {
                    // With no remembered device and exactly one found, that device is picked
                    // automatically and the dialog may not appear at all.
                    if (connected_deviceinfo == null && devices.Length == 1)
                    {
                        connected_deviceinfo = devices[0];
                    }

                    // At most two Open attempts and at most one dialog. With a valid remembered
                    // device, pass one opens it. Otherwise pass one shows the dialog, and pass two
                    // tries whatever connected_deviceinfo holds after the dialog, without showing
                    // the dialog again.
                    int iTryCount = 2;

                    while (iTryCount > 0)
                    {
                        // Matched by Name and Index through DeviceCompare, so an equal entry from
                        // a new enumeration counts as the same device.
                        if (connected_deviceinfo != null && devices.Contains(connected_deviceinfo, device_compare))
                        {
                            ret_code = iDeviceProcess.Open(connected_deviceinfo);

                            if (Succeed(ret_code))
                            {
                                // Value still holds the DebuggerType from the switch above, which
                                // decides which back end to read the device type from.
                                if ((int)Value == 8)
                                {
                                    instance.device_type = ((DebugTarget)draleLia.iDebugger.DebugProcessControl.Instance).DeviceType;
                                }
                                else
                                {
                                    instance.device_type = ((DebugTarget)draleLia.iDebugger32.DebugProcessControl.Instance).DeviceType;
                                }
                                // 如果连接成功，不显示连接下载器对话框
                                connected = true;
                                break;
                            }

                            // Clearing a device that failed to open makes the next pass depend on
                            // the dialog's choice.
                            connected_deviceinfo = null;
                        }

                        // True only on the first pass, so the dialog is shown at most once per
                        // call.
                        if (iTryCount > 1)
                        {
                            var dlg = new DeviceConnection();

                            dlg.InitializeContent(devices);
                            dlg.ShowDialog();

                            if (user_cancel)
                            {
                                iDeviceProcess.Close();
                                user_cancel = false;

                                // The same 2 that LaunchDebug checks for to report a cancel.
                                return 2;
                            }
                        }

                        iTryCount -= 1;
                    }
                }
                else
                {
                    // A null list counts as a failed connection, but without the message logged
                    // below.
                    return 255;
                }

                if (!connected)
                {
                    logger.LogError2(iConstants.Message(16393));
                    return 255;
                }

                logger.LogDebugMessage("设备已连接");
                // Initialize runs only after a successful Open; when it fails the device is closed
                // again, so no half-ready connection is left open.
                ret_code = iDeviceProcess.Initialize(iMetadata);

                if (!Succeed(ret_code))
                {
                    iDeviceProcess.Close();
                    logger.LogError2(iConstants.Message(16386));
                   
                    return ret_code;
                }

                // On success the out parameter holds the same object, now connected and
                // initialized.
                iDebugProcess = iDeviceProcess as IDebugProcess;
                return Constants.S_OK;
            }
            catch (Exception e)
            {
                // Every exception in the sequence ends here and is reported as 255.
                Instance.Logger.LogException(e);
                return 255;
            }
        }

        public bool AssemblySource()
        {
            // The check is case-sensitive and lists only these four spellings, so "main.Asm"
            // returns false. A null preUrl also returns false.
            string[] ary = { ".asm", ".S", ".ASM", ".s" };
            return ary.Contains(System.IO.Path.GetExtension(preUrl));
        }

        public static bool Succeed(int ID)
        {
            // Only exactly S_OK counts as success; S_FALSE or any other code is a failure.
            return ID == Constants.S_OK;
        }

        public static int GetProcessID(IDebugProcess2 iDebugProcess, out int ID)
        {
            ID = 0;

            AD_PROCESS_ID[] ad_process_id = new AD_PROCESS_ID[1];

            if (Succeed(iDebugProcess.GetPhysicalProcessId(ad_process_id)))
            {
                // Only a system process id is accepted; a failed query or any other id type
                // returns 16388 with ID left at 0.
                if (ad_process_id[0].ProcessIdType == (int)enum_AD_PROCESS_ID.AD_PROCESS_ID_SYSTEM)
                {
                    ID = (int)ad_process_id[0].dwProcessId;
                    return Constants.S_OK;
                }
            }

            return 16388;
        }

        public int GetDeviceInfos(Metadata iMetadata, ref DeviceInfo[] iDevices)
        {
            // 协议类型arm的DebuggerType为8；协议类型为CORTEX_M的DebuggerType为32
            // 根据IDE传进来的协议类型使用不同的调试器
            object Value;
            // Its return value is ignored, and the switch below relies on the entry being present.
            iMetadata.GetMetadata("DebuggerType", out Value);

            IDeviceProcess iDeviceProcess;
            IDebugProcess iDebugProcess;
            switch ((int)Value)
            {
                case 8:
                iDebugProcess = new draleLia.iDebugger.DebugProcessControl();
                break;
                case 32:
                iDebugProcess = new draleLia.iDebugger32.DebugProcessControl();
                break;
                default:
                return 16391;
            }

            // A short-lived back end used only to list devices; it is closed before returning and
            // does not replace the IDebugProcess property.
            iDeviceProcess = iDebugProcess as IDeviceProcess;
            int ret_code = iDeviceProcess.GetDeviceInfo(iMetadata, out iDevices);
            iDeviceProcess.Close();

            if (!Succeed(ret_code))
            {
                return ret_code;
            }

            return Constants.S_OK;
        }

        public int SetDeviceInfo(DeviceInfo info)
        {
            // Only stores the choice; LaunchDevice opens it on its next pass or its next call.
            connected_deviceinfo = info;
            return Constants.S_OK;
        }

        public int GotoCursor(string file, int line)
        {
            Instance.Logger.LogDebugTrace("GotoCursor@draleLia.iDebugEngine.Utils");

            lock (VISUALBLOCKLOCK)
            {
                // Goes through the property, so IDebugProcess must already be set by a successful
                // LaunchDebug.
                return IDebugProcess.GotoCursor(file, line);
            }
        }

        public int ReadRegisters(int address, out byte[] value)
        {
            Instance.Logger.LogDebugTrace("ReadRegisters@draleLia.iDebugEngine.Utils");

            lock (VISUALBLOCKLOCK)
            {
                return IDebugProcess.ReadRegisters(address, out value);
            }
        }

        public int WriteRegister(int address, byte[] value)
        {
            Instance.Logger.LogDebugTrace("WriteRegister@draleLia.iDebugEngine.Utils");

            lock (VISUALBLOCKLOCK)
            {
                return IDebugProcess.WriteRegister(address, value);
            }
        }

        public int ReadMemory(uint address, int size, out Dictionary<uint,byte[]> buffer)
        {
            // count increases only after a read finishes, so each start line and its finish line
            // carry the same idx and can be matched in the log.
            Instance.Logger.LogDebugTrace("ReadMemory@draleLia.iDebugEngine.Utils, idx : " + count);

            lock (VISUALBLOCKLOCK)
            {
                int ret = IDebugProcess.ReadMemory(address, size, out buffer);

                Instance.Logger.LogDebugTrace("ReadMemory finish, idx : " + count++);

                return ret;
            }
        }

        public int WriteMemory(uint address, byte[] buffer)
        {
            Instance.Logger.LogDebugTrace("WriteMemory@draleLia.iDebugEngine.Utils");

            lock (VISUALBLOCKLOCK)
            {
                return IDebugProcess.WriteMemory(address, buffer);
            }
        }

        // 栈窗口需要用到的一个数组
        public static List<string> StackBuffer = new List<string>();
        /// <summary>
        /// The comparer LaunchDevice uses to look for the remembered device in a new enumeration.
        /// </summary>
        private static DeviceCompare device_compare = new DeviceCompare();
        public static List<SymbolInfo> localSymbols = new List<SymbolInfo>();
        #endregion
    }

    public class DeviceCompare : IEqualityComparer<DeviceInfo>
    {
        #region IEqualityComparer<DeviceInfo> Members

        /// <summary>
        /// Devices are the same when both Name and Index match; other members are not compared.
        /// </summary>
        public bool Equals(DeviceInfo x, DeviceInfo y)
        {
            if (x.Name == y.Name &&
                x.Index == y.Index)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public int GetHashCode(DeviceInfo obj)
        {
            // Used only when a hash is needed, for example by hash-based collections; the Contains
            // check in LaunchDevice calls Equals directly.
            return obj.GetHashCode();
        }

        #endregion
    }
    #endregion
}
