/*
 * Wraps a SymbolInfo and an Engine so the Visual Studio debugger can read a symbol's name, type,
 * value and attributes through GetPropertyInfo, list its members through EnumChildren, and change
 * its value through SetValueAsString. EnumChildren asks the engine's DebugProcess again for each
 * child by full name and wraps each successful result in a new instance, so expanding a child
 * repeats the same path one level down. Values are shown as Value for radix 10 and as HexValue for
 * any other radix. The static radix saved by GetPropertyInfo is shared by all instances and is
 * what SetValueAsString passes on, so an edit uses the radix of the most recent value read. All
 * other members return E_NOTIMPL.
 */
using System.Linq;
using Microsoft.VisualStudio.Debugger.Interop;
using draleLia.iDebugEngine.Common;
using WeldeLia;

namespace draleLia.iDebugEngine
{
    /// <summary>
    /// Represents a symbol as a debug property
    /// </summary>
    public class SymbolDebugProperty : IDebugProperty3
    {
        /// <summary>
        /// The symbol name
        /// </summary>
        private readonly string iName;
        /// <summary>
        /// The symbol whose fields GetPropertyInfo reports and whose Children list EnumChildren
        /// walks; GetPropertyInfo reads it directly without asking the process again.
        /// </summary>
        private readonly SymbolInfo iSymbolInfo;
        /// <summary>
        /// Supplies DebugProcess for child lookups and value writes, and is the target of the event
        /// sent when a write fails.
        /// </summary>
        private readonly Engine iEngine;

        /// <summary>
        /// Static, so one value is shared by every instance: set by GetPropertyInfo whenever the
        /// value field is requested, read by SetValueAsString, and 0 until the first such call.
        /// </summary>
        private static int radix;

        /// <summary>
        /// The standard COM E_INVALIDARG HRESULT, returned by SetValueAsString when the write
        /// throws.
        /// </summary>
        private const int E_INVALIDARG = unchecked((int)0x80070057);

        /// <summary>
        /// Property contructor
        /// </summary>
        public SymbolDebugProperty(string iName, SymbolInfo iSymbolInfo, Engine iEngine)
        {
            // Nothing is checked here; a null symbol or engine surfaces later as an exception that
            // the calling method catches and logs. iName is the display name GetPropertyInfo
            // reports, which may differ from iSymbolInfo.Name.
            this.iName = iName;
            this.iSymbolInfo = iSymbolInfo;
            this.iEngine = iEngine;
        }

        /// <summary>
        /// Don't implement
        /// </summary>
        public int CreateObjectID()
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.CreateObjectID@draleLia.iDebugEngine.SymbolDebugProperty");
            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// Don't implement
        /// </summary>
        public int DestroyObjectID()
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.DestroyObjectID@draleLia.iDebugEngine.SymbolDebugProperty");
            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// 返回子节点信息
        /// </summary>
        public int EnumChildren(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, ref System.Guid guidFilter, enum_DBG_ATTRIB_FLAGS dwAttribFilter, string pszNameFilter, uint dwTimeout, out IEnumDebugPropertyInfo2 ppEnum)
        {
            ppEnum = null;
            Utils.Instance.Logger.LogDebugTrace("IDebugProperty3.EnumChildren@draleLia.iDebugEngine.SymbolDebugProperty");

            try
            {
                // One entry per child, in the order of iSymbolInfo.Children; a failed child lookup
                // still fills its entry, so no slot is left out. An empty child list yields an
                // empty enumerator and S_OK.
                DEBUG_PROPERTY_INFO[] EnumChildrenStructs = new DEBUG_PROPERTY_INFO[iSymbolInfo.Children.Count()];

                for (int i = 0; i < iSymbolInfo.Children.Count(); ++i)
                {
                    SymbolInfo LocalChildSymbol;
                    // Each child is fetched again from the process by its full name, and the shown
                    // data comes from this lookup; the cached child entry is used only when the
                    // lookup fails.
                    int result = iEngine.DebugProcess.GetSymbolInfo(iSymbolInfo.Children[i].FullName, out LocalChildSymbol);
                    Utils.Instance.Logger.LogDebugMessage(string.Format("GetSymbolInfo[{0}]", iSymbolInfo.Children[i].FullName));

                    if (Utils.Succeed(result))
                    {
                        if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_FULLNAME) != 0)
                        {
                            EnumChildrenStructs[i].bstrFullName = LocalChildSymbol.FullName;
                            EnumChildrenStructs[i].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_FULLNAME;
                        }

                        if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_NAME) != 0)
                        {
                            EnumChildrenStructs[i].bstrName = LocalChildSymbol.Name;
                            EnumChildrenStructs[i].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_NAME;
                        }

