/*
 * Exposes one engine stack frame (a FrameInfo snapshot) to the Visual Studio debugger as a stack
 * frame. GetCodeContext builds a CodeContext for the frame's address, stores it in a field and
 * drives the shared Utils.Instance.Sentinel. While SetCompleted is false, the frame asked is
 * handed to DebugProcess.SetStackInfo, and a frame the sentinel matches re-arms that step.
 * GetDocumentContext pushes the frame onto the same sentinel, then builds a DocumentContext either
 * from the engine stack or from the frame's own file and line, depending on the DebuggerType
 * metadata. The stored CodeContext is what GetDocumentContext attaches, so it relies on
 * GetCodeContext having run first on this instance.
 */
using System;
using Microsoft.VisualStudio;
using iEngine = WeldeLia;
using vsDebugger = Microsoft.VisualStudio.Debugger.Interop;


namespace draleLia.iDebugEngine
{
    public class DebugStackFrame:vsDebugger.IDebugStackFrame2
    {
        readonly iEngine.FrameInfo iFrameInfo;
        readonly Engine iEngine;
        /// <summary>
        /// Set only by GetCodeContext and replaced with a new CodeContext on each call; until then
        /// it is null, and DocumentContexts built here carry a null code context.
        /// </summary>
        CodeContext iCodeContext;


        public DebugStackFrame(iEngine.FrameInfo iFrameInfo, Engine iEngine)
        {
            this.iFrameInfo = iFrameInfo;
            this.iEngine = iEngine;
        }
        #region IDebugStackFrame2 Members

        public int EnumProperties(vsDebugger.enum_DEBUGPROP_INFO_FLAGS dwFields, uint nRadix, ref Guid guidFilter, uint dwTimeout, out uint pcelt, out vsDebugger.IEnumDebugPropertyInfo2 ppEnum)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugStackFrame2.EnumProperties@draleLia.iDebugEngine.DebugStackFrame");
            ppEnum = null;
            pcelt = 0;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// Each call returns a fresh CodeContext at the frame's address; the sentinel steps below
        /// are side effects shared by all frames through Utils.Instance.
        /// </summary>
        public int GetCodeContext(out vsDebugger.IDebugCodeContext2 ppCodeCxt)
        {
            ppCodeCxt = null;
            try
            {
                Utils.Instance.Logger.LogDebugTrace("IDebugStackFrame2.GetCodeContext@draleLia.iDebugEngine.DebugStackFrame");
                iCodeContext = new CodeContext(iFrameInfo.Address, iEngine);
                ppCodeCxt = this.iCodeContext;

                // SetCompleted works as a one-shot latch: while it is false, this frame's info is
                // sent to DebugProcess.SetStackInfo and the latch closes, so later frames skip
                // this step until something reopens it.
                if (Utils.Instance.Sentinel.SetCompleted == false)
                {
                    iEngine.DebugProcess.SetStackInfo(iFrameInfo);
                    Utils.Instance.Logger.LogDebugMessage(String.Format("SetStackInfo : {0}(0X{1})", iFrameInfo.Name, Convert.ToString(iFrameInfo.Address, 16).PadLeft(8, '0')));
                    Utils.Instance.Sentinel.SetCompleted = true;
                }

                iEngine.FrameInfo iMatchFrame;
                // When the sentinel matches this frame, the latch reopens, so the next
                // GetCodeContext call sends its frame to SetStackInfo again; the matched frame it
                // returns is not used here.
                if(Utils.Instance.Sentinel.Match(iFrameInfo, out iMatchFrame))
                {
                    Utils.Instance.Sentinel.SetCompleted = false;    
                }

                return VSConstants.S_OK;
            }catch(Exception e)
            {
                Utils.Instance.Logger.LogException(e);
            }

            return VSConstants.S_FALSE;
        }


        public int GetDebugProperty(out vsDebugger.IDebugProperty2 ppProperty)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugStackFrame2.GetDebugProperty@draleLia.iDebugEngine.DebugStackFrame");
            ppProperty = null;
            return VSConstants.E_NOTIMPL;
        }

