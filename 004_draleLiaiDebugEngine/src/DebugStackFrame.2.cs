/*
 * Represents one call-stack frame for the IDE, built from a FrameInfo and the shared Engine.
 * GetCodeContext creates and stores the frame's CodeContext, and GetDocumentContext later passes
 * that same object to the DocumentContext it builds. The code context must therefore be requested
 * first, or the document context gets null. Both methods also drive the shared
 * Utils.Instance.Sentinel: a frame is pushed to it whenever its document is requested, and its
 * SetCompleted flag decides when the process is told which frame is current. Lookups that fail or
 * throw are logged and reported as S_FALSE or E_INVALIDARG rather than raised.
 */
#define DEBUGGER
using System;
using WeldeLia;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using System.Runtime.InteropServices;

namespace draleLia.iDebugEngine
{
    public class DebugStackFrame : IDebugStackFrame2
    {
        /// <summary>
        /// Name, address, language, file, line and depth values that every member here reads.
        /// </summary>
        private readonly FrameInfo iFrameInfo;
        private readonly Engine iEngine;
        /// <summary>
        /// Set only by GetCodeContext and reused by GetDocumentContext; null until GetCodeContext
        /// has run.
        /// </summary>
        private CodeContext iCodeContext;

        public DebugStackFrame(FrameInfo iFrameInfo, Engine iEngine)
        {
            this.iFrameInfo = iFrameInfo;
            this.iEngine = iEngine;
        }

        #region IDebugStackFrame2 Members

        public int EnumProperties(
            enum_DEBUGPROP_INFO_FLAGS dwFields,
            uint nRadix,
            ref Guid guidFilter,
            uint dwTimeout,
            out uint pcelt,
            out IEnumDebugPropertyInfo2 ppEnum)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugStackFrame2.EnumProperties@draleLia.iDebugEngine.DebugStackFrame");

            ppEnum = null;
            pcelt = 0;

            return Win32.E_NOTIMPL;
        }

        public int GetCodeContext(out IDebugCodeContext2 ppCodeCxt)
        {
            ppCodeCxt = null;
            try
            {
                Utils.Instance.Logger.LogDebugTrace("IDebugStackFrame2.GetCodeContext@draleLia.iDebugEngine.DebugStackFrame");
                // Each call replaces the stored CodeContext with a new one, so the document
                // context always refers to the latest.
                iCodeContext = new CodeContext(iFrameInfo.Address, iEngine);
                ppCodeCxt = iCodeContext;
                // The stack info is pushed to the process once per round: SetCompleted stays true
                // until Sentinel.Match recognises a frame, which clears the flag so the next call
                // pushes again.
                if (!Utils.Instance.Sentinel.SetCompleted)
                {
                    iEngine.DebugProcess.SetStackInfo(iFrameInfo);
                    Utils.Instance.Logger.LogDebugMessage(String.Format("SetStackInfo : {0}(0X{1})", iFrameInfo.Name, Convert.ToString(iFrameInfo.Address, 16).PadLeft(8, '0')));
                    Utils.Instance.Sentinel.SetCompleted = true;
                }
                FrameInfo ResultFrame;
                // Only the match result matters here; the matched frame returned in ResultFrame is
                // not used.
                if (Utils.Instance.Sentinel.Match(iFrameInfo, out ResultFrame))
                {
                    Utils.Instance.Sentinel.SetCompleted = false;
                }
                return Win32.S_OK;
            }
            catch (Exception exception)
            {
                Utils.Instance.Logger.LogException(exception);
            }
            return VSConstants.S_FALSE;
        }

        public int GetDebugProperty(out IDebugProperty2 ppProperty)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugStackFrame2.GetDebugProperty@draleLia.iDebugEngine.DebugStackFrame");

            ppProperty = null;

