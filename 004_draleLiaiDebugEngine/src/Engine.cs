/*
 * Implements the debug engine's launch, engine and program roles in one COM-visible object,
 * handing most work to the WeldeLia debug process taken from Utils.Instance. LaunchSuspended must
 * run first: it builds the callback, the breakpoint manager and the target process that the other
 * members rely on. Attach then records the program id and sends the creation, load and entry-point
 * events. Run control (Execute, Step, CauseBreak, Continue, Terminate) goes straight to the debug
 * process. Execute and CauseBreak run under a shared lock, and a successful Execute or Step clears
 * the shared buffer cache.
 */
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio;
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.Win32;
using WeldeLia;

namespace draleLia.iDebugEngine
{
	[ComVisible(true)]
	[Guid("7745DC5B-3E73-4B8B-B0CA-245D03DDCE59")]
	public class Engine : IDebugEngineLaunch2, IDebugEngine2, IDebugProgram2
	{
		/// <summary>
		/// Stays Guid.Empty until Attach stores the id of the attached program. ResumeProcess
		/// reports success only once it is set.
		/// </summary>
		private System.Guid iProgramID;

		/// <summary>
		/// Created and started in LaunchSuspended. TerminateProcess kills it.
		/// </summary>
		private System.Diagnostics.Process iTargetProcess;

		private EngineThread iMainThread;

		private EngineCallback iEngineCallback;

		private WeldeLia.IDebugProcess iDebugProcess;

		private BreakpointManager iBreakpointManager;

		/// <summary>
		/// Public and shared with other engine objects. Within this class it is only ever set to
		/// null, after the target has run.
		/// </summary>
		public Engine.BufferCache mBufferCache;

		public System.Diagnostics.Process TargetProcess
		{
			get
			{
				return this.iTargetProcess;
			}
		}

		internal EngineThread MainThread
		{
			get
			{
				return this.iMainThread;
			}
		}

		internal EngineCallback Callback
		{
			get
			{
				return this.iEngineCallback;
			}
		}

		internal WeldeLia.IDebugProcess DebugProcess
		{
			get
			{
				return this.iDebugProcess;
			}
		}

		internal BreakpointManager BreakpointManager
		{
			get
			{
				return this.iBreakpointManager;
			}
		}

		public int CanTerminateProcess(IDebugProcess2 pProcess)
		{
			Utils.Instance.Logger.LogDebugTrace("IDebugEngineLaunch2.CanTerminateProcess@draleLia.iDebugEngine.Engine");

			return 0;
		}

