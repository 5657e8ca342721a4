/*
 * Provides the objects a Visual Studio debug engine hands back for breakpoints and disassembly,
 * plus a logger used throughout. ErrorBreakpoint pairs a PendingBreakpoint with an
 * ErrorBreakpointResolution. BreakpointResolution and ErrorBreakpointResolution describe where a
 * breakpoint sits by wrapping either a DocumentPosition (file and line) or a CodeContext (address)
 * as a COM interface pointer. DisassemblyStream keeps one current instruction address: Seek sets
 * it, and Read disassembles from it through Engine.DebugProcess and then advances it. Log queues
 * text under a lock until Output flushes it to the debug pane, and writes exceptions to
 * timestamped files in a dated folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Reflection;

using WeldeLia;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell.Interop;

namespace draleLia.iDebugEngine
{
    #region IDebugErrorBreakpoint2

    /// <summary>
    /// Holds the two objects given to the constructor and returns the same references from both
    /// getters, with S_OK even when they are null.
    /// </summary>
    public class ErrorBreakpoint : IDebugErrorBreakpoint2
    {
        private readonly PendingBreakpoint iPendingBreakpoint;
        private readonly ErrorBreakpointResolution iErrorBreakpointResolution;

        public ErrorBreakpoint(PendingBreakpoint iPendingBreakpoint, ErrorBreakpointResolution iErrorBreakpointResolution)
        {
            this.iPendingBreakpoint = iPendingBreakpoint;
            this.iErrorBreakpointResolution = iErrorBreakpointResolution;
        }

        public int GetBreakpointResolution(out IDebugErrorBreakpointResolution2 ppErrorResolution)
        {
            ppErrorResolution = iErrorBreakpointResolution;
            return VSConstants.S_OK;
        }

        public int GetPendingBreakpoint(out IDebugPendingBreakpoint2 ppPendingBreakpoint)
        {
            ppPendingBreakpoint = iPendingBreakpoint;
            return VSConstants.S_OK;
        }
    }
    #endregion

    #region IDebugBreakpointResolution2

    /// <summary>
    /// Describes a breakpoint that has been bound, reading its type and location from the pending
    /// breakpoint's BreakpointInfo each time it is asked.
    /// </summary>
    public class BreakpointResolution : IDebugBreakpointResolution2
    {
        private readonly PendingBreakpoint iPendingBreakpoint;
        private readonly Engine iEngine;

        public BreakpointResolution(PendingBreakpoint iPendingBreakpoint, Engine iEngine)
        {
            this.iPendingBreakpoint = iPendingBreakpoint;
            this.iEngine = iEngine;
        }

        /// <summary>
        /// Writes pBPType[0] without a null check, so the caller must pass an array with at least
        /// one element.
        /// </summary>
        public int GetBreakpointType(Microsoft.VisualStudio.Debugger.Interop.enum_BP_TYPE[] pBPType)
        {
            pBPType[0] = (Microsoft.VisualStudio.Debugger.Interop.enum_BP_TYPE)iPendingBreakpoint.BreakpointInfo.VsType();
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Fills only the groups requested in dwFields and ORs the matching flag into the result's
        /// dwFields so the caller knows which members are valid. An unsupported breakpoint type, or
        /// any exception (which is logged), returns E_INVALIDARG.
        /// </summary>
        public int GetResolutionInfo(enum_BPRESI_FIELDS dwFields, BP_RESOLUTION_INFO[] pBPResolutionInfo)
        {
            try
            {
                if ((dwFields & enum_BPRESI_FIELDS.BPRESI_BPRESLOCATION) != 0)
                {
                    BP_RESOLUTION_LOCATION location = new BP_RESOLUTION_LOCATION();
                    // VsType() is cast to int and then to uint because bpType is declared as an
                    // unsigned field.
                    location.bpType = (uint)(int)iPendingBreakpoint.BreakpointInfo.VsType();

                    switch (iPendingBreakpoint.BreakpointInfo.Type)
                    {
                        // A file/line breakpoint is reported as a document position in
                        // unionmember2. The -1 and the empty string are passed to LineInfo as they
                        // stand.
                        case BreakpointInfo.BreakpointType.CodeFileLine:

                            LineInfo line = new LineInfo(-1,
                                            iPendingBreakpoint.BreakpointInfo.FileName,
                                            iPendingBreakpoint.BreakpointInfo.LineNo, "");
                            DocumentPosition doc_position = new DocumentPosition(line);

                            // GetComInterfaceForObject returns a reference-counted interface
                            // pointer. Whoever receives the BP_RESOLUTION_LOCATION becomes its
                            // holder.
                            location.unionmember2 = Marshal.GetComInterfaceForObject(
                                doc_position, typeof(IDebugDocumentPosition2));
                 
                            break;
                        // An address breakpoint is reported as a code context in unionmember1,
                        // built from the stored address and the engine.
                        case BreakpointInfo.BreakpointType.CodeAddress:
                            CodeContext code_context = new CodeContext(iPendingBreakpoint.BreakpointInfo.Address, iEngine);

                            location.unionmember1 = Marshal.GetComInterfaceForObject(
                                code_context, typeof(IDebugCodeContext2));
                        
                            break;
                        // Any other breakpoint type returns before anything is written to
                        // pBPResolutionInfo, even if the program field was requested.
                        default:
                            return VSConstants.E_INVALIDARG;
                    }

                    pBPResolutionInfo[0].bpResLocation = location;
                    pBPResolutionInfo[0].dwFields |= enum_BPRESI_FIELDS.BPRESI_BPRESLOCATION;
                }

                // The engine object itself is given as the program, so Engine must implement
                // IDebugProgram2 for this assignment to compile.
                if ((dwFields & enum_BPRESI_FIELDS.BPRESI_PROGRAM) != 0)
                {
                    pBPResolutionInfo[0].pProgram = iEngine;
                    pBPResolutionInfo[0].dwFields |= enum_BPRESI_FIELDS.BPRESI_PROGRAM;
                }

                return VSConstants.S_OK;
            }
            catch (Exception x)
            {
                Utils.Instance.Logger.LogException(x);
            }

            return VSConstants.E_INVALIDARG;
        }
    }
    #endregion

    #region IDebugErrorBreakpointResolution2

    /// <summary>
    /// Reports a breakpoint that could not be bound normally. It builds the location the same way
    /// as BreakpointResolution, and also supplies the warning text from the constructor and an
    /// error type.
    /// </summary>
    public class ErrorBreakpointResolution : IDebugErrorBreakpointResolution2
    {
        private readonly PendingBreakpoint iPendingBreakpoint;
        private readonly string iWarning;
        private readonly Engine iEngine;

        public ErrorBreakpointResolution(PendingBreakpoint iPendingBreakpoint, string iWarning, Engine iEngine)
        {
            this.iPendingBreakpoint = iPendingBreakpoint;
            this.iWarning = iWarning;
            this.iEngine = iEngine;
        }

        public int GetBreakpointType(Microsoft.VisualStudio.Debugger.Interop.enum_BP_TYPE[] pBPType)
        {
            // Unlike BreakpointResolution, a null array is tolerated and answered with S_FALSE.
            if (pBPType != null)
            {
                pBPType[0] = (Microsoft.VisualStudio.Debugger.Interop.enum_BP_TYPE)iPendingBreakpoint.BreakpointInfo.VsType();
                return VSConstants.S_OK;
            }

            return VSConstants.S_FALSE;
        }

        /// <summary>
        /// Only requested field groups are filled and flagged. An unknown breakpoint type, or a
        /// logged exception, returns E_INVALIDARG.
        /// </summary>
        public int GetResolutionInfo(enum_BPERESI_FIELDS dwFields, BP_ERROR_RESOLUTION_INFO[] pErrorResolutionInfo)
        {
            try
            {
                if ((dwFields & enum_BPERESI_FIELDS.BPERESI_BPRESLOCATION) != 0)
                {
                    BP_RESOLUTION_LOCATION location = new BP_RESOLUTION_LOCATION();
                    location.bpType = (uint)(int)iPendingBreakpoint.BreakpointInfo.VsType();

                    switch (iPendingBreakpoint.BreakpointInfo.Type)
                    {
                        case BreakpointInfo.BreakpointType.CodeFileLine:

                            LineInfo line = new LineInfo(-1,
                                            iPendingBreakpoint.BreakpointInfo.FileName,
                                            iPendingBreakpoint.BreakpointInfo.LineNo, "");
                            DocumentPosition doc_position = new DocumentPosition(line);

                            location.unionmember2 = Marshal.GetComInterfaceForObject(
                                doc_position, typeof(IDebugDocumentPosition2));

                            break;
                        case BreakpointInfo.BreakpointType.CodeAddress:
                            CodeContext code_context = new CodeContext(iPendingBreakpoint.BreakpointInfo.Address, iEngine);

                            location.unionmember1 = Marshal.GetComInterfaceForObject(
                                code_context, typeof(IDebugCodeContext2));

                            break;
                        default:
                            return VSConstants.E_INVALIDARG;
                    }

                    pErrorResolutionInfo[0].bpResLocation = location;
                    pErrorResolutionInfo[0].dwFields |= enum_BPERESI_FIELDS.BPERESI_BPRESLOCATION;
                }

                if ((dwFields & enum_BPERESI_FIELDS.BPERESI_PROGRAM) != 0)
                {
                    pErrorResolutionInfo[0].pProgram = iEngine;
                    pErrorResolutionInfo[0].dwFields |= enum_BPERESI_FIELDS.BPERESI_PROGRAM;
                }

                // The message is the warning string given to the constructor, passed through
                // unchanged.
                if ((dwFields & enum_BPERESI_FIELDS.BPERESI_MESSAGE) != 0)
                {
                    pErrorResolutionInfo[0].dwFields |= enum_BPERESI_FIELDS.BPERESI_MESSAGE;
                    pErrorResolutionInfo[0].bstrMessage = iWarning;
                }

                // The type is fixed at BPET_GENERAL_WARNING, so the caller is told this is a
                // warning rather than an error.
                if ((dwFields & enum_BPERESI_FIELDS.BPERESI_TYPE) != 0)
                {
                    pErrorResolutionInfo[0].dwFields |= enum_BPERESI_FIELDS.BPERESI_TYPE;
                    pErrorResolutionInfo[0].dwType = enum_BP_ERROR_TYPE.BPET_GENERAL_WARNING;
                }

                return VSConstants.S_OK;
            }
            catch (Exception x)
            {
                Utils.Instance.Logger.LogException(x);
            }

            return VSConstants.E_INVALIDARG;
        }
    }
    #endregion

    #region IDebugDisassemblyStream2

    /// <summary>
    /// Serves disassembly to the debugger one batch at a time, using instruction addresses as the
    /// code location ids.
    /// </summary>
    public class DisassemblyStream : IDebugDisassemblyStream2
    {
        private readonly Engine iEngine;
        private readonly enum_DISASSEMBLY_STREAM_SCOPE dwScope;
        private readonly IDebugCodeContext2 pCodeContext;
        /// <summary>
        /// Current stream position. The constructor and Seek set it, and Read starts there and
        /// moves it past the last instruction it fetched.
        /// </summary>
        private long iInstAddr;

        public DisassemblyStream(enum_DISASSEMBLY_STREAM_SCOPE dwScope, IDebugCodeContext2 pCodeContext, Engine iEngine)
        {
            try
            {
                this.iEngine = iEngine;
                this.dwScope = dwScope;
                this.pCodeContext = pCodeContext;

                // The start address is read back from the context as text and parsed as
                // hexadecimal. Convert.ToInt32 with base 16 accepts a 0X prefix, so "0X00001A2C"
                // gives 6700. If parsing fails the exception is logged and the position stays 0,
                // but the fields assigned above are already set.
                enum_CONTEXT_INFO_FIELDS fields = enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS;
                CONTEXT_INFO[] infos = new CONTEXT_INFO[1];
                pCodeContext.GetInfo(fields, infos);
                iInstAddr = Convert.ToInt32(infos[0].bstrAddress, 16);
            }
            catch (Exception x)
            {
                Utils.Instance.Logger.LogException(x);
            }
        }
        
        #region IDebugDisassemblyStream2 Members

        /// <summary>
        /// The location id is taken as an address. Casting it to int wraps ids above int.MaxValue.
        /// </summary>
        public int GetCodeContext(ulong uCodeLocationId, out IDebugCodeContext2 ppCodeContext)
        {
            Utils.Instance.Logger.LogDebugTrace(string.Format("IDebugDisassemblyStream2.GetCodeContext@{0}", GetType().ToString()));

            ppCodeContext = new CodeContext((int)uCodeLocationId, iEngine);
           
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The reverse of GetCodeContext: parses the context's hex address text into a location id,
        /// so ids and addresses match.
        /// </summary>
        public int GetCodeLocationId(IDebugCodeContext2 pCodeContext, out ulong puCodeLocationId)
        {
            Utils.Instance.Logger.LogDebugTrace(string.Format("IDebugDisassemblyStream2.GetCodeLocationId@{0}", GetType().ToString()));
           
            enum_CONTEXT_INFO_FIELDS fields = enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS;
            CONTEXT_INFO[] infos = new CONTEXT_INFO[1];
            pCodeContext.GetInfo(fields, infos);
            puCodeLocationId = (ulong)Convert.ToInt32(infos[0].bstrAddress, 16);
              
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Reports the current position without touching the engine.
        /// </summary>
        public int GetCurrentLocation(out ulong puCodeLocationId)
        {
            Utils.Instance.Logger.LogDebugTrace(string.Format("IDebugDisassemblyStream2.GetCurrentLocation@{0}", GetType().ToString()));

            puCodeLocationId = (ulong)iInstAddr;  
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Always returns E_NOTIMPL with a null document.
        /// </summary>
        public int GetDocument(string bstrDocumentUrl, out IDebugDocument2 ppDocument)
        {
            Utils.Instance.Logger.LogDebugTrace(string.Format("[NotImplemented] IDebugDisassemblyStream2.GetDocument@{0}", GetType().ToString()));

            ppDocument = null;

            return VSConstants.E_NOTIMPL;
        }

        public int GetScope(enum_DISASSEMBLY_STREAM_SCOPE[] pdwScope)
        {
            Utils.Instance.Logger.LogDebugTrace(string.Format("IDebugDisassemblyStream2.GetScope@{0}", GetType().ToString()));

            pdwScope[0] = dwScope;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Reports the ROM size read from the "RomSize" metadata entry. The (int) unbox needs the
        /// stored object to be a boxed int. If the lookup fails, pnSize stays 0 and S_FALSE is
        /// returned.
        /// </summary>
        public int GetSize(out ulong pnSize)
        {
            Utils.Instance.Logger.LogDebugTrace(string.Format("IDebugDisassemblyStream2.GetSize@{0}", GetType().ToString()));

            object rom_size = 0;

            pnSize = 0;

            if (Utils.Succeed(Utils.Instance.Metadata.GetMetadata("RomSize", out rom_size)))
            {
                pnSize = (ulong)(int)rom_size;

                Utils.Instance.Logger.LogMessage(string.Format("GetMetadata: RomSize[0X{0}]", Convert.ToString((long)pnSize, 16)));

                return VSConstants.S_OK;
            }
            
                    
            return VSConstants.S_FALSE;
        }

        /// <summary>
        /// Disassembles from the current position into prgDisassembly and fills only the groups
        /// requested in dwFields. It shares the PreUrl value in Utils.Instance with earlier calls
        /// to detect document changes. Any engine error or exception gives S_FALSE.
        /// </summary>
        public int Read(uint dwInstructions, enum_DISASSEMBLY_STREAM_FIELDS dwFields, 
                        out uint pdwInstructionsRead, DisassemblyData[] prgDisassembly)
        {
            Utils.Instance.Logger.LogDebugTrace(string.Format("IDebugDisassemblyStream2.Read@{0}", GetType().ToString()));
        
            pdwInstructionsRead = 0;
            try
            {
                DisassemblyInfo[] data;
                // The engine may return entries below the requested address, so the loop below
                // skips any entry whose address is under iInstAddr.
                int rslt = iEngine.DebugProcess.GetDisassemblyStream((int)iInstAddr, (int)dwInstructions, out data);
                           
                Utils.Instance.Logger.LogMessage(string.Format("GetDisassemblyStream : 0X{0}[0X{1}]", iInstAddr, dwInstructions));
               
                if (Utils.Succeed(rslt))
                {
                    // j indexes the output slots and counts entries written, while i walks every
                    // entry the engine returned.
                    int j = 0;

                    for (int i = 0; i < data.Count(); i++)
                    {
                        if (data[i].Address >= iInstAddr)
                        {
                            if ((dwFields & enum_DISASSEMBLY_STREAM_FIELDS.DSF_ADDRESS) != 0)
                            {
                                // The address is written with an uppercase 0X prefix and lowercase
                                // hex digits padded to eight places, e.g. 0x1a2c becomes
                                // "0X00001a2c".
                                prgDisassembly[j].bstrAddress = string.Format("0X{0}", Convert.ToString(data[i].Address, 16).PadLeft(8, '0'));
                                prgDisassembly[j].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_ADDRESS;
                            }

                            if ((dwFields & enum_DISASSEMBLY_STREAM_FIELDS.DSF_ADDRESSOFFSET) != 0)
                            {
                                // The offset text is the same absolute address string as above.
                                prgDisassembly[j].bstrAddressOffset = string.Format("0X{0}", Convert.ToString(data[i].Address, 16).PadLeft(8, '0'));
                                prgDisassembly[j].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_ADDRESS;
                            }

                            if ((dwFields & enum_DISASSEMBLY_STREAM_FIELDS.DSF_CODELOCATIONID) != 0)
                            {
                                // The location id is the raw address, matching what GetCodeContext
                                // and GetCodeLocationId expect.
                                prgDisassembly[j].uCodeLocationId = (ulong)data[i].Address;
                                prgDisassembly[j].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_CODELOCATIONID;
                            }

                            if ((dwFields & enum_DISASSEMBLY_STREAM_FIELDS.DSF_OPCODE) != 0)
                            {
                                prgDisassembly[j].bstrOpcode = data[i].Opcode;
                                prgDisassembly[j].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_OPCODE;
                            }

                            if ((dwFields & enum_DISASSEMBLY_STREAM_FIELDS.DSF_CODEBYTES) != 0)
                            {
                                // The bytes are emitted last to first as two uppercase hex digits
                                // each, e.g. { 0x34, 0x12 } gives "1234".
                                byte[] bytes = data[i].OpcodeByte;

                                string tmp = "";

                                for (int k = 0; k < bytes.Length; k++)
                                {
                                    tmp += Convert.ToString(bytes[bytes.Length - 1 - k], 16).ToUpper().PadLeft(2, '0');
                                }

                                prgDisassembly[j].bstrCodeBytes = tmp;
                                prgDisassembly[j].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_CODEBYTES;
                            }

                            if ((dwFields & enum_DISASSEMBLY_STREAM_FIELDS.DSF_OPERANDS) != 0)
                            {
                                if (data[i].Operands != null)
                                {
                                    prgDisassembly[j].bstrOperands = data[i].Operands;
                                    prgDisassembly[j].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_OPERANDS;
                                }
                            }

                            // When both operand groups are requested and a symbol exists, the
                            // symbol text replaces the operands written above.
                            if ((dwFields & enum_DISASSEMBLY_STREAM_FIELDS.DSF_OPERANDS_SYMBOLS) != 0)
                            {
                                if (data[i].Symbol != null)
                                {
                                    prgDisassembly[j].bstrOperands = data[i].Symbol;
                                    prgDisassembly[j].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_OPERANDS_SYMBOLS;
                                }
                            }

                            if ((dwFields & enum_DISASSEMBLY_STREAM_FIELDS.DSF_BYTEOFFSET) != 0)
                            {
                                prgDisassembly[j].dwByteOffset = (uint)(data[i].ByteOffset);
                                prgDisassembly[j].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_BYTEOFFSET;
                            }

                            if ((dwFields & enum_DISASSEMBLY_STREAM_FIELDS.DSF_DOCUMENTURL) != 0)
                            {
                                if (data[i].FileName != null)
                                {
                                    prgDisassembly[j].bstrDocumentUrl = data[i].FileName;
                                    prgDisassembly[j].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_DOCUMENTURL;
                                }
                            }

                            // The engine's line number is made 0-based (LineNo 10 gives dwLine 9).
                            // Column 0 to uint.MaxValue spans the whole line.
                            if (data[i].FileName != "")
                            {
                                if ((dwFields & enum_DISASSEMBLY_STREAM_FIELDS.DSF_POSITION) != 0)
                                {
                                    prgDisassembly[j].posBeg.dwLine = (uint)(data[i].LineNo - 1);
                                    prgDisassembly[j].posBeg.dwColumn = 0;
                                    prgDisassembly[j].posEnd.dwLine = (uint)(data[i].LineNo - 1);
                                    prgDisassembly[j].posEnd.dwColumn = uint.MaxValue;
                                    prgDisassembly[j].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_POSITION;
                                }
                            }

                            if ((dwFields & enum_DISASSEMBLY_STREAM_FIELDS.DSF_FLAGS) != 0)
                            {
                                // DF_DOCUMENTCHANGE is set on the first entry of each batch and
                                // wherever the file differs from the previous entry's, e.g. files
                                // a, a, b flag entries 0 and 2. PreUrl carries the last file
                                // across calls.
                                if ((Utils.Instance.PreUrl != data[i].FileName || j == 0) )
                                {
                                    Utils.Instance.PreUrl = data[i].FileName;
                                    prgDisassembly[j].dwFlags |= enum_DISASSEMBLY_FLAGS.DF_DOCUMENTCHANGE;
                                    prgDisassembly[j].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_FLAGS;
                                }

                                // dwByteOffset is checked as it stands in the caller's array,
                                // which this method sets only when DSF_BYTEOFFSET was requested.
                                if ((prgDisassembly[j].dwByteOffset == 0) && data[i].HasSource && data[i].FileName != null)
                                {
                                    prgDisassembly[j].dwFlags |= enum_DISASSEMBLY_FLAGS.DF_HASSOURCE;
                                    prgDisassembly[j].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_FLAGS;
                                }
                            }
                            
                            j++;
                        }
                    }

                    // Reports only the entries actually written, which can be fewer than the
                    // engine returned.
                    pdwInstructionsRead = (uint)j;

                    // The next read starts just past the engine's last entry. For the four listed
                    // device types the step is half the byte count: a 4-byte instruction at 0x100
                    // moves to 0x102, otherwise to 0x104.
                    int l = data.Count() - 1;

                    if (Utils.Instance.DeviceType == 0x200 || Utils.Instance.DeviceType == 0x501 || Utils.Instance.DeviceType == 0x103 || Utils.Instance.DeviceType == 0x603)
                    {
                        iInstAddr = data[l].Address + data[l].OpcodeByte.Count() / 2;
                    }
                    else
                    {
                        iInstAddr = data[l].Address + data[l].OpcodeByte.Count();
                    }

                    return VSConstants.S_OK;
                }
                else
                {
                    // On failure the engine turns the result code into text, which is logged as an
                    // error before S_FALSE is returned.
                    string message = "";

                    iEngine.DebugProcess.GetMessageInfo(rslt, out message);

                    Utils.Instance.Logger.LogError(message);
                }
            }
            catch (Exception x)
            {
                Utils.Instance.Logger.LogException(x);
            }

            return VSConstants.S_FALSE;

        }
        
        /// <summary>
        /// Moves the current position. For a code context or location id it first sets the base and
        /// then falls through with goto to the relative step. Seeking from the beginning, or any
        /// other start, returns E_NOTIMPL and leaves the position unchanged.
        /// </summary>
        public int Seek(enum_SEEK_START dwSeekStart, IDebugCodeContext2 pCodeContext,
                        ulong uCodeLocationId, long iInstructions)
        {
            Utils.Instance.Logger.LogDebugTrace(string.Format("IDebugDisassemblyStream2.Seek@{0}", GetType().ToString()));
         
            try
            {
                switch (dwSeekStart)
                {
                    case enum_SEEK_START.SEEK_START_CODECONTEXT:
                        // The context's hex address text becomes the new base, in the same way as
                        // GetCodeLocationId.
                        ulong current_instruction = 0;
                        GetCodeLocationId(pCodeContext, out current_instruction);
                        iInstAddr = (long)current_instruction;
                        goto case enum_SEEK_START.SEEK_START_CURRENT;

                    case enum_SEEK_START.SEEK_START_CODELOCID:
                        iInstAddr = (long)uCodeLocationId;
                        goto case enum_SEEK_START.SEEK_START_CURRENT;

                    case enum_SEEK_START.SEEK_START_CURRENT:
                        // The starting address is kept so a backward seek can find the instruction
                        // it started from.
                        long pre_instruction = iInstAddr;

                        // A single forward step disassembles two instructions and moves to the
                        // first address above the current one, so variable-length instructions are
                        // stepped over exactly. If none is found, the position does not move.
                        if (iInstructions == 1)
                        {
                            DisassemblyInfo[] data;
                            int rslt = iEngine.DebugProcess.GetDisassemblyStream((int)iInstAddr, 2, out data);
                           
                            if (Utils.Succeed(rslt))
                            {
                                foreach (DisassemblyInfo a in data)
                                {
                                    if (a.Address > iInstAddr)
                                    {
                                        iInstAddr = a.Address;
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Other counts, including zero and negatives, first move by address
                            // arithmetic: one unit per instruction for the listed device types,
                            // two otherwise. For example, +3 from 0x100 gives 0x103 or 0x106.
                            if (Utils.Instance.DeviceType == 0x200 || Utils.Instance.DeviceType == 0x501 || Utils.Instance.DeviceType == 0x103 || Utils.Instance.DeviceType == 0x603)
                            {
                                iInstAddr += iInstructions;
                            }
                            else
                            {
                                iInstAddr += iInstructions * 2;
                            }
                            
                            // Going backward, a window starting 10 below the estimated address, of
                            // 20 - iInstructions instructions, is disassembled. The entry whose
                            // neighbours bracket the starting address is found, and the position
                            // steps back |iInstructions| entries from it. If no entry matches, the
                            // estimate stays.
                            if (iInstructions < 0)
                            {
                                // For example, from 0x200 with -2 on other devices the estimate is
                                // 0x1FC, the window starts at 0x1F2 and asks for 22 instructions.
                                // A start below zero is clamped to 0.
                                int start = (int)iInstAddr - 10;
                                if (start < 0)
                                {
                                    start = 0;
                                }

                                DisassemblyInfo[] data;
                                int rslt = iEngine.DebugProcess.GetDisassemblyStream(start, (int)(20 - iInstructions), out data);

                                if (Utils.Succeed(rslt))
                                {
                                    for (int i = 1; i < data.Count() && i + 1 < data.Count(); i++)
                                    {
                                        if (data[i - 1].Address < pre_instruction && data[i + 1].Address > pre_instruction && (i + iInstructions) > 0)
                                        {
                                            // Only reached for a negative count, so i +
                                            // iInstructions is below i, and with the (i +
                                            // iInstructions) > 0 test it is at least 1, which
                                            // keeps the index inside the array.
                                            iInstAddr = data[i + iInstructions].Address;
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // Any result below zero is clamped to address 0.
                        if (iInstAddr < 0)
                        {
                            iInstAddr = 0;
                        }

                        return VSConstants.S_OK;
                    case enum_SEEK_START.SEEK_START_BEGIN:
                    default:
                        return VSConstants.E_NOTIMPL;
                }
            }
            catch (Exception x)
            {
                Utils.Instance.Logger.LogException(x);
            }

            return VSConstants.S_FALSE;
        }
        #endregion
    }
    #endregion

    #region ILog

    /// <summary>
    /// Collects diagnostics. Text messages wait in a locked queue until Output writes them to the
    /// debug pane, exceptions go to files, and LogError2 writes to the pane at once.
    /// </summary>
    public class Log : ILog
    {
        private readonly IServiceProvider iServiceProvider;
        private readonly IVsOutputWindowPane iVsDebugOutputWindowPane;
        private readonly IVsOutputWindowPane iVsBuildOutputWindowPane;

        /// <summary>
        /// Path of iDebugEngine.dll.ini beside the assembly. If that file is missing, LogMessage,
        /// LogDebugMessage and LogDebugTrace drop their text.
        /// </summary>
        private readonly string log;
        /// <summary>
        /// Folder named after today's long date under Log\iDebugEngine beside the assembly. It is
        /// null when the folder was not created, and then LogException writes nothing.
        /// </summary>
        private readonly string log_directory;

        /// <summary>
        /// One counter numbers every queued message, error and trace line, and it is only
        /// incremented while the queue is locked.
        /// </summary>
        private int MessageCount;
        private int TraceCount;

        public Log(IServiceProvider iServiceProvider)
        {
            this.iServiceProvider = iServiceProvider;

            // The panes are looked up through the IVsOutputWindow service. If the service is
            // missing, or a pane is not returned, the field stays null and writes to it are
            // skipped.
            Guid guid_debug_pane = VSConstants.DebugOutput;
            Guid guid_build_pane = VSConstants.GUID_BuildOutputWindowPane;

            IVsOutputWindow output_window =
                iServiceProvider.GetService(typeof(IVsOutputWindow)) as IVsOutputWindow;

            if (output_window != null)
            {
                output_window.GetPane(ref guid_debug_pane, out iVsDebugOutputWindowPane);
                output_window.GetPane(ref guid_build_pane, out iVsBuildOutputWindowPane);
            }

            log = string.Format("{0}\\iDebugEngine.dll.ini",
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

            // Colons are replaced so the date can be used as a folder name. CreateDirectory also
            // creates any missing parent folders and succeeds if the folder already exists.
            string time = DateTime.Today.ToLongDateString().Replace(':', '-');

            DirectoryInfo directory = Directory.CreateDirectory(string.Format("{0}\\Log\\iDebugEngine\\{1}",
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), time));

            if (directory.Exists)
            {
                log_directory = directory.FullName;
            }
        }

        /// <summary>
        /// This constructor leaves the paths and panes null. Queued logging is then skipped because
        /// File.Exists(null) is false, and exceptions are not written.
        /// </summary>
        public Log() { }

        /// <summary>
        /// Produces the same line format as LogDebugMessage, e.g. "message[3] text".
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
        /// Drains the queue into the debug pane while holding the queue lock, so loggers on other
        /// threads wait until the flush ends. With no pane, the messages are dequeued and
        /// discarded.
        /// </summary>
        public void Output()
        {
            lock (message_queue)
            {
                while (message_queue.Count != 0)
                {
                    string message = message_queue.Dequeue();

                    if (iVsDebugOutputWindowPane != null)
                    {
                        lock (iVsDebugOutputWindowPane)
                        {
                            iVsDebugOutputWindowPane.OutputString(message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The queue is also the lock object. Replacing it through the DebugMessage setter moves
        /// the locking to the new queue.
        /// </summary>
        Queue<string> message_queue = new Queue<string>();

        public Queue<string> DebugMessage
        {
            get { return this.message_queue; }
            set { this.message_queue = value; }
        }

        public void LogDebugMessage(string message)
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
        /// Each line is prefixed with minutes, seconds and zero-padded milliseconds, e.g.
        /// "07-42-005: message[12] text". The hour is not included.
        /// </summary>
        public void LogDebugTrace(string message)
        {
            if (File.Exists(log))
            {
                lock (DebugMessage)
                {
                    DateTime date = DateTime.Now;

                    string time = date.ToString("mm-ss") + "-" + date.Millisecond.ToString().PadLeft(3, '0');
                    string message2 = string.Format("{0}: message[{1}] {2}\r\n", time, MessageCount++, message);
                    
                    DebugMessage.Enqueue(message2);
                }
            }
        }

        /// <summary>
        /// Writes one file per exception, named by the current time with colons replaced. A second
        /// exception in the same second overwrites that file.
        /// </summary>
        public void LogException(Exception e)
        {
            if (Directory.Exists(this.log_directory))
            {
                string log = string.Format("{0}\\{1}", this.log_directory, DateTime.Now.ToLongTimeString().Replace(':', '-'));

                File.WriteAllText(log, string.Format("{0} : \r\n{1}", e.Message, e.StackTrace));
            }
        }


        /// <summary>
        /// Passes the message id and engine to DebugOutputStringEvent.Send instead of the text
        /// queue.
        /// </summary>
        public void LogErrorEvent(Engine iEngine, int iMsgID)
        {
            DebugOutputStringEvent.Send(iEngine, (int)iMsgID);
        }

        /// <summary>
        /// Enqueued whether or not the ini file exists. It becomes visible only when Output next
        /// runs.
        /// </summary>
        public void LogError(string message, bool hide = false)
        {
            lock (DebugMessage)
            {
                DebugMessage.Enqueue(string.Format("error[{0}] {1}\r\n", MessageCount++, message));
            }
        }

        /// <summary>
        /// Writes straight to the debug pane without using the queue, then activates the pane so it
        /// is shown.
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
}
