/*
 * Represents one code address in the debugged program, serving as both the code context and the
 * memory context for the Visual Studio debugger interfaces. Each instance holds a fixed int
 * address plus the Engine, and Add and Subtract return new instances instead of moving this one.
 * The function fields of GetInfo, and GetDocumentContext, resolve the address through the engine's
 * DebugProcess.GetLineInfo. GetDocumentContext wraps the result in a DocumentContext that keeps a
 * reference back to this context. Every method logs a trace line on entry and reports its result
 * as an HRESULT-style int.
 */
using System;
using Microsoft.VisualStudio;
using iEngine = WeldeLia;
using vsDebugger = Microsoft.VisualStudio.Debugger.Interop;

namespace draleLia.iDebugEngine
{
    public class CodeContext : vsDebugger.IDebugCodeContext2, vsDebugger.IDebugMemoryContext2
    {
        /// <summary>
        /// Address never changes after construction, and all arithmetic and comparisons treat it as
        /// a signed int.
        /// </summary>
        readonly int Address;
        readonly Engine iEngine;

        public CodeContext(int Address, Engine iEngine)
        {
            this.Address = Address;
            this.iEngine = iEngine;
        }

        #region IDebugMemoryContext2 Members

        public int Add(ulong dwCount, out vsDebugger.IDebugMemoryContext2 ppMemCxt)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugMemoryContext2.Add@draleLia.iDebugEngine.CodeContext");
            // dwCount is cast to int before adding, so Address 0x1000 with dwCount 16 yields a new
            // context at 0x1010 and leaves this instance untouched.
            ppMemCxt = new CodeContext(Address + (int)dwCount, iEngine);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Scans the candidate array in order and reports the index of the first CodeContext that
        /// has the requested relation to this address; entries of other types are skipped. If none
        /// match, or an exception occurs, pdwMemoryContext stays 0 and S_FALSE is returned, so
        /// callers must check the result code before using the index.
        /// </summary>
        public int Compare(vsDebugger.enum_CONTEXT_COMPARE Compare, vsDebugger.IDebugMemoryContext2[] rgpMemoryContextSet, uint dwMemoryContextSetLen, out uint pdwMemoryContext)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugMemoryContext2.Compare@draleLia.iDebugEngine.CodeContext");
            pdwMemoryContext = 0;
            try
            {
                for (uint i = 0; i < dwMemoryContextSetLen; i++)
                {
                    var rgpMemoryContext = rgpMemoryContextSet[i] as CodeContext;
                    if (rgpMemoryContext != null)
                    {
                        switch (Compare)
                        {
                            // Equal, same scope and same function are all decided by exact address
                            // equality; no function boundaries are consulted.
                            case vsDebugger.enum_CONTEXT_COMPARE.CONTEXT_EQUAL:
                            case vsDebugger.enum_CONTEXT_COMPARE.CONTEXT_SAME_SCOPE:
                            case vsDebugger.enum_CONTEXT_COMPARE.CONTEXT_SAME_FUNCTION:
                                if (this.Address == rgpMemoryContext.Address)
                                {
                                    pdwMemoryContext = i;
                                    return VSConstants.S_OK;
                                }
                                continue;
                            // Relations read as "this address versus candidate": with this at
                            // 0x100 and candidates {0x80, 0x200}, LESS_THAN returns index 1.
                            case vsDebugger.enum_CONTEXT_COMPARE.CONTEXT_LESS_THAN:
                                if (this.Address < rgpMemoryContext.Address)
                                {
                                    pdwMemoryContext = i;
                                    return VSConstants.S_OK;
                                }
                                continue;
                            case vsDebugger.enum_CONTEXT_COMPARE.CONTEXT_GREATER_THAN:
                                if (this.Address > rgpMemoryContext.Address)
                                {
                                    pdwMemoryContext = i;
                                    return VSConstants.S_OK;
                                }
                                continue;
                            case vsDebugger.enum_CONTEXT_COMPARE.CONTEXT_LESS_THAN_OR_EQUAL:
                                if (this.Address <= rgpMemoryContext.Address)
                                {
                                    pdwMemoryContext = i;
                                    return VSConstants.S_OK;
                                }
                                continue;
                            case vsDebugger.enum_CONTEXT_COMPARE.CONTEXT_GREATER_THAN_OR_EQUAL:
                                if (this.Address >= rgpMemoryContext.Address)
                                {
                                    pdwMemoryContext = i;
                                    return VSConstants.S_OK;
                                }
                                continue;

                            // Same module and same process match the first CodeContext candidate
                            // whatever its address.
                            case vsDebugger.enum_CONTEXT_COMPARE.CONTEXT_SAME_MODULE:
                            case vsDebugger.enum_CONTEXT_COMPARE.CONTEXT_SAME_PROCESS:
                                pdwMemoryContext = i;
                                return VSConstants.S_OK;
                            // Any other relation ends the scan at the first CodeContext candidate
                            // with E_NOTIMPL, even if later entries exist.
                            default:
                                return VSConstants.E_NOTIMPL;
                        }
                    }

                }
            }catch(Exception e)
            {
                Utils.Instance.Logger.LogException(e);
            }
            return VSConstants.S_FALSE;
        }