		/// <summary>
		/// Returns 0 only if the debug process exists, Initialize succeeds and the port resolves
		/// the started process into ppProcess. A missing debug process or a failed port lookup
		/// returns 1. A failed Initialize logs the process's message and returns E_INVALIDARG.
		/// </summary>
		public int LaunchSuspended(string pszServer, IDebugPort2 pPort, string pszExe, string pszArgs, string pszDir, string bstrEnv, string pszOptions, enum_LAUNCH_FLAGS dwLaunchFlags, uint hStdInput, uint hStdOutput, uint hStdError, IDebugEventCallback2 pCallback, out IDebugProcess2 ppProcess)
		{
			Utils.Instance.Logger.LogDebugTrace("IDebugEngineLaunch2.LaunchSuspended@draleLia.iDebugEngine.Engine");

			int result;
			ppProcess = null;

			// These three fields are set here before anything can fail, so later calls find them
			// even when the launch itself fails.
			iEngineCallback = new EngineCallback(this, pCallback);
			iBreakpointManager = new BreakpointManager(this);
			iDebugProcess = Utils.Instance.IDebugProcess;
			if (iDebugProcess != null)
			{
				Metadata metadata = Utils.Instance.Metadata;
                // Events from the debug process are routed into the engine callback through this
                // delegate.
                OnDebugCallback callback = new OnDebugCallback(this.iEngineCallback.OnCallback);

				int initResult = iDebugProcess.Initialize(metadata, callback);
				if (!Utils.Succeed(initResult))
				{
					string msg;

					DebugProcess.GetMessageInfo(initResult, out msg);
					Utils.Instance.Logger.LogError2(msg);
					result = VSConstants.E_INVALIDARG;					
				}
				else
				{
					// Reads the debug process from Utils.Instance again after Initialize, instead
					// of keeping the earlier reference.
					iDebugProcess = Utils.Instance.IDebugProcess;
					iTargetProcess = new System.Diagnostics.Process();
					iTargetProcess.StartInfo.FileName = pszExe;
					// Passes this process's id to the target. For example, if this process has id
					// 4120, the argument becomes "-pid:4120".
					iTargetProcess.StartInfo.Arguments = string.Format("-pid:{0}", Process.GetCurrentProcess().Id);
					iTargetProcess.StartInfo.WorkingDirectory = pszDir;
					iTargetProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
					iTargetProcess.Start();
					AD_PROCESS_ID process_ID = (default(AD_PROCESS_ID));
					// Type 0 marks dwProcessId as a system process id, so the port can look up the
					// process started above.
					process_ID.ProcessIdType = 0u;
					process_ID.dwProcessId = (uint)iTargetProcess.Id;
					if (!Utils.Succeed(pPort.GetProcess(process_ID, out ppProcess)))
					{
						Utils.Instance.Logger.LogError2(iConstants.Message(iConstants.E_CANNOTGETPROCESS));
						result = 1;
					}
					else
					{
						result = 0;
					}
				}
			}
			else
			{
				result = 1;
			}
			return result;
		}

		/// <summary>
		/// Success requires three things: the process id and port are obtained, a ProgramNode for
		/// that id is added through the default port's notify interface, and iProgramID has been
		/// set by then. If any of these fails, it returns E_INVALIDARG.
		/// </summary>
		public int ResumeProcess(IDebugProcess2 pProcess)
		{
			Utils.Instance.Logger.LogDebugTrace("IDebugEngineLaunch2.ResumeProcess@draleLia.iDebugEngine.Engine");
			
			int id;
			IDebugPort2 port;
			if (Utils.Succeed(Utils.GetProcessID(pProcess, out id)) && Utils.Succeed(pProcess.GetPort(out port)))
			{
				// Direct cast, so a port that does not implement IDebugDefaultPort2 throws
				// InvalidCastException here.
				IDebugDefaultPort2 defaultPort = (IDebugDefaultPort2)port;
				IDebugPortNotify2 iDebugPortNotify;
				if (Utils.Succeed(defaultPort.GetPortNotify(out iDebugPortNotify)) && Utils.Succeed(iDebugPortNotify.AddProgramNode(new ProgramNode(id))) && this.iProgramID != Guid.Empty)
				{
					return 0;
				}
			}
			return VSConstants.E_INVALIDARG;	
		}

		public int TerminateProcess(IDebugProcess2 pProcess)
		{
			Utils.Instance.Logger.LogDebugTrace("IDebugEngineLaunch2.TerminateProcess@draleLia.iDebugEngine.Engine");

			// Clears the callback's terminated flag before the kill.
			iEngineCallback.HasTerminated = false;			
			try
			{
				iTargetProcess.Kill();
			}
			catch (InvalidOperationException)
			{
				// The target has already exited.
			}

			return 0;
		}