                        if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_TYPE) != 0)
                        {
                            EnumChildrenStructs[i].bstrType = LocalChildSymbol.Type;
                            EnumChildrenStructs[i].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_TYPE;
                        }

                        if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_VALUE) != 0)
                        {
                            // Radix 10 gives Value; any other radix, such as 16, 8 or 0, gives
                            // HexValue.
                            EnumChildrenStructs[i].bstrValue = dwRadix == 10 ? LocalChildSymbol.Value : LocalChildSymbol.HexValue;
                            EnumChildrenStructs[i].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_VALUE;
                        }

                        // 当前属性是否包含子项
                        if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_ATTRIB) != 0)
                        {
                            // The ATTRIB valid bit is set only when the child has members, marking
                            // it expandable; a leaf child reports no attribute field even when one
                            // was requested.
                            if (LocalChildSymbol.Children.Count() > 0)
                            {
                                EnumChildrenStructs[i].dwAttrib = enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_OBJ_IS_EXPANDABLE;
                                EnumChildrenStructs[i].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_ATTRIB;
                            }
                        }

                        // A value of "{...}" marks the child read-only; this bit is OR'd into
                        // dwAttrib whether or not ATTRIB was requested, and without setting its
                        // valid bit.
                        if (LocalChildSymbol.Value == "{...}")
                        {
                            EnumChildrenStructs[i].dwAttrib |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_READONLY;
                        }

                        // 表达式指针
                        if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_PROP) != 0)
                        {
                            // The child is wrapped in a new property using its own Name, so
                            // expanding it calls EnumChildren on that instance and walks one level
                            // further.
                            EnumChildrenStructs[i].pProperty = new SymbolDebugProperty(LocalChildSymbol.Name, LocalChildSymbol, iEngine); ;
                            EnumChildrenStructs[i].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_PROP;
                        }
                    }
                    else
                    {
                        string ErrorMsg = "";
                        // The failing result code is turned into text and logged only when
                        // non-empty; the entry is then filled from the cached child so the row
                        // still shows its name and type.
                        iEngine.DebugProcess.GetMessageInfo(result, out ErrorMsg);
                        if (ErrorMsg != "")
                        {
                            Utils.Instance.Logger.LogError(ErrorMsg, false);
                        }

                        if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_FULLNAME) != 0)
                        {
                            EnumChildrenStructs[i].bstrFullName = iSymbolInfo.Children[i].FullName;
                            EnumChildrenStructs[i].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_FULLNAME;
                        }

                        if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_NAME) != 0)
                        {
                            EnumChildrenStructs[i].bstrName = iSymbolInfo.Children[i].Name;
                            EnumChildrenStructs[i].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_NAME;
                        }

                        if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_TYPE) != 0)
                        {
                            EnumChildrenStructs[i].bstrType = iSymbolInfo.Children[i].Type;
                            EnumChildrenStructs[i].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_TYPE;
                        }

                        if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_VALUE) != 0)
                        {
                            // The value becomes a fixed error text, and no pProperty is given, so
                            // this child cannot be expanded.
                            EnumChildrenStructs[i].bstrValue = "无法计算表达式";
                            EnumChildrenStructs[i].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_VALUE;
                        }

                        // VALUE_ERROR is OR'd into dwAttrib even when ATTRIB was not requested,
                        // without setting the ATTRIB valid bit.
                        EnumChildrenStructs[i].dwAttrib |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_ERROR;
                    }
                }

                // ppEnum is assigned only here; an exception anywhere in the loop leaves it null
                // and returns S_FALSE.
                ppEnum = new EnumDebugPropertyInfo(EnumChildrenStructs);
                return Constants.S_OK;
            }
            catch (System.Exception Ex)
            {
                Utils.Instance.Logger.LogException(Ex);
            }

            return Constants.S_FALSE;
        }

        /// <summary>
        /// Don't implement
        /// </summary>
        public int GetCustomViewerCount(out uint pcelt)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetCustomViewerCount@draleLia.iDebugEngine.SymbolDebugProperty");

            pcelt = 0;
            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// Don't implement
        /// </summary>
        public int GetCustomViewerList(uint celtSkip, uint celtRequested, DEBUG_CUSTOM_VIEWER[] rgViewers, out uint pceltFetched)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetCustomViewerList@draleLia.iDebugEngine.SymbolDebugProperty");

            pceltFetched = 0;
            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// Don't implement
        /// </summary>
        public int GetDerivedMostProperty(out IDebugProperty2 ppDerivedMost)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetDerivedMostProperty@draleLia.iDebugEngine.SymbolDebugProperty");

            ppDerivedMost = null;
            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// Don't implement
        /// </summary>
        public int GetExtendedInfo(ref System.Guid guidExtendedInfo, out object pExtendedInfo)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetExtendedInfo@draleLia.iDebugEngine.SymbolDebugProperty");

            pExtendedInfo = null;
            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// 获取属性的内存信息
        /// </summary>
        public int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetMemoryBytes@draleLia.iDebugEngine.SymbolDebugProperty");

            ppMemoryBytes = null;
            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// 获取属性的内存地址信息
        /// </summary>
        public int GetMemoryContext(out IDebugMemoryContext2 ppMemory)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetMemoryContext@draleLia.iDebugEngine.SymbolDebugProperty");

            ppMemory = null;
            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// 获取属性父级节点信息
        /// </summary>
        public int GetParent(out IDebugProperty2 ppParent)
        {
            // No parent is returned; child instances made by EnumChildren keep no link back to the
            // instance that created them.
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetParent@draleLia.iDebugEngine.SymbolDebugProperty");

            ppParent = null;
            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// 获取属性信息
        /// </summary>
        public int GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, uint dwTimeout, IDebugReference2[] rgpArgs, uint dwArgCount, DEBUG_PROPERTY_INFO[] pPropertyInfo)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProperty3.GetPropertyInfo@draleLia.iDebugEngine.SymbolDebugProperty");

            try
            {
                // Only pPropertyInfo[0] is written, OR-ing into whatever the caller's element
                // already holds; a null or empty array throws, and the catch turns that into
                // S_FALSE.
                if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_FULLNAME) != 0)
                {
                    pPropertyInfo[0].bstrFullName = iSymbolInfo.FullName;
                    pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_FULLNAME;
                }

                if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_NAME) != 0)
                {
                    // The name comes from iName given at construction, while full name, type and
                    // value come from iSymbolInfo.
                    pPropertyInfo[0].bstrName = iName;
                    pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_NAME;
                }

                if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_TYPE) != 0)
                {
                    pPropertyInfo[0].bstrType = iSymbolInfo.Type;
                    pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_TYPE;
                }

                if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_VALUE) != 0)
                {
                    // Same radix rule as EnumChildren. Saving dwRadix afterwards is what
                    // SetValueAsString uses for writes, e.g. after a read with radix 16 an edit
                    // passes 16 even if its own dwRadix is 10.
                    pPropertyInfo[0].bstrValue = dwRadix == 10 ? iSymbolInfo.Value : iSymbolInfo.HexValue;
                    pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_VALUE;

                    // save the radix
                    radix = (int)dwRadix;
                }

                if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_ATTRIB) != 0)
                {
                    // Expandable is flagged only when the symbol has children; AUTOEXPAND is
                    // checked only inside this block, so it takes effect only when ATTRIB is also
                    // requested.
                    if (iSymbolInfo.Children.Count() > 0)
                    {
                        pPropertyInfo[0].dwAttrib |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_OBJ_IS_EXPANDABLE;
                        pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_ATTRIB;
                    }
                    if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_VALUE_AUTOEXPAND) != 0)
                    {
                        pPropertyInfo[0].dwAttrib |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_AUTOEXPANDED;
                        pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_VALUE_AUTOEXPAND;
                    }
                }

                if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_PROP) != 0)
                {
                    // The property points at this same instance rather than a new one.
                    pPropertyInfo[0].pProperty = this;
                    pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_PROP;
                }

                // A "{...}" value is marked read-only whichever fields were requested.
                if (iSymbolInfo.Value == "{...}")
                {
                    pPropertyInfo[0].dwAttrib |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_READONLY;
                }

                return Constants.S_OK;
            }
            catch (System.Exception Ex)
            {
                Utils.Instance.Logger.LogException(Ex);
            }

            return Constants.S_FALSE;
        }

        /// <summary>
        /// Don't implement
        /// </summary>
        public int GetReference(out IDebugReference2 ppReference)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetReference@draleLia.iDebugEngine.SymbolDebugProperty");

            ppReference = null;
            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// Don't implement
        /// </summary>
        public int GetSize(out uint pdwSize)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetSize@draleLia.iDebugEngine.SymbolDebugProperty");

            pdwSize = 0;
            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// Don't implement
        /// </summary>
        public int GetStringCharLength(out uint pLen)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetStringCharLength@draleLia.iDebugEngine.SymbolDebugProperty");

            pLen = 0;
            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// Don't implement
        /// </summary>
        public int GetStringChars(uint buflen, ushort[] rgString, out uint pceltFetched)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetStringChars@draleLia.iDebugEngine.SymbolDebugProperty");

            pceltFetched = 0;
            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// Don't implement
        /// </summary>
        public int SetValueAsReference(IDebugReference2[] rgpArgs, uint dwArgCount, IDebugReference2 pValue, uint dwTimeout)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.SetValueAsReference@draleLia.iDebugEngine.SymbolDebugProperty");

            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// Set value for debug property
        /// </summary>
        public int SetValueAsString(string pszValue, uint dwRadix, uint dwTimeout)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProperty3.SetValueAsString@draleLia.iDebugEngine.SymbolDebugProperty");

            try
            {
                // The write goes by full name with the static radix from the last GetPropertyInfo
                // value read, not with dwRadix; after a radix-16 read, the typed string is sent
                // with radix 16.
                int Result = iEngine.DebugProcess.SetSymbolInfo(iSymbolInfo.FullName, pszValue, radix);
                // Success returns S_OK; a failing code is passed to DebugOutputStringEvent with
                // the engine and S_FALSE follows, while an exception returns E_INVALIDARG instead.
                if (Utils.Succeed(Result))
                {
                    return Constants.S_OK;
                }

                // output error message.
                DebugOutputStringEvent.Send(iEngine, Result);
            }
            catch (System.Exception Ex)
            {
                Utils.Instance.Logger.LogException(Ex);
                return E_INVALIDARG;
            }

            return Constants.S_FALSE;
        }

        /// <summary>
        /// Don't implement
        /// </summary>
        public int SetValueAsStringWithError(string pszValue, uint dwRadix, uint dwTimeout, out string errorString)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.SetValueAsStringWithError@draleLia.iDebugEngine.SymbolDebugProperty");

            errorString = null;
            return Constants.E_NOTIMPL;
        }
    }
}