        public int GetDocumentContext(out vsDebugger.IDebugDocumentContext2 ppCxt)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugStackFrame2.GetDocumentContext@draleLia.iDebugEngine.DebugStackFrame");
            ppCxt = null;
            // The push happens before any lookup and whatever the outcome, so each
            // GetDocumentContext call leaves this frame on the sentinel even when it returns
            // E_INVALIDARG.
            Utils.Instance.Sentinel.Push(iFrameInfo);

            try
            {
                object debuggerType;
                // If the DebuggerType metadata cannot be read, neither branch runs and the call
                // ends with E_INVALIDARG.
                if (Utils.Succeed(Utils.Instance.Metadata.GetMetadata("DebuggerType", out debuggerType)))
                {
                    // With DebuggerType 32, the engine stack is scanned instead of using this
                    // frame's own line data. The first frame in returned order whose Deep is at
                    // least this frame's and whose address maps to a non-empty file name supplies
                    // the line. A caller frame's address is its return address, so the byte
                    // before it is looked up: the line of the call, as gdb gives it.
                    if ((int)debuggerType == 32) 
                    {
                        iEngine.FrameInfo[] iFrames;
                        if (Utils.Succeed(iEngine.DebugProcess.GetStackInfo(out iFrames)))
                        {
                            foreach (iEngine.FrameInfo iStackFrameInfo in iFrames)
                            {
                                if (this.iFrameInfo.Deep <= iStackFrameInfo.Deep)
                                {
                                    iEngine.LineInfo iLineFrameInfo;
                                    if (Utils.Succeed(iEngine.DebugProcess.GetLineInfo(iStackFrameInfo.Address - (iStackFrameInfo.Deep > 0 ? 1 : 0), out iLineFrameInfo)))
                                    {
                                        if (iLineFrameInfo != null && iLineFrameInfo.FileName != null && iLineFrameInfo.FileName != "")
                                        {
                                            ppCxt = new DocumentContext(iLineFrameInfo, iCodeContext);
                                            return VSConstants.S_OK;
                                        }
                                    }
                                }
                            }
                        }                       
                    }
                    else
                    {
                        // For any other DebuggerType, the frame's own address, file, line and name
                        // are used directly, with no engine lookup and no check for an empty file
                        // name.
                        iEngine.LineInfo iLineFrameInfo = new iEngine.LineInfo(this.iFrameInfo.Address, this.iFrameInfo.FileName, this.iFrameInfo.LineNo, this.iFrameInfo.Name);
                        ppCxt = new DocumentContext(iLineFrameInfo, iCodeContext);
                        return VSConstants.S_OK;
                    }
                }
            }catch(Exception e)
            {
                Utils.Instance.Logger.LogException(e);
            }
            