		/// <summary>
		/// Accepts only a call with exactly one program whose process, process id and program id
		/// can all be read. Any other case, or any exception, returns 1. The exception is logged.
		/// </summary>
		public int Attach(IDebugProgram2[] rgpPrograms, IDebugProgramNode2[] rgpProgramNodes, uint celtPrograms, IDebugEventCallback2 pCallback, enum_ATTACH_REASON dwReason)
		{
			Utils.Instance.Logger.LogDebugTrace("IDebugEngine2.Attach@draleLia.iDebugEngine.Engine");
	
			try
			{
				IDebugProcess2 iDebugProcess;
				int i;
				System.Guid guidProgramId;
				if (celtPrograms == 1u && Utils.Succeed(rgpPrograms[0].GetProcess(out iDebugProcess)) && Utils.Succeed(Utils.GetProcessID(iDebugProcess, out i)) && Utils.Succeed(rgpPrograms[0].GetProgramId(out guidProgramId)))
				{
					this.iProgramID = guidProgramId;
					// The order matters: engine and program creation come first, then the main
					// thread is created through the callback, then load-complete and entry-point
					// events close the attach sequence.
					DebugEngineCreateEvent.Send(this);
					DebugProgramCreateEvent.Send(this);

					iEngineCallback.CreateThread(new OnCreateThread(this.iEngineCallback.OnMainThread), out this.iMainThread);

					DebugLoadCompleteEvent.Send(this);
					DebugEntryPointEvent.Send(this);
					return 0;
				}
			}
			catch (Exception ex)
			{
				Utils.Instance.Logger.LogException(ex);
			}
			return 1;
		}

		/// <summary>
		/// Runs under the same lock as Execute. It returns 0 only if the debug process accepts the
		/// break request, otherwise 1.
		/// </summary>
		public int CauseBreak()
		{
			Utils.Instance.Logger.LogDebugTrace("IDebugEngine2.CauseBreak@draleLia.iDebugEngine.Engine");

			lock(Utils.Instance.VISUALBLOCKLOCK)
			{
				if (Utils.Succeed(DebugProcess.CauseBreak()))
				{
					Utils.Instance.Logger.LogDebugTrace("CauseBreak Finish");
					return 0;
				}
			}
			return 1;
		}

		public int ContinueFromSynchronousEvent(IDebugEvent2 pEvent)
		{
			Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugEngine2.ContinueFromSynchronousEvent@draleLia.iDebugEngine.Engine");

			return VSConstants.E_NOTIMPL;
		}

		public int CreatePendingBreakpoint(IDebugBreakpointRequest2 pBPRequest, out IDebugPendingBreakpoint2 ppPendingBP)
		{
			Utils.Instance.Logger.LogDebugTrace("IDebugEngine2.CreatePendingBreakpoint@draleLia.iDebugEngine.Engine");

			// Never fails. The request is only wrapped here.
			ppPendingBP = new PendingBreakpoint(pBPRequest, this);

			return 0;
		}

		/// <summary>
		/// Closes the debug process through its IDeviceProcess interface and clears the shared
		/// Utils.Instance reference, whether or not Close succeeded. It always returns 0, logging
		/// the outcome.
		/// </summary>
		public int DestroyProgram(IDebugProgram2 pProgram)
		{
			Utils.Instance.Logger.LogDebugTrace("IDebugEngine2.DestroyProgram@draleLia.iDebugEngine.Engine");
			IDebugProcess iDebugProcess = Utils.Instance.IDebugProcess;
			if (iDebugProcess != null)
			{
				IDeviceProcess deviceProcess = (IDeviceProcess)iDebugProcess;
				int closeResult = deviceProcess.Close();
				Utils.Instance.IDebugProcess = null;
				if (Utils.Succeed(closeResult))
				{
					Utils.Instance.Logger.LogMessage(iConstants.Message(iConstants.S_CONNECTIONCLOSE));
				}
				else
				{
					string msg = "";
					DebugProcess.GetMessageInfo(closeResult, out msg);
					Utils.Instance.Logger.LogError(msg, false);
				}
			}
			return 0;
		}

		public int EnumPrograms(out IEnumDebugPrograms2 ppEnum)
		{
			ppEnum = null;
			Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugEngine2.EnumPrograms@draleLia.iDebugEngine.Engine");

			return VSConstants.E_NOTIMPL;
		}

