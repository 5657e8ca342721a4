/*
 * Presents a raw memory address as a debugger property. The address comes either from a function's
 * start line or from a number the user typed. The property holds only that address, the text it
 * came from and the engine; GetPropertyInfo shows the text as both name and value, and
 * GetMemoryContext turns the address into a CodeContext. Most other IDebugProperty3 members log a
 * trace and return E_NOTIMPL, with any out parameters set to null or zero.
 */
#define DEBUGGER
using System;
using WeldeLia;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using System.Runtime.InteropServices;

namespace draleLia.iDebugEngine
{
    // This interface is used by the debugger to display information about variables.
    // This object will be created by a call to IDebugExpression2.EvaluateSync.
    public class MemoryDebugProperty : IDebugProperty3
    {
        /// <summary>
        /// Used only to build the CodeContext returned by GetMemoryContext.
        /// </summary>
        private readonly Engine iEngine;
        /// <summary>
        /// Signed 32-bit address as Expression produces it; hex input above 0x7FFFFFFF arrives here
        /// as a negative value.
        /// </summary>
        readonly int Address;
        /// <summary>
        /// The text the user evaluated, shown as both name and value.
        /// </summary>
        readonly string Name;
  
        public MemoryDebugProperty(int Address, string Name,Engine iEngine)
        {
            this.iEngine = iEngine;
            this.Address = Address;
            this.Name = Name;
        }

        #region IDebugProperty3 Members

        /// <summary>
        /// Object IDs are not supported; both ID members only log and return E_NOTIMPL.
        /// </summary>
        public int CreateObjectID()
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.CreateObjectID@draleLia.iDebugEngine.MemoryDebugProperty");

            return Win32.E_NOTIMPL;
        }

        public int DestroyObjectID()
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.DestroyObjectID@draleLia.iDebugEngine.MemoryDebugProperty");