            // Reached when the scan finds no frame with a usable file name, when GetStackInfo
            // fails, when the metadata is missing, or after an exception.
            ppCxt = null;
            return VSConstants.E_INVALIDARG;
        }

        public int GetExpressionContext(out vsDebugger.IDebugExpressionContext2 ppExprCxt)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugStackFrame2.GetExpressionContext@draleLia.iDebugEngine.DebugStackFrame");
            // Each call creates a new ExpressionContext bound only to the engine, so evaluation
            // does not depend on which frame is selected.
            ppExprCxt = new ExpressionContext(iEngine);
            return VSConstants.S_OK;
        }

        public int GetInfo(vsDebugger.enum_FRAMEINFO_FLAGS dwFieldSpec, uint nRadix, vsDebugger.FRAMEINFO[] pFrameInfo)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugStackFrame2.GetInfo@draleLia.iDebugEngine.DebugStackFrame");
            try
            {
                // Each requested field is filled and its bit ORed into m_dwValidFields, which is
                // not cleared first, so bits already set in the caller's structure remain. Fields
                // that were not requested are left as passed in.
                if ((dwFieldSpec & vsDebugger.enum_FRAMEINFO_FLAGS.FIF_FUNCNAME) != 0)
                {
                    pFrameInfo[0].m_bstrFuncName = iFrameInfo.Name;
                    pFrameInfo[0].m_dwValidFields |= vsDebugger.enum_FRAMEINFO_FLAGS.FIF_FUNCNAME;
                }

                if ((dwFieldSpec & vsDebugger.enum_FRAMEINFO_FLAGS.FIF_LANGUAGE) != 0)
                {
                    pFrameInfo[0].m_bstrLanguage = iFrameInfo.Language;
                    pFrameInfo[0].m_dwValidFields |= vsDebugger.enum_FRAMEINFO_FLAGS.FIF_LANGUAGE;
                }

                if ((dwFieldSpec & vsDebugger.enum_FRAMEINFO_FLAGS.FIF_DEBUGINFO) != 0)
                {
                    // Every frame claims debug information, whether or not a source line can be
                    // found for it.
                    pFrameInfo[0].m_fHasDebugInfo = 1;
                    pFrameInfo[0].m_dwValidFields |= vsDebugger.enum_FRAMEINFO_FLAGS.FIF_DEBUGINFO;
                }

                if ((dwFieldSpec & vsDebugger.enum_FRAMEINFO_FLAGS.FIF_STACKRANGE) != 0)
                {
                    // Minimum and maximum are both the frame's code address, giving a zero-width
                    // range rather than a span of stack memory.
                    pFrameInfo[0].m_addrMin = (ulong)iFrameInfo.Address;
                    pFrameInfo[0].m_addrMax = (ulong)iFrameInfo.Address;
                    pFrameInfo[0].m_dwValidFields |= vsDebugger.enum_FRAMEINFO_FLAGS.FIF_STACKRANGE;
                }

                if ((dwFieldSpec & vsDebugger.enum_FRAMEINFO_FLAGS.FIF_FRAME) != 0)
                {
                    pFrameInfo[0].m_pFrame = this;
                    pFrameInfo[0].m_dwValidFields |= vsDebugger.enum_FRAMEINFO_FLAGS.FIF_FRAME;
                }

                if ((dwFieldSpec & vsDebugger.enum_FRAMEINFO_FLAGS.FIF_STALECODE) != 0)
                {
                    pFrameInfo[0].m_fStaleCode = 0;
                    pFrameInfo[0].m_dwValidFields |= vsDebugger.enum_FRAMEINFO_FLAGS.FIF_STALECODE;
                }

                return VSConstants.S_OK;
            }catch(Exception e)
            {
                Utils.Instance.Logger.LogException(e);
            }

            // An exception after some fields were filled still ends in S_FALSE, with those fields
            // left set.
            return VSConstants.S_FALSE;
        }

        public int GetLanguageInfo(ref string pbstrLanguage, ref Guid pguidLanguage)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugStackFrame2.GetLanguageInfo@draleLia.iDebugEngine.DebugStackFrame");
            return VSConstants.E_NOTIMPL;
        }

        public int GetName(out string pbstrName)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugStackFrame2.GetName@draleLia.iDebugEngine.DebugStackFrame");
            pbstrName = iFrameInfo.Name;
            return VSConstants.S_OK;
        }

        public int GetPhysicalStackRange(out ulong paddrMin, out ulong paddrMax)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugStackFrame2.GetPhysicalStackRange@draleLia.iDebugEngine.DebugStackFrame");
            paddrMin = 0;
            paddrMax = 0;
            return VSConstants.E_NOTIMPL;
        }

        public int GetThread(out vsDebugger.IDebugThread2 ppThread)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugStackFrame2.GetThread@draleLia.iDebugEngine.DebugStackFrame");
            // Every frame reports the engine's MainThread as its thread.
            ppThread = iEngine.MainThread;
            return VSConstants.S_OK;
        }

        #endregion
    }
}