		public int GetEngineId(out System.Guid pguidEngine)
		{
			Utils.Instance.Logger.LogDebugTrace("IDebugEngine2.GetEngineId@draleLia.iDebugEngine.Engine");

			// Same GUID as the class's Guid attribute and the one reported by GetEngineId's
			// counterpart GetEngineInfo.
			pguidEngine = new System.Guid("{7745DC5B-3E73-4B8B-B0CA-245D03DDCE59}");

			return 0;
		}

		public int RemoveAllSetExceptions(ref System.Guid guidType)
		{
			Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugEngine2.RemoveAllSetExceptions@draleLia.iDebugEngine.Engine");

			return VSConstants.E_NOTIMPL;
		}

		public int RemoveSetException(EXCEPTION_INFO[] pException)
		{
			Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugEngine2.RemoveSetException@draleLia.iDebugEngine.Engine");

			return VSConstants.E_NOTIMPL;
		}

		public int SetException(EXCEPTION_INFO[] pException)
		{
			Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugEngine2.SetException@draleLia.iDebugEngine.Engine");

			return VSConstants.E_NOTIMPL;
		}

		public int SetLocale(ushort wLangID)
		{
			Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugEngine2.SetLocale@draleLia.iDebugEngine.Engine");

			return VSConstants.E_NOTIMPL;
		}

		public int SetMetric(string pszMetric, object varValue)
		{
			Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugEngine2.SetMetric@draleLia.iDebugEngine.Engine");

			return VSConstants.E_NOTIMPL;
		}

		public int SetRegistryRoot(string pszRegistryRoot)
		{
			Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugEngine2.SetRegistryRoot@draleLia.iDebugEngine.Engine");

			return VSConstants.E_NOTIMPL;
		}

		public int Attach(IDebugEventCallback2 pCallback)
		{
			Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProgram2.Attach@draleLia.iDebugEngine.Engine");

			return VSConstants.E_NOTIMPL;
		}

		public int CanDetach()
		{
			Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.CanDetach@draleLia.iDebugEngine.Engine");

			return 0;
		}

		public int Continue(IDebugThread2 pThread)
		{
			Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.Continue@draleLia.iDebugEngine.Engine");

			// Continuing only resets the debug process. It does not resume execution by itself,
			// which is what Execute does.
			iDebugProcess.Reset();
			return 0;
		}

		public int Detach()
		{
			Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.Detach@draleLia.iDebugEngine.Engine");

			return 0;
		}

		/// <summary>
		/// Resolves a document position to at most one code context, at the start address of the
		/// matching line. Any failure, or a null line info, returns E_INVALIDARG with ppEnum left
		/// null.
		/// </summary>
		public int EnumCodeContexts(IDebugDocumentPosition2 pDocPos, out IEnumDebugCodeContexts2 ppEnum)
		{
			Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.EnumCodeContexts@draleLia.iDebugEngine.Engine");

			ppEnum = null;
			try
			{
				string sFileName;
				pDocPos.GetFileName(out sFileName);


				TEXT_POSITION[] posStart = new Microsoft.VisualStudio.Debugger.Interop.TEXT_POSITION[1];
				TEXT_POSITION[] posEnd = new Microsoft.VisualStudio.Debugger.Interop.TEXT_POSITION[1];
				pDocPos.GetRange(posStart, posEnd);

				WeldeLia.LineInfo lineInfo;
				int errorCode = DebugProcess.GetLineInfo(sFileName, (int)(posStart[0].dwLine + 1), out lineInfo);
				if (Utils.Succeed(errorCode) && lineInfo != null)
				{
					CodeContext[] codeContexts = new CodeContext[1];
					codeContexts[0] = new CodeContext(lineInfo.StartAddress, this);
					ppEnum = new EnumDebugCodeContext(codeContexts);
					return 0;
				}
			}
			catch (Exception ex)
			{
				Utils.Instance.Logger.LogException(ex);
			}
			return VSConstants.E_INVALIDARG;
		}

