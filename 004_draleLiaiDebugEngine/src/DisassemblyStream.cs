/*
 * Serves disassembly to the debugger as a stream with a movable cursor, iInstAddr, that holds the
 * next address to read. The constructor starts the cursor at the address of the given code
 * context. Read fetches instructions from the engine's DebugProcess starting at the cursor and
 * then moves the cursor past the last one fetched, and Seek repositions it from the current place,
 * a code context or a code location id. Code location ids are plain addresses, so GetCodeContext
 * and GetCodeLocationId convert between ids and CodeContext objects without any table. Read also
 * updates Utils.Instance.PreUrl, which carries the last reported file name across calls.
 */
using draleLia.iDebugEngine;
using WeldeLia;
using Microsoft.VisualStudio.Debugger.Interop;
using System;
using System.Linq;


namespace draleLia.iDebugEngine
{
    public class DisassemblyStream : IDebugDisassemblyStream2
    {
        /// <summary>
        /// Source of DebugProcess for disassembly and error messages, and passed on to every
        /// CodeContext this stream creates.
        /// </summary>
        private Engine iEngine;

        /// <summary>
        /// Cursor address shared by Read, Seek and GetCurrentLocation; it stays 0 if the
        /// constructor fails to read the starting address.
        /// </summary>
        private Int64 iInstAddr;

        private enum_DISASSEMBLY_STREAM_SCOPE dwScope;
        private IDebugCodeContext2 pCodeContext;

        /// <summary>
        /// Reads the starting address by asking the code context for CIF_ADDRESS and parsing the
        /// hex string it returns, so "0X1a2f" becomes 0x1a2f; any exception is logged and the
        /// constructor still completes.
        /// </summary>
        public DisassemblyStream(enum_DISASSEMBLY_STREAM_SCOPE dwScope, IDebugCodeContext2 pCodeContext, Engine iEngine)
        {
            try
            {
                this.iEngine = iEngine;
                this.dwScope = dwScope;
                this.pCodeContext = pCodeContext;
                enum_CONTEXT_INFO_FIELDS dwFields = enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS;
                CONTEXT_INFO[] pInfo = new CONTEXT_INFO[1];
                pCodeContext.GetInfo(dwFields, pInfo);
                this.iInstAddr = Convert.ToInt32(pInfo[0].bstrAddress, 16);
            }
            catch (Exception ex)
            {
                Utils.Instance.Logger.LogException(ex);
            }
        }

        public int GetCodeContext(ulong uCodeLocationId, out IDebugCodeContext2 ppCodeContext)
        {

            Utils.Instance.Logger.LogDebugTrace("IDebugDisassemblyStream2.GetCodeContext@draleLia.iDebugEngine.DisassemblyStream");
            // Location ids are addresses, so the id becomes a CodeContext directly after a cast to
            // int.
            ppCodeContext = new CodeContext((int)uCodeLocationId, iEngine);
            return Constants.S_OK;
        }

        /// <summary>
        /// Takes the same GetInfo-and-parse route as the constructor, so it depends on the code
        /// context reporting its address as a hex string.
        /// </summary>
        public int GetCodeLocationId(IDebugCodeContext2 pCodeContext, out ulong puCodeLocationId)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugDisassemblyStream2.GetCodeLocationId@draleLia.iDebugEngine.DisassemblyStream");
            enum_CONTEXT_INFO_FIELDS dwFields = enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS;
            CONTEXT_INFO[] pInfo = new CONTEXT_INFO[1];
            pCodeContext.GetInfo(dwFields, pInfo);
            puCodeLocationId = (ulong)(Convert.ToInt32(pInfo[0].bstrAddress, 16));
            return Constants.S_OK;
        }

