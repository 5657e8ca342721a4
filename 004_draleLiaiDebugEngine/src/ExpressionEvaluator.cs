/*
 * Exposes debuggee memory and evaluated symbols to the Visual Studio debugger through its interop
 * interfaces. DebugMemoryBytes turns the hexadecimal address text of a memory context into calls
 * to the engine's DebugProcess ReadMemory and WriteMemory. MemoryDebugProperty presents a fixed
 * address and name, and its memory context is a CodeContext at that address. SymbolDebugProperty
 * wraps a SymbolInfo and fills DEBUG_PROPERTY_INFO records for itself and its children. It builds
 * a new child property for each child, so expansion recurses one level at a time. The radix last
 * used to display a value is kept in a static field shared by every SymbolDebugProperty and reused
 * when a value is written back, and most other interface members only log a trace and return
 * E_NOTIMPL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Debugger.Interop;

using WeldeLia;

namespace draleLia.iDebugEngine
{
    /// <summary>
    /// Implements IDebugMemoryBytes2 on top of the engine's DebugProcess. It holds no buffer of its
    /// own, so every read and write goes straight to the process object.
    /// </summary>
    public class DebugMemoryBytes : IDebugMemoryBytes2
    {
        /// <summary>
        /// Engine whose DebugProcess performs the reads and writes, and whose mBufferCache field
        /// WriteAt clears after a failed write.
        /// </summary>
        private readonly Engine iEngine;

        public DebugMemoryBytes(Engine iEngine)
        {
            this.iEngine = iEngine;
        }

        /// <summary>
        /// Reports ulong.MaxValue as the size, so the caller sees one unbounded address range
        /// instead of a measured block. Always returns S_OK.
        /// </summary>
        public int GetSize(out ulong pqwSize)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugMemoryBytes2.GetSize@draleLia.iDebugEngine.DebugMemoryBytes");
            pqwSize = ulong.MaxValue;
            return 0;
        }

        /// <summary>
        /// Reads dwCount bytes from the address in pStartContext into rgbMemory. The address is the
        /// context's CIF_ADDRESS text parsed as hexadecimal, so text that is not hex throws and
        /// ends in E_INVALIDARG. ReadMemory may return the data as several chunks keyed by start
        /// address, and each chunk is copied at its offset from the start. Example: start 0x1000,
        /// dwCount 16 and one 8-byte chunk at 0x1004 put the chunk in rgbMemory[4..11], with
        /// pdwRead 8 and pdwUnreadable 8.
        /// </summary>
        public int ReadAt(IDebugMemoryContext2 pStartContext, uint dwCount, byte[] rgbMemory, out uint pdwRead, ref uint pdwUnreadable)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugMemoryBytes2.GetSize@draleLia.iDebugEngine.ReadAt");
            // pdwRead is set before the try so the out parameter is assigned on every exit path;
            // after a successful read it grows by each chunk's length.
            pdwRead = 0;
            try
            {
                CONTEXT_INFO[] infs = new CONTEXT_INFO[1];
                pStartContext.GetInfo(enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS, infs);
                uint addrStart = Convert.ToUInt32(infs[0].bstrAddress, 16);
                Dictionary<uint, byte[]> buffCatch = null;

                int hResult = iEngine.DebugProcess.ReadMemory(addrStart,(int)dwCount,out buffCatch);
                if (Utils.Succeed(hResult))
                {

                    foreach (uint addr in buffCatch.Keys)
                    {
                        // The destination index is the chunk address minus the start address.
                        // rgbMemory must be long enough for every chunk at its offset, otherwise
                        // CopyTo throws and the catch leads to E_INVALIDARG.
                        buffCatch[addr].CopyTo(rgbMemory, (addr - addrStart));                        
                        pdwRead += (uint)(buffCatch[addr].Length);
                    }
                    // Unreadable bytes are the ones no chunk covered. pdwUnreadable is written
                    // only on this success path and keeps the caller's value on failure.
                    pdwUnreadable = dwCount - pdwRead;
                    return 0;//S_OK;
                }
                else
                {
                    // For a failing HRESULT the process supplies readable text, which is logged;
                    // control then falls through to the E_INVALIDARG return.
                    string messageInfo = "";
                    iEngine.DebugProcess.GetMessageInfo(hResult, out messageInfo);
                    Utils.Instance.Logger.LogError(messageInfo, false);
                }

            }
            catch (Exception e)
            {
                Utils.Instance.Logger.LogException(e);
            }
            // Both a failed ReadMemory and any exception reach this return, so the return value
            // does not tell the two apart.
            return unchecked((int)0x80070057); //E_INVALIDARG;
        }

        /// <summary>
        /// Writes to the address from pStartContext, parsed as hexadecimal as in ReadAt. The whole
        /// rgbMemory array goes to WriteMemory and dwCount is not consulted, so the array length
        /// sets how many bytes are written.
        /// </summary>
        public int WriteAt(IDebugMemoryContext2 pStartContext, uint dwCount, byte[] rgbMemory)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugMemoryBytes2.WriteAt@draleLia.iDebugEngine.DebugMemoryBytes");
            try
            {
                CONTEXT_INFO[] infs = new CONTEXT_INFO[1];
                pStartContext.GetInfo(enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS, infs);
                uint addrStart = Convert.ToUInt32(infs[0].bstrAddress, 16);

                int hResult = iEngine.DebugProcess.WriteMemory(addrStart, rgbMemory);
                if (Utils.Succeed(hResult))
                {
                    return 0;//S_OK;
                }
                else
                {
                    string mss = "";
                    iEngine.DebugProcess.GetMessageInfo(hResult, out mss);
                    Utils.Instance.Logger.LogError(mss, false);

                    // After a failed write the engine's mBufferCache reference is set to null, so
                    // later users of that field find no cache.
                    iEngine.mBufferCache = null;
                }
            }
            catch (Exception e)
            {
                Utils.Instance.Logger.LogException(e);
            }
            // Both a failed write and an exception end here, returning 1 (S_FALSE) rather than 0.
            return 1;
        }
    }

    /// <summary>
    /// Debug property for a fixed address and display name. Only GetMemoryContext and
    /// GetPropertyInfo do any work; every other member logs a trace and returns E_NOTIMPL
    /// (0x80004001).
    /// </summary>
    public class MemoryDebugProperty : IDebugProperty3
    {
        private readonly Engine iEngine;
        /// <summary>
        /// Address handed to CodeContext whenever a memory context is requested.
        /// </summary>
        private readonly int Address;
        /// <summary>
        /// Reported both as the property's name and as its displayed value.
        /// </summary>
        private readonly string Name;


        public MemoryDebugProperty(int Address, string Name, Engine iEngine)
        {
            this.iEngine = iEngine;
            this.Address = Address;
            this.Name = Name;
        }

        public int CreateObjectID()
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.CreateObjectID@draleLia.iDebugEngine.MemoryDebugProperty");
            return unchecked((int)0x80004001);
        }

        public int DestroyObjectID()
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.DestroyObjectID@draleLia.iDebugEngine.MemoryDebugProperty");
            return unchecked((int)0x80004001);
        }

        public int EnumChildren(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, ref Guid guidFilter, enum_DBG_ATTRIB_FLAGS dwAttribFilter, string pszNameFilter, uint dwTimeout, out IEnumDebugPropertyInfo2 ppEnum)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.EnumChildren@draleLia.iDebugEngine.MemoryDebugProperty");
            ppEnum = null;
            return unchecked((int)0x80004001);
        }

        public int GetCustomViewerCount(out uint pcelt)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetCustomViewerCount@draleLia.iDebugEngine.MemoryDebugProperty");
            pcelt = 0;
            return unchecked((int)0x80004001);
        }

        public int GetCustomViewerList(uint celtSkip, uint celtRequested, DEBUG_CUSTOM_VIEWER[] rgViewers, out uint pceltFetched)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetCustomViewerList@draleLia.iDebugEngine.MemoryDebugProperty");
            pceltFetched = 0;
            return unchecked((int)0x80004001);
        }

        public int GetDerivedMostProperty(out IDebugProperty2 ppDerivedMost)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetDerivedMostProperty@draleLia.iDebugEngine.MemoryDebugProperty");
            ppDerivedMost = null;
            return unchecked((int)0x80004001);
        }

        public int GetExtendedInfo(ref Guid guidExtendedInfo, out object pExtendedInfo)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetExtendedInfo@draleLia.iDebugEngine.MemoryDebugProperty");
            pExtendedInfo = null;
            return unchecked((int)0x80004001);
        }

        public int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetMemoryBytes@draleLia.iDebugEngine.MemoryDebugProperty");
            ppMemoryBytes = null;
            return unchecked((int)0x80004001);
        }

        /// <summary>
        /// Builds a new CodeContext for Address with the same engine on each call, so every caller
        /// gets its own context object.
        /// </summary>
        public int GetMemoryContext(out IDebugMemoryContext2 ppMemory)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProperty3.GetMemoryContext@draleLia.iDebugEngine.MemoryDebugProperty");
            ppMemory = new CodeContext(Address, iEngine);
            return 0;//S_OK;
        }

        public int GetParent(out IDebugProperty2 ppParent)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetParent@draleLia.iDebugEngine.MemoryDebugProperty");
            ppParent = null;
            return unchecked((int)0x80004001);
        }

        /// <summary>
        /// Fills only pPropertyInfo[0], so the caller must pass at least one element; an empty
        /// array throws and the catch returns 1. Each requested field is written and its bit ORed
        /// into dwFields, so fields that were not requested are neither touched nor flagged.
        /// </summary>
        public int GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, uint dwTimeout, IDebugReference2[] rgpArgs, uint dwArgCount, DEBUG_PROPERTY_INFO[] pPropertyInfo)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProperty3.GetPropertyInfo@draleLia.iDebugEngine.MemoryDebugProperty");

            try
            {
                if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME) != 0)
                {
                    pPropertyInfo[0].bstrName = Name;
                    pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME;
                }

                if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE) != 0)
                {
                    // The value text is the same Name string, not memory read from Address.
                    pPropertyInfo[0].bstrValue = Name;
                    pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE;
                }

                if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE) != 0)
                {
                    pPropertyInfo[0].bstrType = "BYTE";
                    pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE;
                }

                if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB) != 0)
                {
                    // Attributes are assigned rather than ORed, replacing whatever dwAttrib held,
                    // and mark the value as a raw string.
                    pPropertyInfo[0].dwAttrib = enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_RAW_STRING;
                    pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB;
                }

                if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_PROP) != 0)
                {
                    // Returning this lets the caller reuse the same object for later queries such
                    // as GetMemoryContext.
                    pPropertyInfo[0].pProperty = this;
                    pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_PROP;
                }

                return 0;//S_OK;
            }
            catch (Exception e)
            {
                Utils.Instance.Logger.LogException(e);
            }
            // Only an exception reaches this return.
            return 1;
        }

        public int GetReference(out IDebugReference2 ppReference)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetReference@draleLia.iDebugEngine.MemoryDebugProperty");
            ppReference = null;
            return unchecked((int)0x80004001);
        }

        public int GetSize(out uint pdwSize)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetSize@draleLia.iDebugEngine.MemoryDebugProperty");
            pdwSize = 0;
            return unchecked((int)0x80004001);
        }

        public int GetStringCharLength(out uint pLen)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetStringCharLength@draleLia.iDebugEngine.MemoryDebugProperty");
            pLen = 0;
            return unchecked((int)0x80004001);
        }

        public int GetStringChars(uint buflen, ushort[] rgString, out uint pceltFetched)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetStringChars@draleLia.iDebugEngine.MemoryDebugProperty");
            pceltFetched = 0;
            return unchecked((int)0x80004001);
        }

        public int SetValueAsReference(IDebugReference2[] rgpArgs, uint dwArgCount, IDebugReference2 pValue, uint dwTimeout)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.SetValueAsReference@draleLia.iDebugEngine.MemoryDebugProperty");
            return unchecked((int)0x80004001);
        }

        public int SetValueAsString(string pszValue, uint dwRadix, uint dwTimeout)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.SetValueAsString@draleLia.iDebugEngine.MemoryDebugProperty");
            return unchecked((int)0x80004001);
        }

        public int SetValueAsStringWithError(string pszValue, uint dwRadix, uint dwTimeout, out string errorString)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.SetValueAsStringWithError@draleLia.iDebugEngine.MemoryDebugProperty");
            errorString = null;
            return unchecked((int)0x80004001);
        }
    }

    /// <summary>
    /// Debug property backed by a SymbolInfo from the engine's DebugProcess. GetPropertyInfo
    /// describes the symbol itself and EnumChildren looks up each child by full name.
    /// SetValueAsString writes a new value back through DebugProcess.
    /// </summary>
    public class SymbolDebugProperty : IDebugProperty3
    {
        /// <summary>
        /// Display name from the constructor. GetPropertyInfo reports it instead of
        /// iSymbolInfo.Name, so a symbol can be shown under a name other than its own.
        /// </summary>
        private readonly string iName;
        /// <summary>
        /// Symbol data captured at construction. This class never refreshes its Value, HexValue or
        /// Children; only the children are queried again, in EnumChildren.
        /// </summary>
        private readonly SymbolInfo iSymbolInfo;
        private readonly Engine iEngine;
        /// <summary>
        /// Static, so shared by every SymbolDebugProperty. GetPropertyInfo stores the last radix
        /// used to display a value here, and SetValueAsString passes it to SetSymbolInfo. It stays
        /// 0 until some GetPropertyInfo call asks for a value.
        /// </summary>
        static int radix = 0;

        public SymbolDebugProperty(string iName, SymbolInfo iSymbolInfo, Engine iEngine)
        {
            this.iName = iName;
            this.iSymbolInfo = iSymbolInfo;
            this.iEngine = iEngine;
        }


        public int CreateObjectID()
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.CreateObjectID@draleLia.iDebugEngine.SymbolDebugProperty");
            return unchecked((int)0x80004001);
        }

        public int DestroyObjectID()
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.DestroyObjectID@draleLia.iDebugEngine.SymbolDebugProperty");
            return unchecked((int)0x80004001);
        }

        /// <summary>
        /// Builds one DEBUG_PROPERTY_INFO per entry in iSymbolInfo.Children, in the same order, and
        /// returns them through EnumDebugPropertyInfo. A successful GetSymbolInfo lookup fills the
        /// entry from fresh data. A failed lookup falls back to the parent's cached child data and
        /// marks the value as an error. An exception leaves ppEnum null and returns 1, and the
        /// filter and timeout arguments are not used.
        /// </summary>
        public int EnumChildren(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, ref Guid guidFilter, enum_DBG_ATTRIB_FLAGS dwAttribFilter, string pszNameFilter, uint dwTimeout, out IEnumDebugPropertyInfo2 ppEnum)
        {
            ppEnum = null;

            Utils.Instance.Logger.LogDebugTrace("IDebugProperty3.EnumChildren@draleLia.iDebugEngine.SymbolDebugProperty");
            try
            {
                DEBUG_PROPERTY_INFO[] children = new DEBUG_PROPERTY_INFO[iSymbolInfo.Children.Count()]; //Must initialize with the correct size. https://msdn.microsoft.com/en-us/library/bb146822.aspx

                
                // Count() is evaluated again on each pass and Children is also indexed by i, so
                // the collection must support both and must not change during the loop.
                for (int i = 0; i < iSymbolInfo.Children.Count(); i++)
                {
                    SymbolInfo symbolInfo = null;
                    int hResult = iEngine.DebugProcess.GetSymbolInfo(iSymbolInfo.Children[i].FullName, out symbolInfo);
                    Utils.Instance.Logger.LogDebugMessage(String.Format("GetSymbolInfo[{0}]", iSymbolInfo.Children[i].FullName));
                    if (Utils.Succeed(hResult))
                    {
                        if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_FULLNAME) != 0)
                        {
                            children[i].bstrFullName = symbolInfo.FullName;
                            children[i].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_FULLNAME;
                        }

                        if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME) != 0)
                        {
                            children[i].bstrName = symbolInfo.Name;
                            children[i].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME;
                        }

                        if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE) != 0)
                        {
                            children[i].bstrType = symbolInfo.Type;
                            children[i].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE;
                        }

                        if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE) != 0)
                        {
                            // Only radix 10 selects the decimal Value; any other radix, including
                            // 16 or 0, selects HexValue.
                            children[i].bstrValue = (dwRadix == 10) ? symbolInfo.Value : symbolInfo.HexValue;
                            children[i].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE;
                        }
                        if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB) != 0)
                        {
                            // Expandable is assigned, not ORed, and only when the fresh symbol has
                            // children. A childless symbol gets no ATTRIB bit in dwFields.
                            if (symbolInfo.Children.Count() > 0)
                            {
                                children[i].dwAttrib = enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_OBJ_IS_EXPANDABLE;

                                children[i].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB;
                            }
                        }
                        // A value of "{...}" marks the entry read-only. This check sits outside
                        // the ATTRIB test, so dwAttrib can gain the flag even when attributes were
                        // not requested and dwFields does not show it.
                        if (symbolInfo.Value == "{...}")
                        {
                            children[i].dwAttrib |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_READONLY;
                        }
                        if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_PROP) != 0)
                        {
                            // Each child becomes its own SymbolDebugProperty over the fresh
                            // SymbolInfo, so expanding it later runs EnumChildren again one level
                            // down.
                            children[i].pProperty = new SymbolDebugProperty(symbolInfo.Name, symbolInfo, iEngine);
                            children[i].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_PROP;
                        }
                    }
                    else
                    {
                        // Failure path: the HRESULT's text is logged only when the process returns
                        // a non-empty message.
                        string messageInfo = "";
                        iEngine.DebugProcess.GetMessageInfo(hResult, out messageInfo);
                        if (messageInfo != "")
                        {
                            Utils.Instance.Logger.LogError(messageInfo, false);
                            
                        }

                        if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_FULLNAME) != 0)
                        {
                            // Full name, name and type come from the parent's child entry because
                            // no fresh SymbolInfo exists for this child.
                            children[i].bstrFullName = iSymbolInfo.Children[i].FullName;
                            children[i].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_FULLNAME;
                        }

                        if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME) != 0)
                        {
                            children[i].bstrName = iSymbolInfo.Children[i].Name;
                            children[i].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME;
                        }

                        if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE) != 0)
                        {
                            children[i].bstrType = iSymbolInfo.Children[i].Type;
                            children[i].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE;
                        }

                        if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE) != 0)
                        {
                            // A fixed message string replaces the value the lookup could not
                            // supply.
                            children[i].bstrValue = "无法计算表达式";
                            children[i].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE;
                        }
                        // The error attribute is ORed in whether or not attributes were requested,
                        // and the ATTRIB bit in dwFields is not set.
                        children[i].dwAttrib |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_ERROR;

                    }
                }

                // When the symbol has no children the array is empty; the enumerator is still
                // created and S_OK returned.
                ppEnum = new EnumDebugPropertyInfo(children);

                return 0;//S_OK;
            }
            catch (Exception e)
            {
                Utils.Instance.Logger.LogException(e);
            }

            return 1;
        }

        public int GetCustomViewerCount(out uint pcelt)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetCustomViewerCount@draleLia.iDebugEngine.SymbolDebugProperty");
            pcelt = 0;
            return unchecked((int)0x80004001);
        }

        public int GetCustomViewerList(uint celtSkip, uint celtRequested, DEBUG_CUSTOM_VIEWER[] rgViewers, out uint pceltFetched)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetCustomViewerList@draleLia.iDebugEngine.SymbolDebugProperty");
            pceltFetched = 0;
            return unchecked((int)0x80004001);

        }

        public int GetDerivedMostProperty(out IDebugProperty2 ppDerivedMost)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetDerivedMostProperty@draleLia.iDebugEngine.SymbolDebugProperty");
            ppDerivedMost = null;
            return unchecked((int)0x80004001);
        }

        public int GetExtendedInfo(ref Guid guidExtendedInfo, out object pExtendedInfo)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetExtendedInfo@draleLia.iDebugEngine.SymbolDebugProperty");
            pExtendedInfo = null;
            return unchecked((int)0x80004001);

        }

        public int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetMemoryBytes@draleLia.iDebugEngine.SymbolDebugProperty");
            ppMemoryBytes = null;
            return unchecked((int)0x80004001);
        }

        public int GetMemoryContext(out IDebugMemoryContext2 ppMemory)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetMemoryContext@draleLia.iDebugEngine.SymbolDebugProperty");
            ppMemory = null;
            return unchecked((int)0x80004001);
        }

        public int GetParent(out IDebugProperty2 ppParent)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetParent@draleLia.iDebugEngine.SymbolDebugProperty");
            ppParent = null;
            return unchecked((int)0x80004001);
        }

        /// <summary>
        /// Fills pPropertyInfo[0] from iName and the stored SymbolInfo, ORing in the dwFields bit
        /// for each field it writes. The array must hold at least one element or the catch returns
        /// 1. Asking for the value also stores dwRadix in the shared static radix, which
        /// SetValueAsString uses later.
        /// </summary>
        public int GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, uint dwTimeout, IDebugReference2[] rgpArgs, uint dwArgCount, DEBUG_PROPERTY_INFO[] pPropertyInfo)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProperty3.GetPropertyInfo@draleLia.iDebugEngine.SymbolDebugProperty");

            try
            {
                if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_FULLNAME) != 0)
                {
                    pPropertyInfo[0].bstrFullName = iSymbolInfo.FullName;
                    pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_FULLNAME;
                }

                if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME) != 0)
                {
                    pPropertyInfo[0].bstrName = iName;
                    pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME;
                }

                if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE) != 0)
                {
                    pPropertyInfo[0].bstrType = iSymbolInfo.Type;
                    pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE;
                }

                if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE) != 0)
                {
                    // Same radix rule as EnumChildren: 10 shows Value and anything else shows
                    // HexValue. Example: dwRadix 16 shows HexValue and stores 16 in radix.
                    pPropertyInfo[0].bstrValue = (dwRadix == 10) ? iSymbolInfo.Value : iSymbolInfo.HexValue;
                    pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE;

                    radix = (int)dwRadix;
                }

                if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB) != 0)
                {
                    if (iSymbolInfo.Children.Count() > 0)
                    {
                        pPropertyInfo[0].dwAttrib |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_OBJ_IS_EXPANDABLE;
                        pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB;
                    }

                    // The auto-expand request is checked only inside the ATTRIB branch, so
                    // VALUE_AUTOEXPAND without ATTRIB sets nothing.
                    if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE_AUTOEXPAND) != 0)
                    {
                        pPropertyInfo[0].dwAttrib |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_AUTOEXPANDED;
                        pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE_AUTOEXPAND;
                    }

                }

                if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_PROP) != 0)
                {
                    pPropertyInfo[0].pProperty = this;
                    pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_PROP;
                }

                // The read-only mark is applied whatever fields were requested, as in
                // EnumChildren.
                if (iSymbolInfo.Value == "{...}")
                {
                    pPropertyInfo[0].dwAttrib |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_READONLY;
                }
                return 0;//S_OK;
            }
            catch (Exception e)
            {
                Utils.Instance.Logger.LogException(e);
            }
            return 1;
        }

        public int GetReference(out IDebugReference2 ppReference)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetReference@draleLia.iDebugEngine.SymbolDebugProperty");
            ppReference = null;
            return unchecked((int)0x80004001);
        }

        public int GetSize(out uint pdwSize)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetSize@draleLia.iDebugEngine.SymbolDebugProperty");
            pdwSize = 0;
            return unchecked((int)0x80004001);
        }

        public int GetStringCharLength(out uint pLen)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetStringCharLength@draleLia.iDebugEngine.SymbolDebugProperty");
            pLen = 0;
            return unchecked((int)0x80004001);
        }

        public int GetStringChars(uint buflen, ushort[] rgString, out uint pceltFetched)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetStringChars@draleLia.iDebugEngine.SymbolDebugProperty");
            pceltFetched = 0;
            return unchecked((int)0x80004001);
        }

        public int SetValueAsReference(IDebugReference2[] rgpArgs, uint dwArgCount, IDebugReference2 pValue, uint dwTimeout)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.SetValueAsReference@draleLia.iDebugEngine.SymbolDebugProperty");
            return unchecked((int)0x80004001);
        }

        /// <summary>
        /// Sends the new text to DebugProcess.SetSymbolInfo under this symbol's full name. The
        /// dwRadix argument is not passed on; the static radix from the last value display is used
        /// instead, so the outcome depends on which property was displayed last and with what
        /// radix. A failing HRESULT is reported through DebugOutputStringEvent and returns 1, and
        /// an exception returns E_INVALIDARG.
        /// </summary>
        public int SetValueAsString(string pszValue, uint dwRadix, uint dwTimeout)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProperty3.SetValueAsString@draleLia.iDebugEngine.SymbolDebugProperty");

            try
            {
                int hResult = iEngine.DebugProcess.SetSymbolInfo(iSymbolInfo.FullName, pszValue, radix);
                if (Utils.Succeed(hResult))
                {
                    return 0;//S_OK;
                }
                else
                {
                    DebugOutputStringEvent.Send(iEngine, hResult);

                }

            }
            catch (Exception e)
            {
                Utils.Instance.Logger.LogException(e);
                return unchecked((int)0x80070057);
            }
            return 1;
        }

        public int SetValueAsStringWithError(string pszValue, uint dwRadix, uint dwTimeout, out string errorString)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.SetValueAsStringWithError@draleLia.iDebugEngine.SymbolDebugProperty");
            errorString = null;
            return unchecked((int)0x80004001);
        }
    }
}