            return Win32.E_NOTIMPL;
        }

        public int GetDocumentContext(out IDebugDocumentContext2 ppCxt)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugStackFrame2.GetDocumentContext@draleLia.iDebugEngine.DebugStackFrame");
            ppCxt = null;
            // The frame is recorded with the Sentinel before any lookup, so it is pushed even when
            // no document context is found.
            Utils.Instance.Sentinel.Push(iFrameInfo);
            try
            {
                object objDebuggerType;
                if (Utils.Succeed(Utils.Instance.Metadata.GetMetadata("DebuggerType", out objDebuggerType)))
                {
                    // For gdb the frame's own file data is not used; the current stack is fetched
                    // instead and searched for source lines.
                    if ((int)objDebuggerType == (int)enumDebuggerType.gdb)
                    {
                        FrameInfo[] pFrameInfo;
                        if (Utils.Succeed(iEngine.DebugProcess.GetStackInfo(out pFrameInfo)))
                        {
                            foreach (FrameInfo thisFrameInfo in pFrameInfo)
                            {
                                // Only this frame and deeper ones are tried, in the order
                                // GetStackInfo returns them, and the first with a non-empty file
                                // name wins; for example, at depth 2 a frame at depth 1 is
                                // skipped.
                                if (iFrameInfo.Deep <= thisFrameInfo.Deep)
                                {
                                    LineInfo lineInfo;
                                    if (Utils.Succeed(iEngine.DebugProcess.GetLineInfo(thisFrameInfo.Address, out lineInfo)))
                                    {
                                        if (lineInfo != null && lineInfo.FileName != null && lineInfo.FileName != "")
                                        {
                                            ppCxt = new DocumentContext(lineInfo, iCodeContext);
                                            return Win32.S_OK;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Other debugger types already carry the file name and line number in the
                        // FrameInfo, so no query to the process is needed.
                        LineInfo lineInfo = new LineInfo(iFrameInfo.Address, iFrameInfo.FileName, iFrameInfo.LineNo, iFrameInfo.Name);
                        ppCxt = new DocumentContext(lineInfo, iCodeContext);
                        return Win32.S_OK;
                    }
                }
            }
            catch (Exception exception)
            {
                Utils.Instance.Logger.LogException(exception);
            }
            // Reached when the metadata lookup fails, when no gdb frame has a file, or after an
            // exception has been logged.
            ppCxt = null;
            return VSConstants.E_INVALIDARG;
        }

        public int GetExpressionContext(out IDebugExpressionContext2 ppExprCxt)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugStackFrame2.GetExpressionContext@draleLia.iDebugEngine.DebugStackFrame");
            // Each call creates a new context that holds only the engine, so every frame evaluates
            // through the same iEngine.
            ppExprCxt = new ExpressionContext(iEngine);
            return Win32.S_OK;
        }

        public int GetInfo(
            enum_FRAMEINFO_FLAGS dwFieldSpec,
            uint nRadix,
            FRAMEINFO[] pFrameInfo)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugStackFrame2.GetInfo@draleLia.iDebugEngine.DebugStackFrame");
            try
            {
                // Each requested field is filled and marked in m_dwValidFields; fields that were
                // not requested are left untouched.
                if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME) != 0)
                {
                    pFrameInfo[0].m_bstrFuncName = iFrameInfo.Name;
                    pFrameInfo[0].m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_FUNCNAME;
                }

                if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_LANGUAGE) != 0)
                {
                    pFrameInfo[0].m_bstrLanguage = iFrameInfo.Language;
                    pFrameInfo[0].m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_LANGUAGE;
                }

                if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_DEBUGINFO) != 0)
                {
                    // Debug info is claimed for every frame.
                    pFrameInfo[0].m_fHasDebugInfo = 1;
                    pFrameInfo[0].m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_DEBUGINFO;
                }

                if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_STACKRANGE) != 0)
                {
                    // Min and max both equal the frame address, giving a zero-length range.
                    pFrameInfo[0].m_addrMin = (ulong)iFrameInfo.Address;
                    pFrameInfo[0].m_addrMax = (ulong)iFrameInfo.Address;
                    pFrameInfo[0].m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_STACKRANGE;
                }

                if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FRAME) != 0)
                {
                    // The frame points back to this object so the caller can query it further.
                    pFrameInfo[0].m_pFrame = this;
                    pFrameInfo[0].m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_FRAME;
                }

                if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_STALECODE) != 0)
                {
                    pFrameInfo[0].m_fStaleCode = 0;
                    pFrameInfo[0].m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_STALECODE;
                }

                return Win32.S_OK;
            }
            catch (Exception exception)
            {
                Utils.Instance.Logger.LogException(exception);
            }
            // Returned when pFrameInfo is null or empty and the access to its first element
            // throws.
            return VSConstants.S_FALSE;
        }

        public int GetLanguageInfo(ref string pbstrLanguage, ref Guid pguidLanguage)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugStackFrame2.GetLanguageInfo@draleLia.iDebugEngine.DebugStackFrame");
            return Win32.E_NOTIMPL;
        }

        public int GetName(out string pbstrName)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugStackFrame2.GetName@draleLia.iDebugEngine.DebugStackFrame");
            pbstrName = iFrameInfo.Name;
            return Win32.S_OK;
        }

        public int GetPhysicalStackRange(out ulong paddrMin, out ulong paddrMax)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugStackFrame2.GetPhysicalStackRange@draleLia.iDebugEngine.DebugStackFrame");
            paddrMin = 0;
            paddrMax = 0;

            return Win32.E_NOTIMPL;
        }

        public int GetThread(out IDebugThread2 ppThread)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugStackFrame2.GetThread@draleLia.iDebugEngine.DebugStackFrame");
            // Every frame reports the engine's single MainThread.
            ppThread = iEngine.MainThread;
            return Win32.S_OK;
        }

        #endregion
    }
}