        public int GetCurrentLocation(out ulong puCodeLocationId)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugDisassemblyStream2.GetCurrentLocation@draleLia.iDebugEngine.DisassemblyStream");
            // The cursor as last set by the constructor, Read or Seek.
            puCodeLocationId = (ulong)iInstAddr;
            return Constants.S_OK;
        }

        public int GetDocument(string bstrDocumentUrl, out IDebugDocument2 ppDocument)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugDisassemblyStream2.GetDocument@draleLia.iDebugEngine.DisassemblyStream");
            ppDocument = null;
            return Constants.E_NOTIMPL;
        }

        public int GetScope(enum_DISASSEMBLY_STREAM_SCOPE[] pdwScope)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugDisassemblyStream2.GetScope@draleLia.iDebugEngine.DisassemblyStream");
            // Writes only the first element; the scope is the one given at construction and
            // nothing here changes it.
            pdwScope[0] = this.dwScope;
            return Constants.S_OK;
        }

        /// <summary>
        /// The size comes from the "RomSize" metadata entry, which must be a boxed Int32 for the
        /// cast to succeed; if the lookup fails the size stays 0 and S_FALSE is returned.
        /// </summary>
        public int GetSize(out ulong pnSize)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugDisassemblyStream2.GetSize@draleLia.iDebugEngine.DisassemblyStream");

            object outSize = 0;
            pnSize = 0x00;
            if (Utils.Succeed(Utils.Instance.Metadata.GetMetadata("RomSize", out outSize)))
            {
                pnSize = (ulong)((Int32)outSize);
                Utils.Instance.Logger.LogMessage(String.Format("GetMetadata: RomSize[0X{0}]", Convert.ToString((Int64)pnSize, 16)));
                return Constants.S_OK;
            }
            return Constants.S_FALSE;
        }

        /// <summary>
        /// Asks the engine for dwInstructions instructions from the cursor, copies each one at or
        /// above the cursor into consecutive prgDisassembly slots, and reports how many were
        /// copied. A field is filled and flagged only when it was requested and, where checked, the
        /// source data is present, so a row may lack fields the caller asked for. Rows are written
        /// in place, and flags are OR-ed onto whatever dwFields and dwFlags they already held.
        /// </summary>
        public int Read(uint dwInstructions, enum_DISASSEMBLY_STREAM_FIELDS dwFields, out uint pdwInstructionsRead, DisassemblyData[] prgDisassembly)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugDisassemblyStream2.Read@draleLia.iDebugEngine.DisassemblyStream");
            pdwInstructionsRead = 0;
            try
            {
                DisassemblyInfo[] outInfo;
                int reVal = iEngine.DebugProcess.GetDisassemblyStream((int)this.iInstAddr, (Int32)dwInstructions, out outInfo);
	            Utils.Instance.Logger.LogMessage(String.Format("GetDisassemblyStream : 0X{0}[0X{1}]", this.iInstAddr, dwInstructions));
                if (Utils.Succeed(reVal))
                {
                    int rdindex = 0;
                    for (int arindex = 0; arindex < outInfo.Count(); arindex++)
                    {
                        // Entries before the cursor are dropped and take no slot, so rdindex can
                        // lag behind arindex.
                        if ((int)outInfo[arindex].Address < iInstAddr)
                        {
                            continue;
                        }

                        if ((dwFields & enum_DISASSEMBLY_STREAM_FIELDS.DSF_ADDRESS) != 0)
                        {
                            // Addresses are shown as 0X plus eight hex digits, e.g. 0x1a2f becomes
                            // "0X00001a2f".
                            prgDisassembly[rdindex].bstrAddress = String.Format("0X{0}", Convert.ToString((int)outInfo[arindex].Address, 16).PadLeft(8, '0'));
                            prgDisassembly[rdindex].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_ADDRESS;
                        }
                        if ((dwFields & enum_DISASSEMBLY_STREAM_FIELDS.DSF_ADDRESSOFFSET) != 0)
                        {
                            prgDisassembly[rdindex].bstrAddressOffset = String.Format("0X{0}", Convert.ToString((int)outInfo[arindex].Address, 16).PadLeft(8, '0'));
                            prgDisassembly[rdindex].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_ADDRESS;
                        }
                        if ((dwFields & enum_DISASSEMBLY_STREAM_FIELDS.DSF_CODELOCATIONID) != 0)
                        {
                            prgDisassembly[rdindex].uCodeLocationId = (ulong)(outInfo[arindex].Address);
                            prgDisassembly[rdindex].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_CODELOCATIONID;
                        }
                        if ((dwFields & enum_DISASSEMBLY_STREAM_FIELDS.DSF_OPCODE) != 0)
                        {
                            prgDisassembly[rdindex].bstrOpcode = outInfo[arindex].Opcode;
                            prgDisassembly[rdindex].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_OPCODE;
                        }
                        if ((dwFields & enum_DISASSEMBLY_STREAM_FIELDS.DSF_CODEBYTES) != 0)
                        {
                            // Bytes are emitted in reverse array order as uppercase two-digit hex,
                            // so {0x12, 0xAB} becomes "AB12".
                            byte[] toSwitch = outInfo[arindex].OpcodeByte;
                            String bstrbyteCode = "";
                            for (var index = 0; index < toSwitch.Length; index++)
                            {
                                bstrbyteCode += Convert.ToString(toSwitch[(toSwitch.Length - 1 - index)], 16).ToUpper().PadLeft(2, '0');
                            }
                            prgDisassembly[rdindex].bstrCodeBytes = bstrbyteCode;
                            prgDisassembly[rdindex].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_CODEBYTES;
                        }
                        if (((dwFields & enum_DISASSEMBLY_STREAM_FIELDS.DSF_OPERANDS) != 0) && (outInfo[arindex].Operands != null))
                        {
                            prgDisassembly[rdindex].bstrOperands = outInfo[arindex].Operands;
                            prgDisassembly[rdindex].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_OPERANDS;
                        }
                        if (((dwFields & enum_DISASSEMBLY_STREAM_FIELDS.DSF_SYMBOL) != 0) && (outInfo[arindex].Symbol != null))
                        {
                            prgDisassembly[rdindex].bstrOperands = outInfo[arindex].Symbol;
                            prgDisassembly[rdindex].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_SYMBOL;
                        }
                        if ((dwFields & enum_DISASSEMBLY_STREAM_FIELDS.DSF_BYTEOFFSET) != 0)
                        {
                            prgDisassembly[rdindex].dwByteOffset = (uint)(outInfo[arindex].ByteOffset);
                            prgDisassembly[rdindex].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_BYTEOFFSET;
                        }
                        if (((dwFields & enum_DISASSEMBLY_STREAM_FIELDS.DSF_DOCUMENTURL) != 0) && (outInfo[arindex].FileName != null))
                        {
                            prgDisassembly[rdindex].bstrDocumentUrl = outInfo[arindex].FileName;
                            prgDisassembly[rdindex].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_DOCUMENTURL;
                        }
                        // The engine's line number becomes zero-based by subtracting 1, and the
                        // range runs from column 0 to column 0xffffffff on that one line. The test
                        // is against the empty string only, so a null file name also enters this
                        // branch.
                        if ((outInfo[arindex].FileName != "") && ((dwFields & enum_DISASSEMBLY_STREAM_FIELDS.DSF_POSITION) != 0))
                        {
                            prgDisassembly[rdindex].posBeg.dwLine = (uint)outInfo[arindex].LineNo - 1;
                            prgDisassembly[rdindex].posBeg.dwColumn = 0;
                            prgDisassembly[rdindex].posEnd.dwLine = (uint)outInfo[arindex].LineNo - 1;
                            prgDisassembly[rdindex].posEnd.dwColumn = 0xffffffff;
                            prgDisassembly[rdindex].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_POSITION;
                        }
                        if ((dwFields & enum_DISASSEMBLY_STREAM_FIELDS.DSF_FLAGS) != 0)
                        {
                            // A document change is flagged on the first row of every Read and
                            // whenever the file name differs from Utils.Instance.PreUrl; PreUrl is
                            // then updated, so the comparison carries over from the previous row
                            // or the previous call.
                            if ((Utils.Instance.PreUrl != outInfo[arindex].FileName) || (rdindex == 0))
                            {
                                Utils.Instance.PreUrl = outInfo[arindex].FileName;
                                prgDisassembly[rdindex].dwFlags |= enum_DISASSEMBLY_FLAGS.DF_DOCUMENTCHANGE;
                                prgDisassembly[rdindex].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_FLAGS;
                            }
                            // dwByteOffset here is the value written above when DSF_BYTEOFFSET was
                            // requested, otherwise whatever the caller's row already held; only a
                            // zero offset with HasSource and a non-null file name marks the row as
                            // having source.
                            if ((prgDisassembly[rdindex].dwByteOffset == 0) && (outInfo[arindex].HasSource) && ((outInfo[arindex].FileName != null)))
                            {
                                prgDisassembly[rdindex].dwFlags |= enum_DISASSEMBLY_FLAGS.DF_HASSOURCE;
                                prgDisassembly[rdindex].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_FLAGS;
                            }
                        }
                        rdindex++;
                    }
                    pdwInstructionsRead = (uint)(rdindex);
                    // The next cursor comes from the last entry the engine returned, whether or
                    // not it was copied. An empty result makes this index -1, which throws; the
                    // catch logs it and the method returns S_FALSE with pdwInstructionsRead at 0.
                    var lastRead = outInfo.Count() - 1;
                    // For these four device type values the opcode byte count is halved before
                    // advancing: an instruction at 0x200 with 4 opcode bytes moves the cursor to
                    // 0x202 here, and to 0x204 for any other device type.
                    if ((Utils.Instance.DeviceType == 512 ||
                         Utils.Instance.DeviceType == 1281 ||
                         Utils.Instance.DeviceType == 259) ||
                         Utils.Instance.DeviceType == 1539)
                    {
                        iInstAddr = outInfo[lastRead].Address + outInfo[lastRead].OpcodeByte.Count() / 2;
                    }
                    else
                    {
                        iInstAddr = outInfo[lastRead].Address + outInfo[lastRead].OpcodeByte.Count();
                    }
                    return Constants.S_OK;
                }
                else
                {
                    String outMsg = "";
                    // The engine turns its error code into text, which is logged; the method then
                    // falls through to S_FALSE.
                    iEngine.DebugProcess.GetMessageInfo(reVal, out outMsg);
                    Utils.Instance.Logger.LogError(outMsg, false);
                }
            }
            catch (Exception ex)
            {
                Utils.Instance.Logger.LogException(ex);
            }
            return Constants.S_FALSE;
        }

        /// <summary>
        /// Moves the cursor in two stages: the switch picks a base address, then iInstructions is
        /// applied to it. SEEK_START_BEGIN and unknown starts return E_NOTIMPL without touching the
        /// cursor. Every other path that completes without an exception returns S_OK.
        /// </summary>
        public int Seek(enum_SEEK_START dwSeekStart, IDebugCodeContext2 pCodeContext, ulong uCodeLocationId, Int64 iInstructions)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugDisassemblyStream2.Seek@draleLia.iDebugEngine.DisassemblyStream");
            try
            {
                switch (dwSeekStart)
                {
                    case enum_SEEK_START.SEEK_START_CURRENT:
                        {
                            break;
                        }
                    case enum_SEEK_START.SEEK_START_CODECONTEXT:
                        {
                            ulong iaddr = 0;
                            GetCodeLocationId(pCodeContext, out iaddr);
                            iInstAddr = (Int64)iaddr;
                            break;
                        }
                    case enum_SEEK_START.SEEK_START_CODELOCID:
                        {
                            iInstAddr = (Int64)uCodeLocationId;
                            break;
                        }
                    case enum_SEEK_START.SEEK_START_BEGIN:
                    default: return Constants.E_NOTIMPL;

                }
                // Base address before the instruction offset; the backward search below looks for
                // the instruction at this address.
                Int64 OrgAddr = iInstAddr;

                //always single step forward for now
                if (iInstructions == 1)
                {
                    DisassemblyInfo[] outInfo;
                    // Two instructions are fetched so the one after the base is available; the
                    // cursor moves to the first returned address above the base, and stays at the
                    // base if the fetch fails or no address is higher.
                    int reVal = iEngine.DebugProcess.GetDisassemblyStream((int)iInstAddr, 2, out outInfo);
                    if (Utils.Succeed(reVal))
                    {
                        foreach (var info in outInfo)
                        {
                            if ((Int64)info.Address > iInstAddr)
                            {
                                iInstAddr = (Int64)info.Address;
                                break;
                            }
                        }
                    }
                    return Constants.S_OK;
                }

                // Outside the one-step case the move is arithmetic: for these four device type
                // values one instruction counts as one address unit, otherwise as two. From 0x100
                // with iInstructions -3 the cursor becomes 0xFD or 0xFA.
                if ((Utils.Instance.DeviceType == 512 ||
                    Utils.Instance.DeviceType == 1281 ||
                    Utils.Instance.DeviceType == 259) ||
                    Utils.Instance.DeviceType == 1539)
                {
                    iInstAddr += iInstructions;
                }
                else
                {
                    iInstAddr += (iInstructions*2);
                }
                // A backward move is then refined using real instruction boundaries: starting 10
                // below the new address, clamped at 0, the engine is asked for 20 - iInstructions
                // instructions, which is 23 for -3.
                if (iInstructions < 0)
                {
                   DisassemblyInfo[] outInfo;
                   int startAddr = (int)iInstAddr - 10;

                   if (startAddr < 0)
                   {
                        startAddr = 0;
                    }
                    int reVal = iEngine.DebugProcess.GetDisassemblyStream(startAddr, 20 - (int)iInstructions, out outInfo);
                    if (Utils.Succeed(reVal))
                    {
                        // Finds the entry whose neighbours lie on either side of the base address,
                        // and steps back iInstructions entries from it; with that entry at index 5
                        // and iInstructions -3 the cursor becomes outInfo[2]'s address. If no
                        // entry qualifies or the step would not land above index 0, the arithmetic
                        // result is kept.
                        int arrayIndex = 1;
                        while ((arrayIndex < outInfo.Count()) && (arrayIndex + 1 < outInfo.Count()))
                        {
                            if ((outInfo[arrayIndex - 1].Address < (int)OrgAddr) && (outInfo[arrayIndex + 1].Address > (int)OrgAddr) && (arrayIndex + iInstructions > 0))
                            {
                                iInstAddr = outInfo[arrayIndex + iInstructions].Address;
                                break;
                            }
                            arrayIndex++;
                        }
                    }
               }
               // Keeps a large backward move from near address 0 from leaving a negative cursor.
               if (iInstAddr < 0)
               {
                   iInstAddr = 0;
               }
               return Constants.S_OK;
            }
            catch (Exception ex)
            { 
                 Utils.Instance.Logger.LogException(ex);
            }
            return Constants.S_FALSE;
        }

    }
}