		public int EnumCodePaths(string pszHint, IDebugCodeContext2 pStart, IDebugStackFrame2 pFrame, int fSource, out IEnumCodePaths2 ppEnum, out IDebugCodeContext2 ppSafety)
		{
			Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProgram2.EnumCodePaths@draleLia.iDebugEngine.Engine");

			ppEnum = null;
			ppSafety = null;
			return VSConstants.E_NOTIMPL;
		}

		public int EnumModules(out IEnumDebugModules2 ppEnum)
		{
			Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProgram2.EnumModules@draleLia.iDebugEngine.Engine");

			ppEnum = null;
			return VSConstants.E_NOTIMPL;
		}

		/// <summary>
		/// Always enumerates exactly one thread, the main thread. That entry is null until Attach
		/// has created the thread.
		/// </summary>
		public int EnumThreads(out IEnumDebugThreads2 ppEnum)
		{
			Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.EnumThreads@draleLia.iDebugEngine.Engine");

			EngineThread[] engineThreads = new EngineThread[1];
			engineThreads[0] = iMainThread;
			ppEnum = new EnumDebugThreads(engineThreads);

			return 0;
		}

		public int Execute()
		{
			Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.Execute@draleLia.iDebugEngine.Engine");

			lock(Utils.Instance.VISUALBLOCKLOCK)
			{
			
				// Holds VISUALBLOCKLOCK for the whole call, so it never overlaps CauseBreak.
				int error = DebugProcess.Execute();
				
				if (Utils.Succeed(error))
				{
					// After the target runs, cached bytes may no longer match its memory, so the
					// cache is dropped.
					mBufferCache = null;

					Utils.Instance.Logger.LogDebugTrace("Execute Finish");
					return 0;
				}

				string msg = "";
				DebugProcess.GetMessageInfo(error, out msg);
				Utils.Instance.Logger.LogError(msg, false);

				return VSConstants.E_INVALIDARG;
			}
		}

		public int GetDebugProperty(out IDebugProperty2 ppProperty)
		{
			Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProgram2.GetDebugProperty@draleLia.iDebugEngine.Engine");

			ppProperty = null;
			return VSConstants.E_NOTIMPL;
		}

		public int GetDisassemblyStream(enum_DISASSEMBLY_STREAM_SCOPE dwScope, IDebugCodeContext2 pCodeContext, out IDebugDisassemblyStream2 ppDisassemblyStream)
		{
			Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.GetDisassemblyStream@draleLia.iDebugEngine.Engine");

			ppDisassemblyStream = new DisassemblyStream(dwScope, pCodeContext, this);

			return 0;
		}

		public int GetENCUpdate(out object ppUpdate)
		{
			Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProgram2.GetENCUpdate@draleLia.iDebugEngine.Engine");

			ppUpdate = null;
			return VSConstants.E_NOTIMPL;
		}


		public int GetEngineInfo(out string pbstrEngine, out System.Guid pguidEngine)
		{
			Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.GetEngineInfo@draleLia.iDebugEngine.Engine");

			pbstrEngine = "draleLia Debug Engine";
			pguidEngine = new System.Guid("{7745DC5B-3E73-4B8B-B0CA-245D03DDCE59}");

			return 0;
		}

		/// <summary>
		/// Holds an address, a size and byte arrays keyed by uint. Engine only ever discards it.
		/// </summary>
		public class BufferCache
		{
			public uint addr;
			public int size;
			public Dictionary<uint, byte[]> buffer;
		}

		public int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes)
		{
			Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.GetMemoryBytes@draleLia.iDebugEngine.Engine");

			ppMemoryBytes = new DebugMemoryBytes(this);

			return 0;
		}

		public int GetName(out string pbstrName)
		{
			Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.GetName@draleLia.iDebugEngine.Engine");

			pbstrName = "draleLia Program";

			return 0;
		}

		public int GetProcess(out IDebugProcess2 ppProcess)
		{
			Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProgram2.GetProcess@draleLia.iDebugEngine.Engine");

			ppProcess = null;

			return VSConstants.E_NOTIMPL;
		}

