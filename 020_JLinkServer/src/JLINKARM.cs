/*
 * Declares the native entry points of the J-Link driver as static extern methods, each named after
 * its export without the JLINKARM_ prefix and all using the cdecl convention. Managed arguments
 * (strings, arrays, delegates, the ARM_REG enum) are marshalled on every call, and the two log
 * delegate types let the driver call back into managed code through OpenEx. The class keeps no
 * state of its own and enforces no order of calls, so opening, selecting the probe and interface,
 * and connecting are left to its callers.
 */
using System;
using System.Runtime.InteropServices;

namespace JLinkServer
{
    /// <summary>
    /// The SEGGER J-Link driver, JLinkARM.dll, bound by P/Invoke. The signatures are those of
    /// JLINKDYNAMIC's delegates, which load the same exports by hand. Under Mono on Linux,
    /// JLinkServer.dll.config maps JLinkARM.dll to libjlinkarm.so.
    /// </summary>
    public class JLINKARM
    {
        /// <summary>
        /// Every DllImport below names this constant, so changing it rebinds all the exports at
        /// once.
        /// </summary>
        private const string DLL = "JLinkARM.dll";

        /// <summary>
        /// The callback is marked cdecl so the function pointer made from it matches the convention
        /// the driver uses to call it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void Log(sbyte[] message);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void Log2(string message);

        /// <summary>
        /// Cortex-M register numbers. CONTROL reads CONTROL, FAULTMASK, BASEPRI and PRIMASK packed
        /// into one word, CONTROL in the top byte.
        /// </summary>
        public enum ARM_REG
        {
            /// <summary>
            /// Members are numbered from 0 in declaration order: R15 is 15, XPSR 16, MSP 17, PSP
            /// 18, PRIMASK 19 and CONTROL 22. ReadReg and WriteReg pass these numbers to the
            /// driver, so inserting or reordering a member shifts every later register index.
            /// </summary>
            R0, R1, R2, R3, R4, R5, R6, R7, R8, R9, R10, R11, R12, R13, R14, R15,
            XPSR, MSP, PSP, PRIMASK, BASEPRI, FAULTMASK, CONTROL
        }

        /// <summary>Probe pin state as GetHWStatus fills it (8 bytes).</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct HW_STATUS
        {
            /// <summary>
            /// Pack = 1 keeps the fields byte-adjacent: 2 bytes of VTarget plus six one-byte pin
            /// fields give the 8 bytes the driver fills.
            /// </summary>
            public UInt16 VTarget;
            public byte tck;
            public byte tdi;
            public byte tdo;
            public byte tms;
            public byte tres;
            public byte trst;
        }