        public int GetInfo(vsDebugger.enum_CONTEXT_INFO_FIELDS dwFields, vsDebugger.CONTEXT_INFO[] pinfo)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugMemoryContext2.GetInfo@draleLia.iDebugEngine.CodeContext");

            try
            {
                // The valid-field mask is cleared first, and each honoured request ORs its bit
                // back in, so the caller can see which fields were actually filled.
                pinfo[0].dwFields = (vsDebugger.enum_CONTEXT_INFO_FIELDS)0;

                if ((dwFields & vsDebugger.enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS) != 0)
                {
                    // Convert.ToString with base 16 gives lowercase digits without padding:
                    // Address 6699 (0x1A2B) becomes "0X1a2b" here, "1a2b" as the absolute form and
                    // "00001a2b" as the offset form.
                    pinfo[0].bstrAddress = String.Format("0X{0}", Convert.ToString(Address, 16));
                    pinfo[0].dwFields |= vsDebugger.enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS;
                }

                if ((dwFields & vsDebugger.enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSABSOLUTE) != 0)
                {
                    pinfo[0].bstrAddressAbsolute = Convert.ToString(Address, 16);
                    pinfo[0].dwFields |= vsDebugger.enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSABSOLUTE;
                }

                if ((dwFields & vsDebugger.enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSOFFSET) != 0)
                {
                    pinfo[0].bstrAddressOffset = Convert.ToString(Address, 16).PadLeft(8, '0');
                    pinfo[0].dwFields |= vsDebugger.enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSOFFSET;
                }

				if ((dwFields & vsDebugger.enum_CONTEXT_INFO_FIELDS.CIF_FUNCTION) != 0)
				{
                    // The function name is filled only when the engine lookup succeeds; otherwise
                    // the CIF_FUNCTION bit stays clear.
                    iEngine.LineInfo iLineInfo = null;
                    int ret = iEngine.DebugProcess.GetLineInfo(Address, out iLineInfo);
                    if (Utils.Succeed(ret))
                    {
                       pinfo[0].bstrFunction = iLineInfo.FunctionName;
                       pinfo[0].dwFields |= vsDebugger.enum_CONTEXT_INFO_FIELDS.CIF_FUNCTION;
                    }
				}

                // The function offset is given as a text position, with the line from VsLineNo and
                // column 0, not a byte offset. When both function fields are requested,
                // GetLineInfo runs once for each field.
                if ((dwFields & vsDebugger.enum_CONTEXT_INFO_FIELDS.CIF_FUNCTIONOFFSET) != 0)
                {
                    iEngine.LineInfo iLineInfo;
                    int ret = iEngine.DebugProcess.GetLineInfo(Address, out iLineInfo);
                    if( Utils.Succeed(ret))
                    {
                        vsDebugger.TEXT_POSITION textPosition = new vsDebugger.TEXT_POSITION();
                        textPosition.dwLine = (uint)iLineInfo.VsLineNo;
                        textPosition.dwColumn = 0;
                        pinfo[0].posFunctionOffset = textPosition;
                        pinfo[0].dwFields |= vsDebugger.enum_CONTEXT_INFO_FIELDS.CIF_FUNCTIONOFFSET;
                    }
                }

                // An exception from indexing pinfo or from a lookup is logged and becomes S_FALSE,
                // possibly after some fields were already set.
                return VSConstants.S_OK;
            }catch(Exception e)
            {
                Utils.Instance.Logger.LogException(e);
            }
            return VSConstants.S_FALSE;
        }

        public int GetName(out string pbstrName)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugMemoryContext2.GetName@draleLia.iDebugEngine.CodeContext");
            // The name is the bare lowercase hex address, with no prefix or padding, for example
            // "1a2b".
            pbstrName = Convert.ToString(Address, 16);
            return VSConstants.S_OK;
        }

        public int Subtract(ulong dwCount, out vsDebugger.IDebugMemoryContext2 ppMemCxt)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugMemoryContext2.Subtract@draleLia.iDebugEngine.CodeContext");
            // Mirror of Add: Address 0x1010 minus 16 gives a new context at 0x1000.
            ppMemCxt = new CodeContext(Address - (int)dwCount, iEngine);
            return VSConstants.S_OK;
        }

        #endregion

        #region IDebugCodeContext2 Members

        public int GetDocumentContext(out vsDebugger.IDebugDocumentContext2 ppSrcCxt)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugCodeContext2.GetDocumentContext@draleLia.iDebugEngine.CodeContext");
            iEngine.LineInfo iLineInfo = null;
            int ret = iEngine.DebugProcess.GetLineInfo(Address, out iLineInfo);
            // A failed lookup and a null LineInfo both give a null context and E_INVALIDARG.
            if (Utils.Succeed(ret) && iLineInfo != null)
            {
                ppSrcCxt = new DocumentContext(iLineInfo, this);
                return VSConstants.S_OK;
            }
            else
            {
                ppSrcCxt = null;
                return VSConstants.E_INVALIDARG;
            }
        }

        public int GetLanguageInfo(ref string pbstrLanguage, ref Guid pguidLanguage)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugCodeContext2.GetLanguageInfo@draleLia.iDebugEngine.CodeContext");
            return VSConstants.E_NOTIMPL;
        }

        #endregion

    }
}