		public int GetProgramId(out System.Guid pguidProgramId)
		{
			Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.GetProgramId@draleLia.iDebugEngine.Engine");

			pguidProgramId = iProgramID;

			return 0;
		}

		/// <summary>
		/// Maps a step kind and unit onto a WeldeLia step type. A line or statement unit becomes a
		/// statement step, and an instruction unit becomes an instruction step.
		/// </summary>
		public int Step(IDebugThread2 pThread, enum_STEPKIND sk, enum_STEPUNIT Step)
		{
			Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.Step@draleLia.iDebugEngine.Engine");

			try
			{
				// A kind or unit not covered below leaves step at default(StepType) and still
				// sends that value to the debug process.
				WeldeLia.StepType step = default(StepType);
			
				if(sk == enum_STEPKIND.STEP_INTO)
				{
					if(Step == enum_STEPUNIT.STEP_LINE || Step == enum_STEPUNIT.STEP_STATEMENT)
					{
						step = StepType.StatementStepIn;
					}
					else if(Step == enum_STEPUNIT.STEP_INSTRUCTION)
					{
						step = StepType.InstructionStepIn;
					}
				}

				if(sk == enum_STEPKIND.STEP_OVER)
				{
					if(Step == enum_STEPUNIT.STEP_LINE || Step == enum_STEPUNIT.STEP_STATEMENT)
					{
						step = StepType.StatementStepOver;
					}
					else if(Step == enum_STEPUNIT.STEP_INSTRUCTION)
					{
						step = StepType.InstructionStepOver;
					}
				}

				if(sk == enum_STEPKIND.STEP_OUT)
				{
					if(Step == enum_STEPUNIT.STEP_LINE || Step == enum_STEPUNIT.STEP_STATEMENT)
					{
						step = StepType.StatementStepOut;
					}
					else if(Step == enum_STEPUNIT.STEP_INSTRUCTION)
					{
						step = StepType.InstructionStepOut;
					}
				}

				int error = DebugProcess.Step(step);
				if (Utils.Succeed(error))
				{
				    mBufferCache = null;
				    
					Utils.Instance.Logger.LogDebugMessage(string.Format("Step On {0}", step));
					return 0;
				}
			
			    // On failure, the error is logged and an error event naming the step kind is sent
			    // to the debugger.
			    string msg = "";
				DebugProcess.GetMessageInfo(error, out msg);
				Utils.Instance.Logger.LogError(msg, false);

				if (sk == enum_STEPKIND.STEP_INTO)
				{
					DebugErrorEvent.Send(this, iConstants.Message(iConstants.E_STEPIN), error);
				}
				else if (sk == enum_STEPKIND.STEP_OVER)
				{
					DebugErrorEvent.Send(this, iConstants.Message(iConstants.E_STEPOVER), error);
				}
				else if (sk == enum_STEPKIND.STEP_OUT)
				{
					DebugErrorEvent.Send(this, iConstants.Message(iConstants.E_STEPOUT), error);
				}
				
			}
			catch (Exception ex)
			{
				Utils.Instance.Logger.LogException(ex);

			}
			// Returns 0 even after a failed step or a caught exception. Failures are reported only
			// through the log and the error event.
			return 0;
		}

		public int Terminate()
		{
			Utils.Instance.Logger.LogDebugTrace("IDebugProgram2.Terminate@draleLia.iDebugEngine.Engine");

			DebugProcess.Terminate();
			// Tells the debugger the program has ended, so it leaves the "stopping" state.
			DebugProgramDestroyEvent.Send(this, 0);
			
			return 0;
		}

		public int WriteDump(enum_DUMPTYPE DUMPTYPE, string pszDumpUrl)
		{
			Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProgram2.WriteDump@draleLia.iDebugEngine.Engine");

			return VSConstants.E_NOTIMPL;
		}
	}
}
