/*
 * Serves the debugger's raw memory reads and writes for the engine's debuggee by turning a memory
 * context into a numeric address and passing the request to iEngine.DebugProcess. Reads get the
 * process's answer as separate chunks keyed by address and place each chunk at its offset in the
 * caller's buffer. A failed call logs the process's message text and returns an error HRESULT
 * instead of throwing.
 */
#define DEBUGGER
using System;
using System.Collections.Generic;
using WeldeLia;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace draleLia.iDebugEngine
{
    public class DebugMemoryBytes : IDebugMemoryBytes2
    {
        /// <summary>
        /// Shared engine whose DebugProcess performs the actual reads and writes.
        /// </summary>
        private readonly Engine iEngine;
        #region IDebugMemoryBytes2 Members

        public DebugMemoryBytes(Engine iEngine)
        {
            this.iEngine = iEngine;
        }


        public int GetSize(out ulong pqwSize)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugMemoryBytes2.GetSize@draleLia.iDebugEngine.DebugMemoryBytes");
            // Reports the largest possible size, so no address is out of range at this level;
            // ReadAt and WriteAt leave range checks to DebugProcess.
            pqwSize = ulong.MaxValue;
            return Win32.S_OK;
        }

        public int ReadAt(IDebugMemoryContext2 pStartContext,
            uint dwCount, 
            byte[] rgbMemory, 
            out uint pdwRead, 
            ref uint pdwUnreadable)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugMemoryBytes2.GetSize@draleLia.iDebugEngine.ReadAt");

            pdwRead = 0;

            try
            {
                CONTEXT_INFO[] pInfo = new CONTEXT_INFO[1];
                pStartContext.GetInfo(enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS, pInfo);

                // The context gives its address as a hex string, parsed here as 32-bit, so a wider
                // address makes Convert throw, which the catch below turns into E_INVALIDARG.
                uint Address = Convert.ToUInt32(pInfo[0].bstrAddress, 16);

                Dictionary<uint,byte[]> memoryArray = null;
                int result = iEngine.DebugProcess.ReadMemory(Address, (int)dwCount,out memoryArray);
                if (Utils.Succeed(result))
                {
                    foreach (uint entryAddress in memoryArray.Keys)
                    {
                        // Each chunk lands at its distance from the start address: for Address
                        // 0x1000, a chunk at 0x1010 of 8 bytes fills rgbMemory[16..23] and adds 8
                        // to pdwRead.
                        memoryArray[entryAddress].CopyTo(rgbMemory, entryAddress - Address);
                        pdwRead += (uint)memoryArray[entryAddress].Length;
                    }
                    // Bytes that no chunk covers are counted as unreadable.
                    pdwUnreadable = dwCount - pdwRead;
                    return Win32.S_OK;
                }

                String Message = "";
                iEngine.DebugProcess.GetMessageInfo(result, out Message);
                Utils.Instance.Logger.LogError(Message, false);
            }
            catch (Exception exception)
            {
                Utils.Instance.Logger.LogException(exception);
            }
            return VSConstants.E_INVALIDARG;
        }

        public int WriteAt(IDebugMemoryContext2 pStartContext,
            uint dwCount,
            byte[] rgbMemory)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugMemoryBytes2.WriteAt@draleLia.iDebugEngine.DebugMemoryBytes");
            try
            {
                CONTEXT_INFO[] pInfo = new CONTEXT_INFO[1];
                pStartContext.GetInfo(enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS, pInfo);

                uint Address = Convert.ToUInt32(pInfo[0].bstrAddress, 16);
                int result = iEngine.DebugProcess.WriteMemory(Address, rgbMemory);
                if (Utils.Succeed(result))
                {
                    return Win32.S_OK;
                }
                String Message = "";
                iEngine.DebugProcess.GetMessageInfo(result, out Message);
                Utils.Instance.Logger.LogError(Message, false);
                // The engine's buffer cache is dropped only after a failed write; a successful
                // write returns before this line and leaves the cache as it is.
                iEngine.mBufferCache = null;
            }
            catch (Exception exception)
            {
                Utils.Instance.Logger.LogException(exception);
            }
            return VSConstants.S_FALSE;
        }

        #endregion
    }
}
