/*
 * Represents one code location in the debuggee as a single integer address and answers the
 * debugger's questions about it through the code-context and memory-context interfaces. Add and
 * Subtract build new contexts instead of changing this one, so an instance never moves. Source
 * information such as function name, line and document is not stored here. Each request asks the
 * engine's DebugProcess.GetLineInfo about the address again, and GetDocumentContext hands the
 * resulting LineInfo to a DocumentContext. Methods return HRESULT-style codes from Constants, and
 * exceptions inside Compare and GetInfo are logged and reported as S_FALSE rather than thrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using WeldeLia;


namespace draleLia.iDebugEngine
{
    public class CodeContext : IDebugCodeContext2, IDebugMemoryContext2
    {

        /// <summary>
        /// Fixed at construction; every comparison, formatted string and line lookup in this class
        /// derives from it.
        /// </summary>
        private readonly int Address;
        /// <summary>
        /// Engine whose DebugProcess resolves the address to source line and function information,
        /// passed on unchanged to every context that Add and Subtract create.
        /// </summary>
        private Engine iEngine;

		
		public CodeContext(int Address, Engine iEngine)
        {
            this.Address = Address;
            this.iEngine = iEngine;
        }

        /// <summary>
        /// The count is cast to int and added, so Address 0x100 with dwCount 4 yields a new context
        /// at 0x104 while the original context keeps 0x100.
        /// </summary>
        public int Add(ulong dwCount, out IDebugMemoryContext2 ppMemCxt)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugMemoryContext2.Add@draleLia.iDebugEngine.CodeContext");
            ppMemCxt = new CodeContext((int)((int)(Address) + (int)dwCount), this.iEngine);
            return Constants.S_OK;
        }

        /// <summary>
        /// Scans the set in order and reports the index of the first CodeContext that satisfies the
        /// requested relation with this address; entries of any other type are skipped. Equal,
        /// same-scope and same-function all reduce to address equality. An unsupported relation
        /// returns E_NOTIMPL only once a CodeContext is reached, and an empty set or no match
        /// returns S_FALSE with index 0.
        /// </summary>
        public int Compare(enum_CONTEXT_COMPARE Compare, IDebugMemoryContext2[] rgpMemoryContextSet, uint dwMemoryContextSetLen, out uint pdwMemoryContext)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugMemoryContext2.Compare@draleLia.iDebugEngine.CodeContext");
            pdwMemoryContext = 0;

            try
            {
                for (uint i = 0; i < dwMemoryContextSetLen; i++)
                {
                    CodeContext compareTo = rgpMemoryContextSet[i] as CodeContext;
                    if (compareTo == null)
                        continue;

                    switch (Compare)
                    {
                        case enum_CONTEXT_COMPARE.CONTEXT_EQUAL:
                        case enum_CONTEXT_COMPARE.CONTEXT_SAME_SCOPE:
                        case enum_CONTEXT_COMPARE.CONTEXT_SAME_FUNCTION:
                            if (Address == compareTo.Address)
                            {
                                pdwMemoryContext = i;
                                return Constants.S_OK;
                            }
                            break;
                        case enum_CONTEXT_COMPARE.CONTEXT_LESS_THAN:
                            if (Address < compareTo.Address)
                            {
                                pdwMemoryContext = i;
                                return Constants.S_OK;
                            }
                            break;
                        case enum_CONTEXT_COMPARE.CONTEXT_GREATER_THAN:
                            if (Address > compareTo.Address)
                            {
                                pdwMemoryContext = i;
                                return Constants.S_OK;
                            }
                            break;
                        case enum_CONTEXT_COMPARE.CONTEXT_LESS_THAN_OR_EQUAL:
                            if (Address <= compareTo.Address)
                            {
                                pdwMemoryContext = i;
                                return Constants.S_OK;
                            }
                            break;
                        case enum_CONTEXT_COMPARE.CONTEXT_GREATER_THAN_OR_EQUAL:
                            if (Address >= compareTo.Address)
                            {
                                pdwMemoryContext = i;
                                return Constants.S_OK;
                            }
                            break;
                        case enum_CONTEXT_COMPARE.CONTEXT_SAME_MODULE:
                        case enum_CONTEXT_COMPARE.CONTEXT_SAME_PROCESS:
                            // No module or process identity is kept in this class, so the first
                            // CodeContext in the set counts as a match for either relation.
                            pdwMemoryContext = i;
                            return Constants.S_OK;
                        default:
                            return Constants.E_NOTIMPL;
                    }

                }
            }
            catch (Exception ex)
            {
                Utils.Instance.Logger.LogException(ex);
            }
            return Constants.S_FALSE;
        }

        /// <summary>
        /// Fills only pinfo[0], clearing its dwFields first and then adding a flag for each
        /// requested field it actually produced, so callers must check dwFields instead of assuming
        /// every requested field is set. For Address 0x1a2f the three address forms are "0X1a2f",
        /// "1a2f" and "00001a2f".
        /// </summary>
        public int GetInfo(enum_CONTEXT_INFO_FIELDS dwFields, CONTEXT_INFO[] pinfo)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugMemoryContext2.GetInfo@draleLia.iDebugEngine.CodeContext");
            try
            {
                pinfo[0].dwFields = 0;
                if ((dwFields & enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS) != 0)
                {
                    // The 0X prefix is part of the format: DisassemblyStream parses this string
                    // back with Convert.ToInt32 in base 16, which accepts that prefix.
                    pinfo[0].bstrAddress = String.Format("0X{0}", Convert.ToString((Int32)Address, 16));
                    pinfo[0].dwFields |= enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS;
                }
                if ((dwFields & enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSABSOLUTE) != 0)
                {
                    pinfo[0].bstrAddressAbsolute = Convert.ToString((Int32)Address, 16);
                    pinfo[0].dwFields |= enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSABSOLUTE;
                }
                if ((dwFields & enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSOFFSET) != 0)
                {
                    pinfo[0].bstrAddressOffset = Convert.ToString((Int32)Address, 16).PadLeft(8, '0');
                    pinfo[0].dwFields |= enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSOFFSET;
                }
                if ((dwFields & enum_CONTEXT_INFO_FIELDS.CIF_FUNCTION) != 0)
                {
                    // Function and function-offset each do their own GetLineInfo lookup; if a
                    // lookup fails the matching flag stays clear and the method still returns
                    // S_OK.
                    LineInfo origInfo = null;
                    var reVal = iEngine.DebugProcess.GetLineInfo(this.Address, out origInfo);
                    if (Utils.Succeed(reVal))
                    {
                        pinfo[0].bstrFunction = origInfo.FunctionName;
                        pinfo[0].dwFields |= enum_CONTEXT_INFO_FIELDS.CIF_FUNCTION;
                    }
                }
                if ((dwFields & enum_CONTEXT_INFO_FIELDS.CIF_FUNCTIONOFFSET) != 0)
                {
                    LineInfo outInfo;
                    if (Utils.Succeed(iEngine.DebugProcess.GetLineInfo(Address, out outInfo)))
                    {
                        TEXT_POSITION functionOffset = new TEXT_POSITION();
                        // The function offset carries the source line from LineInfo.VsLineNo with
                        // column 0, not a byte offset within the function.
                        functionOffset.dwLine = (uint)outInfo.VsLineNo;
                        functionOffset.dwColumn = 0;
                        pinfo[0].posFunctionOffset = functionOffset;
                        pinfo[0].dwFields |= enum_CONTEXT_INFO_FIELDS.CIF_FUNCTIONOFFSET;
                    }
                }
                return Constants.S_OK;
            }
            catch (Exception ex)
            {
                // An exception, for example from an empty pinfo array, is logged and becomes
                // S_FALSE, with any fields already written left in place.
                Utils.Instance.Logger.LogException(ex);
            }
            return Constants.S_FALSE;
        }

        public int GetName(out string pbstrName)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugMemoryContext2.GetName@draleLia.iDebugEngine.CodeContext");
            // Hex without prefix or padding, e.g. "1a2f", unlike the 0X form GetInfo produces.
            pbstrName = Convert.ToString(Address, 16);
            return Constants.S_OK;
        }


        public int Subtract(ulong dwCount, out Microsoft.VisualStudio.Debugger.Interop.IDebugMemoryContext2 ppMemCxt)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugMemoryContext2.Subtract@draleLia.iDebugEngine.CodeContext");
            // Mirror of Add: a context at 0x104 with dwCount 4 gives a new context at 0x100.
            ppMemCxt = new CodeContext((int)((int)(Address) - (int)dwCount), this.iEngine);
            return Constants.S_OK;
        }

        public int GetDocumentContext(out Microsoft.VisualStudio.Debugger.Interop.IDebugDocumentContext2 ppSrcCxt)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugCodeContext2.GetDocumentContext@draleLia.iDebugEngine.CodeContext");
            LineInfo outInfo;
            // A DocumentContext is created only when the lookup succeeds and yields a LineInfo;
            // otherwise the out value is null and E_INVALIDARG is returned.
            int reVal = (iEngine.DebugProcess.GetLineInfo(this.Address, out outInfo));
            if ((Utils.Succeed(reVal)) && (outInfo != null))
            {
                ppSrcCxt = new DocumentContext(outInfo, this);
                return Constants.S_OK;
            }
            ppSrcCxt = null;
            return(VSConstants.E_INVALIDARG);
        }

        public int GetLanguageInfo(ref string pbstrLanguage, ref Guid pguidLanguage)
        {
            // Leaves both ref arguments exactly as the caller passed them.
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugCodeContext2.GetLanguageInfo@draleLia.iDebugEngine.CodeContext");
            return Constants.E_NOTIMPL;
        }

   

       
    }
}