        [DllImport(DLL, EntryPoint = "JLINKARM_TIF_Select", CallingConvention = CallingConvention.Cdecl)]
        public static extern int TIF_Select(int Interface);
        [DllImport(DLL, EntryPoint = "JLINKARM_Close", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Close();
        [DllImport(DLL, EntryPoint = "JLINKARM_Connect", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Connect();
        [DllImport(DLL, EntryPoint = "JLINKARM_GoEx", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GoEx(uint MaxEmulInsts, uint Flags);
        [DllImport(DLL, EntryPoint = "JLINKARM_Halt", CallingConvention = CallingConvention.Cdecl)]
        public static extern char Halt();
        [DllImport(DLL, EntryPoint = "JLINKARM_IsHalted", CallingConvention = CallingConvention.Cdecl)]
        public static extern char IsHalted();
        [DllImport(DLL, EntryPoint = "JLINKARM_IsOpen", CallingConvention = CallingConvention.Cdecl)]
        public static extern sbyte IsOpen();
        /// <summary>
        /// Both delegates become native function pointers that stay valid only while the delegate
        /// objects are alive, so the caller must keep references to them for as long as the driver
        /// may log.
        /// </summary>
        [DllImport(DLL, EntryPoint = "JLINKARM_OpenEx", CallingConvention = CallingConvention.Cdecl)]
        public static extern int OpenEx(Log log, Log error);
        /// <summary>
        /// pConnectInfos is a raw pointer, so the caller allocates room for MaxInfos entries, reads
        /// them back itself and frees the memory.
        /// </summary>
        [DllImport(DLL, EntryPoint = "JLINKARM_EMU_GetList", CallingConvention = CallingConvention.Cdecl)]
        public static extern int EMU_GetList(int HostIFs, IntPtr pConnectInfos, int MaxInfos);
        [DllImport(DLL, EntryPoint = "JLINKARM_EMU_SelectByUSBSN", CallingConvention = CallingConvention.Cdecl)]
        public static extern int EMU_SelectByUSBSN(uint SerialNo);
        [DllImport(DLL, EntryPoint = "JLINKARM_SelectIP", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SelectIP(string Host, int Port);
        [DllImport(DLL, EntryPoint = "JLINKARM_SelectUSB", CallingConvention = CallingConvention.Cdecl)]
        public static extern char SelectUSB(int Port);
        /// <summary>
        /// [In, Out] copies the text the driver writes back into acOut after the call, and
        /// BufferSize tells the driver how much room acOut has.
        /// </summary>
        [DllImport(DLL, EntryPoint = "JLINKARM_ExecCommand", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ExecCommand(string acIn, [In, Out] char[] acOut, int BufferSize);
        [DllImport(DLL, EntryPoint = "JLINKARM_Reset", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Reset();
        /// <summary>
        /// The driver writes into unmanaged memory at pData, which must hold at least NumBytes; the
        /// caller copies the bytes out.
        /// </summary>
        [DllImport(DLL, EntryPoint = "JLINKARM_ReadMem", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReadMem(uint Addr, uint NumBytes, IntPtr pData);
        /// <summary>
        /// The byte array is marshalled into the call, so Count must not exceed Data.Length.
        /// </summary>
        [DllImport(DLL, EntryPoint = "JLINKARM_WriteMem", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WriteMem(uint Addr, uint Count, byte[] Data);
        [DllImport(DLL, EntryPoint = "JLINKARM_BeginDownload", CallingConvention = CallingConvention.Cdecl)]
        public static extern void BeginDownload(UInt32 Flags);
        [DllImport(DLL, EntryPoint = "JLINKARM_ClrError", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ClrError();
        [DllImport(DLL, EntryPoint = "JLINKARM_EndDownload", CallingConvention = CallingConvention.Cdecl)]
        public static extern int EndDownload();
        [DllImport(DLL, EntryPoint = "JLINKARM_SetLogFile", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetLogFile(string FileName);
        [DllImport(DLL, EntryPoint = "JLINKARM_SetSpeed", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetSpeed(uint Speed);
        [DllImport(DLL, EntryPoint = "JLINKARM_ClrBPEx", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ClrBPEx(int BPHandle);
        [DllImport(DLL, EntryPoint = "JLINKARM_EnableSoftBPs", CallingConvention = CallingConvention.Cdecl)]
        public static extern void EnableSoftBPs(char Enable);
        /// <summary>
        /// The enum is passed as its underlying int, so the register number is the member's
        /// position in ARM_REG.
        /// </summary>
        [DllImport(DLL, EntryPoint = "JLINKARM_ReadReg", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 ReadReg(ARM_REG RegIndex);
        [DllImport(DLL, EntryPoint = "JLINKARM_SetBPEx", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetBPEx(uint Addr, uint TypeFlags);
        [DllImport(DLL, EntryPoint = "JLINKARM_Step", CallingConvention = CallingConvention.Cdecl)]
        public static extern char Step();
        /// <summary>
        /// Uses the same ARM_REG numbering as ReadReg, so a register value read can be written back
        /// with the same member.
        /// </summary>
        [DllImport(DLL, EntryPoint = "JLINKARM_WriteReg", CallingConvention = CallingConvention.Cdecl)]
        public static extern char WriteReg(ARM_REG RegIndex, uint Data);
    }
}