            return Win32.E_NOTIMPL;
        }

        /// <summary>
        /// No children are offered, so ppEnum is null and there is nothing to enumerate.
        /// </summary>
        public int EnumChildren(
            enum_DEBUGPROP_INFO_FLAGS dwFields,
            uint dwRadix,
            ref Guid guidFilter /* must be GUID_NULL */,
            enum_DBG_ATTRIB_FLAGS dwAttribFilter,
            string pszNameFilter,
            uint dwTimeout,
            out IEnumDebugPropertyInfo2 ppEnum)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.EnumChildren@draleLia.iDebugEngine.MemoryDebugProperty");
            ppEnum = null;

            return Win32.E_NOTIMPL;
        }

        /// <summary>
        /// No custom viewers exist; the count is 0 along with E_NOTIMPL.
        /// </summary>
        public int GetCustomViewerCount(out uint pcelt)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetCustomViewerCount@draleLia.iDebugEngine.MemoryDebugProperty");
            pcelt = 0;

            return Win32.E_NOTIMPL;
        }

        public int GetCustomViewerList(
            uint celtSkip,
            uint celtRequested,
            DEBUG_CUSTOM_VIEWER[] rgViewers,
            out uint pceltFetched)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetCustomViewerList@draleLia.iDebugEngine.MemoryDebugProperty");

            pceltFetched = 0;

            return Win32.E_NOTIMPL;
        }

        /// <summary>
        /// No derived-most property exists beyond this one; ppDerivedMost is null.
        /// </summary>
        public int GetDerivedMostProperty(out IDebugProperty2 ppDerivedMost)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetDerivedMostProperty@draleLia.iDebugEngine.MemoryDebugProperty");

            ppDerivedMost = null;

            return Win32.E_NOTIMPL;
        }

        /// <summary>
        /// Extended info is not supplied; pExtendedInfo is null whatever GUID is requested.
        /// </summary>
        public int GetExtendedInfo(ref Guid guidExtendedInfo, out object pExtendedInfo)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetExtendedInfo@draleLia.iDebugEngine.MemoryDebugProperty");

            pExtendedInfo = null;

            return Win32.E_NOTIMPL;
        }

        /// <summary>
        /// The property does not supply a memory bytes object itself; callers get E_NOTIMPL and
        /// null.
        /// </summary>
        public int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetMemoryBytes@draleLia.iDebugEngine.MemoryDebugProperty");

            ppMemoryBytes = null;

            return Win32.E_NOTIMPL;
        }

        public int GetMemoryContext(out IDebugMemoryContext2 ppMemory)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProperty3.GetMemoryContext@draleLia.iDebugEngine.MemoryDebugProperty");

            // Each call creates a new CodeContext from the stored address and engine.
            ppMemory = new CodeContext(Address,iEngine);

            return Win32.S_OK;
        }

        /// <summary>
        /// No parent property is tracked, so ppParent is null.
        /// </summary>
        public int GetParent(out IDebugProperty2 ppParent)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetParent@draleLia.iDebugEngine.MemoryDebugProperty");

            ppParent = null;

            return Win32.E_NOTIMPL;
        }

        public int GetPropertyInfo(
            enum_DEBUGPROP_INFO_FLAGS dwFields,
            uint dwRadix,
            uint dwTimeout,
            IDebugReference2[] rgpArgs,
            uint dwArgCount,
            DEBUG_PROPERTY_INFO[] pPropertyInfo)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugProperty3.GetPropertyInfo@draleLia.iDebugEngine.MemoryDebugProperty");
            try
            {
                // A field is filled only when requested, and each filled field is marked in
                // dwFields so the caller knows which ones hold data.
                if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_NAME) != 0)
                {
                    pPropertyInfo[0].bstrName = Name;

                    pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_NAME;
                }

                if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_VALUE) != 0)
                {
                    // The value is the evaluated text itself, not the memory contents: evaluating
                    // "0x1F" shows 0x1F as both name and value.
                    pPropertyInfo[0].bstrValue = Name;
                    pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_VALUE;
                }
                if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_TYPE) != 0)
                {
                    // The type is reported as BYTE whatever the address points at.
                    pPropertyInfo[0].bstrType = "BYTE";
                    pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_TYPE;
                }

                if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_ATTRIB) != 0)
                {
                    // Only the raw-string attribute is set, so no expandable or read-only flag is
                    // reported.
                    pPropertyInfo[0].dwAttrib = enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_RAW_STRING;
                    pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_ATTRIB;
                }

                if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_PROP) != 0)
                {
                    // Points back to this object for further queries.
                    pPropertyInfo[0].pProperty = this;
                    pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DBGPROP_INFO_PROP;
                }
                
                return Win32.S_OK;
            }
            catch (Exception exception)
            {
                Utils.Instance.Logger.LogException(exception);
            }
            // Reached when pPropertyInfo is null or empty and the access to its first element
            // throws.
            return VSConstants.S_FALSE;
        }

        public int GetReference(out IDebugReference2 ppReference)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetReference@draleLia.iDebugEngine.MemoryDebugProperty");

            ppReference = null;

            return Win32.E_NOTIMPL;
        }

        /// <summary>
        /// No size is reported; pdwSize is 0.
        /// </summary>
        public int GetSize(out uint pdwSize)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetSize@draleLia.iDebugEngine.MemoryDebugProperty");

            pdwSize = 0;

            return Win32.E_NOTIMPL;
        }

        /// <summary>
        /// String access is not offered; both the length and the characters come back as 0.
        /// </summary>
        public int GetStringCharLength(out uint pLen)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetStringCharLength@draleLia.iDebugEngine.MemoryDebugProperty");

            pLen = 0;

            return Win32.E_NOTIMPL;
        }

        public int GetStringChars(uint buflen, ushort[] rgString, out uint pceltFetched)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.GetStringChars@draleLia.iDebugEngine.MemoryDebugProperty");

            pceltFetched = 0;

            return Win32.E_NOTIMPL;
        }

        public int SetValueAsReference(IDebugReference2[] rgpArgs, uint dwArgCount, IDebugReference2 pValue, uint dwTimeout)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.SetValueAsReference@draleLia.iDebugEngine.MemoryDebugProperty");

            return Win32.E_NOTIMPL;
        }

        /// <summary>
        /// Values cannot be changed through this property; every SetValue member returns E_NOTIMPL.
        /// </summary>
        public int SetValueAsString(string pszValue, uint dwRadix, uint dwTimeout)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.SetValueAsString@draleLia.iDebugEngine.MemoryDebugProperty");

            return Win32.E_NOTIMPL;
        }

        /// <summary>
        /// The error string is null, not an empty message.
        /// </summary>
        public int SetValueAsStringWithError(string pszValue, uint dwRadix, uint dwTimeout, out string errorString)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugProperty3.SetValueAsStringWithError@draleLia.iDebugEngine.MemoryDebugProperty");

            errorString = null;

            return Win32.E_NOTIMPL;
        }
        #endregion
    }
}
