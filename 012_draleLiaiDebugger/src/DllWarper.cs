/****************************************************************************
 * This module is used to provide a manage inferface of the ESVM.dll
 * 
 * *************************************************************************/

using System;
using System.Runtime.InteropServices;
using System.Reflection;
using JLinkServer;

namespace draleLia.iDebugger
{
    /// <summary>
    /// Static bindings to ESVM.dll that the runtime resolves on the first call of each method,
    /// using the normal Windows DLL search order. A missing DLL or entry point surfaces as
    /// DllNotFoundException or EntryPointNotFoundException at that call, not as a return code.
    /// </summary>
    public class DeviceDLL
    {
        /// <summary>
        /// Must be a compile-time constant because every DllImport attribute in this class names
        /// it. ESVMDYNAMIC keeps its own copy with the same text.
        /// </summary>
        public const String ESVMDLL = "ESVM.dll";

        /********************************************************************
         * This function is used to load a hex file to the locater device - Simulator
         ********************************************************************/
        [DllImport(ESVMDLL, CallingConvention = CallingConvention.StdCall, EntryPoint = "LoadHex")]
        public static extern sbyte ESVMLoadHex(IntPtr pData, uint length);

        /********************************************************************
        * This function is used to clear all breakpoints.
        * *****************************************************************/
        [DllImport(ESVMDLL, CallingConvention = CallingConvention.StdCall, EntryPoint = "ClearAllBreakpoints")]
        public static extern sbyte ESVMClearAllBreakpoints();

        /********************************************************************
        * This function is used to set a break point at some address.
        * *****************************************************************/
        [DllImport(ESVMDLL, CallingConvention = CallingConvention.StdCall, EntryPoint = "SetBreakpoint")]
        public static extern sbyte ESVMSetBreakpoint(uint addr);

        /********************************************************************
        * This function is used to delete a break point at some address.
        * *****************************************************************/
        [DllImport(ESVMDLL, CallingConvention = CallingConvention.StdCall, EntryPoint = "DeleteBreakpoint")]
        public static extern sbyte ESVMDeleteBreakpoint(uint addr);

        /********************************************************************
        * This function is used to set the _MAIN_ label address of the project
        * *****************************************************************/
        [DllImport(ESVMDLL, CallingConvention = CallingConvention.StdCall, EntryPoint = "SetMainAddresss")]
        public static extern sbyte ESVMSetMainAddresss(uint addr);

        /********************************************************************
         * This function is used to get function call's return value.
         ******************************************************************/
        [DllImport(ESVMDLL, CallingConvention = CallingConvention.StdCall, EntryPoint = "GetStackValue")]
        public static extern IntPtr ESVMGetStackValue();
        /********************************************************************
         * This function is used to get function call's labels
         ******************************************************************/
        [DllImport(ESVMDLL, CallingConvention = CallingConvention.StdCall, EntryPoint = "GetStackLabel")]
        public static extern sbyte ESVMGetStackLabel();

        /********************************************************************
         * This function is used for getting memory context from address start_ram_addr.
         * total get the number of amount bytes.
         ******************************************************************/
        [DllImport(ESVMDLL, CallingConvention = CallingConvention.StdCall, EntryPoint = "ReadMemory")]
        public static extern IntPtr ESVMReadMemory(uint start_ram_addr, uint amount);

        /*********************************************************************
         * This function is used to write a context to the specified memory address
         * *******************************************************************/
        [DllImport(ESVMDLL, CallingConvention = CallingConvention.StdCall, EntryPoint = "WriteMemory")]
        public static extern sbyte ESVMWriteMemory(uint start_ram_addr, IntPtr data_ptr, uint amount);

        /*********************************************************************
         * This function is used to step in assemble level
         * *******************************************************************/
        [DllImport(ESVMDLL, CallingConvention = CallingConvention.StdCall, EntryPoint = "AsmStepIn")]
        public static extern sbyte ESVMAsmStepIn();

        /*********************************************************************
         * This function is used to step over at assemble level
         * *******************************************************************/
        [DllImport(ESVMDLL, CallingConvention = CallingConvention.StdCall, EntryPoint = "AsmStepOver")]
        public static extern sbyte ESVMAsmStepOver();

        /*********************************************************************
         * This function is used to step in C level
         * *******************************************************************/
        [DllImport(ESVMDLL, CallingConvention = CallingConvention.StdCall, EntryPoint = "CStepIn")]
        public static extern sbyte ESVMCStepIn(uint pc_begin, uint pc_end);

        /*********************************************************************
         * This function is used to step over at C level
         * *******************************************************************/
        [DllImport(ESVMDLL, CallingConvention = CallingConvention.StdCall, EntryPoint = "CStepOver")]
        public static extern sbyte ESVMCStepOver(uint pc_begin, uint pc_end);

        /*********************************************************************
         * This function is used to step out at C level
         * *******************************************************************/
        [DllImport(ESVMDLL, CallingConvention = CallingConvention.StdCall, EntryPoint = "CStepOut")]
        public static extern sbyte ESVMCStepOut();

        /*********************************************************************
         * This function is used for running CPU
         * ******************************************************************/
        [DllImport(ESVMDLL, CallingConvention = CallingConvention.StdCall, EntryPoint = "Run")]
        public static extern sbyte ESVMRun();

        /*********************************************************************
         * This function is for stopping CPU
         * ******************************************************************/
        [DllImport(ESVMDLL, CallingConvention = CallingConvention.StdCall, EntryPoint = "Stop")]
        public static extern sbyte ESVMStop();

        /*********************************************************************
         * This function is for resetting CPU
         * ******************************************************************/
        [DllImport(ESVMDLL, CallingConvention = CallingConvention.StdCall, EntryPoint = "Reset")]
        public static extern sbyte ESVMReset();

        /*********************************************************************
         * This function is for setting the callback function
         * ******************************************************************/
        [DllImport(ESVMDLL, CallingConvention = CallingConvention.StdCall, EntryPoint = "SetCallBack")]
        public static extern sbyte ESVMSetCallBack(CallBackDelegate callback);

        /// <summary>
        /// Three uint arguments are passed by value under stdcall. The SetChipInfo delegate in
        /// ESVMDYNAMIC mirrors this signature.
        /// </summary>
        [DllImport(ESVMDLL, CallingConvention = CallingConvention.StdCall, EntryPoint = "SetChipInfo")]
        public static extern sbyte ESVMSetChipInfo(uint type, uint romsize, uint ramsize);

        /// <summary>
        /// Takes no arguments and returns the native sbyte status unchanged.
        /// </summary>
        [DllImport(ESVMDLL, CallingConvention = CallingConvention.StdCall, EntryPoint = "CloseDevice")]
        public static extern sbyte ESVMCloseDevice();

        public delegate void CallBack();
        /// <summary>
        /// The DLL receives a function pointer made from this delegate. The managed delegate
        /// instance must stay referenced for as long as the DLL may call it, or the garbage
        /// collector can reclaim it. With no UnmanagedFunctionPointer attribute, it uses the
        /// platform default calling convention, which is stdcall on 32-bit Windows.
        /// </summary>
        public delegate void CallBackDelegate(uint PC, uint LastPC, uint AReg);
    }

    /// <summary>
    /// Binds the same ESVM.dll exports as DeviceDLL, but at run time. Each wrapper loads the DLL
    /// from the executing assembly's folder, looks up one export by name, turns it into a private
    /// delegate and calls it. Failures come back as return codes instead of exceptions: 40 when the
    /// DLL cannot be loaded, and 41 when the export is missing. In the second case the library
    /// handle is freed and cleared first.
    /// </summary>
    public class ESVMDYNAMIC
    {
        /// <summary>
        /// Holds only a file name. LoadModule joins it to the assembly folder so that LoadLibrary
        /// gets a full path.
        /// </summary>
        public const String ESVMDLL = "ESVM.dll";
        /// <summary>
        /// A handle shared by all wrappers, where 0 means not loaded. Every wrapper overwrites it
        /// through LoadModule, and a wrapper resets it to 0 after FreeLibrary.
        /// </summary>
        public static Int32 DEVICEMODULE = 0;
        /// <summary>
        /// LoadLibrary receives the full path built in LoadModule and returns 0 on failure, which
        /// is the value LoadModule tests.
        /// </summary>
        [DllImport("kernel32")]
        public extern static Int32 LoadLibrary(string funcname);//装载动态库函数API
        /// <summary>
        /// Returns 0 when the module has no export of that name, and GetFunctionAddress relies on
        /// that.
        /// </summary>
        [DllImport("kernel32")]
        public extern static Int32 GetProcAddress(Int32 handle, string funcname);//装载函数地址函数API
        /// <summary>
        /// Lowers the module's reference count. The wrappers call it only on the missing-export
        /// path.
        /// </summary>
        [DllImport("kernel32")]
        public extern static Int32 FreeLibrary(Int32 handle);//释放动态库API

        /// <summary>
        /// Builds the path from the directory of the executing assembly plus ESVMDLL and stores the
        /// resulting handle in DEVICEMODULE, replacing whatever was there.
        /// </summary>
        public static Int32 LoadModule()
        {
            String PATH = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            PATH = System.IO.Path.Combine(PATH, ESVMDLL);

            DEVICEMODULE = LoadLibrary(PATH);

            // Returns -1 on failure and 0 on success, but the wrappers ignore this value and test
            // DEVICEMODULE instead.
            if (DEVICEMODULE == 0)
            {
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// Returns null when the export is missing; otherwise it wraps the raw address in a
        /// delegate of type t.
        /// </summary>
        public static Delegate GetFunctionAddress(Int32 dllModule, string functionName, Type t)
        {
            Int32 addr = GetProcAddress(dllModule, functionName);
            if (addr == 0)
            {
                return null;
            }
            else
            {
                // t must be a delegate type. The caller's as-cast then yields the typed delegate,
                // which carries the stdcall convention from its UnmanagedFunctionPointer
                // attribute.
                return Marshal.GetDelegateForFunctionPointer(new IntPtr(addr), t);
            }

        }
        /// <summary>
        /// Forwards a data pointer and its length to the LoadHex export and returns the export's
        /// sbyte status. It returns 41 if the export is missing and 40 if the DLL did not load.
        /// </summary>
        public static sbyte ESVMLoadHex(IntPtr pData, uint length)
        {
            // Every wrapper begins this way, so LoadModule runs on each call. Windows
            // reference-counts modules, so loading an already loaded DLL returns the same handle
            // and raises its count by one.
            LoadModule();
            if (DEVICEMODULE != 0)
            {
                LoadHex ESVM = GetFunctionAddress(DEVICEMODULE, "LoadHex", typeof(LoadHex)) as LoadHex;

                // Missing export: the wrapper logs it, unloads the library and clears the handle
                // so the next call starts from a fresh load, then returns 41.
                if (ESVM == null)
                {
                    Logger.LogError(Constants.E_DYNAMICLOADFUNCTION, "LoadHex", -1);
                    FreeLibrary(DEVICEMODULE);
                    DEVICEMODULE = 0;
                    return Constants.E_DYNAMICLOADFUNCTION;
                }
                // pData and length are passed through unchanged, and the status comes straight
                // from the DLL.
                return ESVM(pData, length);
            }
            // Reached when LoadModule left the handle at 0, and returns 40.
            return Constants.E_DYNAMICLOADNULLOBJECT;
        }
        /// <summary>
        /// Takes no arguments and follows the same load, look-up and call sequence, returning the
        /// export's status or 41 or 40.
        /// </summary>
        public static sbyte ESVMClearAllBreakpoints()
        {
            LoadModule();
            if (DEVICEMODULE != 0)
            {
                ClearAllBreakpoints ESVM = GetFunctionAddress(DEVICEMODULE, "ClearAllBreakpoints", typeof(ClearAllBreakpoints)) as ClearAllBreakpoints;
                if (ESVM == null)
                {
                    Logger.LogError(Constants.E_DYNAMICLOADFUNCTION, "ClearAllBreakpoints", -1);
                    FreeLibrary(DEVICEMODULE);
                    DEVICEMODULE = 0;
                    return Constants.E_DYNAMICLOADFUNCTION;
                }
                return ESVM();
            }
            return Constants.E_DYNAMICLOADNULLOBJECT;
        }
        /// <summary>
        /// addr is forwarded unchanged. The result is the export's own status, or 41 or 40 on a
        /// lookup or load failure.
        /// </summary>
        public static sbyte ESVMSetBreakpoint(uint addr)
        {
            LoadModule();
            if (DEVICEMODULE != 0)
            {
                SetBreakpoint ESVM = GetFunctionAddress(DEVICEMODULE, "SetBreakpoint", typeof(SetBreakpoint)) as SetBreakpoint;
                if (ESVM == null)
                {
                    Logger.LogError(Constants.E_DYNAMICLOADFUNCTION, "SetBreakpoint", -1);
                    FreeLibrary(DEVICEMODULE);
                    DEVICEMODULE = 0;
                    return Constants.E_DYNAMICLOADFUNCTION;
                }
                return ESVM(addr);
            }
            return Constants.E_DYNAMICLOADNULLOBJECT;
        }
        /// <summary>
        /// Mirrors ESVMSetBreakpoint with the DeleteBreakpoint export. Both take one uint, so the
        /// name string and the delegate type must be changed together.
        /// </summary>
        public static sbyte ESVMDeleteBreakpoint(uint addr)
        {
            LoadModule();
            if (DEVICEMODULE != 0)
            {
                DeleteBreakpoint ESVM = GetFunctionAddress(DEVICEMODULE, "DeleteBreakpoint", typeof(DeleteBreakpoint)) as DeleteBreakpoint;
                if (ESVM == null)
                {
                    Logger.LogError(Constants.E_DYNAMICLOADFUNCTION, "DeleteBreakpoint", -1);
                    FreeLibrary(DEVICEMODULE);
                    DEVICEMODULE = 0;
                    return Constants.E_DYNAMICLOADFUNCTION;
                }
                return ESVM(addr);
            }
            return Constants.E_DYNAMICLOADNULLOBJECT;
        }
        /// <summary>
        /// The export name keeps the triple s. GetProcAddress matches names exactly, so both the
        /// string and the delegate name must stay spelled this way.
        /// </summary>
        public static sbyte ESVMSetMainAddresss(uint addr)
        {
            LoadModule();
            if (DEVICEMODULE != 0)
            {
                SetMainAddresss ESVM = GetFunctionAddress(DEVICEMODULE, "SetMainAddresss", typeof(SetMainAddresss)) as SetMainAddresss;
                if (ESVM == null)
                {
                    Logger.LogError(Constants.E_DYNAMICLOADFUNCTION, "SetMainAddresss", -1);
                    FreeLibrary(DEVICEMODULE);
                    DEVICEMODULE = 0;
                    return Constants.E_DYNAMICLOADFUNCTION;
                }
                return ESVM(addr);
            }
            return Constants.E_DYNAMICLOADNULLOBJECT;
        }
        /// <summary>
        /// Returns the native pointer from the DLL. On failure the error code is returned as a
        /// pointer value instead (IntPtr 41 or 40), so the result is a real pointer only when both
        /// the load and the lookup succeeded.
        /// </summary>
        public static IntPtr ESVMGetStackValue()
        {
            LoadModule();
            if (DEVICEMODULE != 0)
            {
                GetStackValue ESVM = GetFunctionAddress(DEVICEMODULE, "GetStackValue", typeof(GetStackValue)) as GetStackValue;
                if (ESVM == null)
                {
                    Logger.LogError(Constants.E_DYNAMICLOADFUNCTION, "GetStackValue", -1);
                    FreeLibrary(DEVICEMODULE);
                    DEVICEMODULE = 0;
                    return (IntPtr)Constants.E_DYNAMICLOADFUNCTION;
                }
                return ESVM();
            }
            return (IntPtr)Constants.E_DYNAMICLOADNULLOBJECT;
        }
        /// <summary>
        /// Returns the pointer the export gives for amount bytes starting at start_ram_addr. The
        /// wrapper neither copies nor frees the memory behind it. Failures come back as IntPtr 41
        /// or 40, as in ESVMGetStackValue.
        /// </summary>
        public static IntPtr ESVMReadMemory(uint start_ram_addr, uint amount)
        {
            LoadModule();
            if (DEVICEMODULE != 0)
            {
                ReadMemory ESVM = GetFunctionAddress(DEVICEMODULE, "ReadMemory", typeof(ReadMemory)) as ReadMemory;
                if (ESVM == null)
                {
                    Logger.LogError(Constants.E_DYNAMICLOADFUNCTION, "ReadMemory", -1);
                    FreeLibrary(DEVICEMODULE);
                    DEVICEMODULE = 0;
                    return (IntPtr)Constants.E_DYNAMICLOADFUNCTION;
                }
                return ESVM(start_ram_addr, amount);
            }
            return (IntPtr)Constants.E_DYNAMICLOADNULLOBJECT;
        }
        /// <summary>
        /// data_ptr must point to at least amount readable bytes that stay valid until the call
        /// returns. All three arguments are forwarded unchanged.
        /// </summary>
        public static sbyte ESVMWriteMemory(uint start_ram_addr, IntPtr data_ptr, uint amount)
        {
            LoadModule();
            if (DEVICEMODULE != 0)
            {
                WriteMemory ESVM = GetFunctionAddress(DEVICEMODULE, "WriteMemory", typeof(WriteMemory)) as WriteMemory;
                if (ESVM == null)
                {
                    Logger.LogError(Constants.E_DYNAMICLOADFUNCTION, "WriteMemory", -1);
                    FreeLibrary(DEVICEMODULE);
                    DEVICEMODULE = 0;
                    return Constants.E_DYNAMICLOADFUNCTION;
                }
                return ESVM(start_ram_addr, data_ptr, amount);
            }
            return Constants.E_DYNAMICLOADNULLOBJECT;
        }
        /// <summary>
        /// Takes no arguments and returns the export's status, or 41 if the export is missing and
        /// 40 if the DLL did not load.
        /// </summary>
        public static sbyte ESVMAsmStepIn()
        {
            LoadModule();
            if (DEVICEMODULE != 0)
            {
                AsmStepIn ESVM = GetFunctionAddress(DEVICEMODULE, "AsmStepIn", typeof(AsmStepIn)) as AsmStepIn;

                if (ESVM == null)
                {
                    FreeLibrary(DEVICEMODULE);
                    DEVICEMODULE = 0;
                    return Constants.E_DYNAMICLOADFUNCTION;
                }
                return ESVM();
            }
            return Constants.E_DYNAMICLOADNULLOBJECT;
        }
        /// <summary>
        /// Same sequence with the AsmStepOver export and no arguments.
        /// </summary>
        public static sbyte ESVMAsmStepOver()
        {
            LoadModule();
            if (DEVICEMODULE != 0)
            {
                AsmStepOver ESVM = GetFunctionAddress(DEVICEMODULE, "AsmStepOver", typeof(AsmStepOver)) as AsmStepOver;
                if (ESVM == null)
                {
                    Logger.LogError(Constants.E_DYNAMICLOADFUNCTION, "AsmStepOver", -1);
                    FreeLibrary(DEVICEMODULE);
                    DEVICEMODULE = 0;
                    return Constants.E_DYNAMICLOADFUNCTION;
                }
                return ESVM();
            }
            return Constants.E_DYNAMICLOADNULLOBJECT;
        }
        /// <summary>
        /// pc_begin and pc_end are forwarded in that order. Both are uint, so the compiler would
        /// not catch a swap against the CStepIn delegate's parameter order.
        /// </summary>
        public static sbyte ESVMCStepIn(uint pc_begin, uint pc_end)
        {
            LoadModule();
            if (DEVICEMODULE != 0)
            {
                CStepIn ESVM = GetFunctionAddress(DEVICEMODULE, "CStepIn", typeof(CStepIn)) as CStepIn;
                if (ESVM == null)
                {
                    Logger.LogError(Constants.E_DYNAMICLOADFUNCTION, "CStepIn", -1);
                    FreeLibrary(DEVICEMODULE);
                    DEVICEMODULE = 0;
                    return Constants.E_DYNAMICLOADFUNCTION;
                }
                return ESVM(pc_begin, pc_end);
            }
            return Constants.E_DYNAMICLOADNULLOBJECT;
        }
        /// <summary>
        /// Has the same two-uint signature as ESVMCStepIn, so mixing up the export name string and
        /// the delegate type between the two would still compile.
        /// </summary>
        public static sbyte ESVMCStepOver(uint pc_begin, uint pc_end)
        {
            LoadModule();
            if (DEVICEMODULE != 0)
            {
                CStepOver ESVM = GetFunctionAddress(DEVICEMODULE, "CStepOver", typeof(CStepOver)) as CStepOver;
                if (ESVM == null)
                {
                    Logger.LogError(Constants.E_DYNAMICLOADFUNCTION, "CStepOver", -1);
                    FreeLibrary(DEVICEMODULE);
                    DEVICEMODULE = 0;
                    return Constants.E_DYNAMICLOADFUNCTION;
                }
                return ESVM(pc_begin, pc_end);
            }
            return Constants.E_DYNAMICLOADNULLOBJECT;
        }
        /// <summary>
        /// Takes no arguments, unlike the other two C-level steps, and returns the export's status.
        /// </summary>
        public static sbyte ESVMCStepOut()
        {
            LoadModule();
            if (DEVICEMODULE != 0)
            {
                CStepOut ESVM = GetFunctionAddress(DEVICEMODULE, "CStepOut", typeof(CStepOut)) as CStepOut;
                if (ESVM == null)
                {
                    Logger.LogError(Constants.E_DYNAMICLOADFUNCTION, "CStepOut", -1);
                    FreeLibrary(DEVICEMODULE);
                    DEVICEMODULE = 0;
                    return Constants.E_DYNAMICLOADFUNCTION;
                }
                return ESVM();
            }
            return Constants.E_DYNAMICLOADNULLOBJECT;
        }
        /// <summary>
        /// Takes no arguments. The sbyte comes straight from the Run export, or is 41 or 40 on a
        /// lookup or load failure.
        /// </summary>
        public static sbyte ESVMRun()
        {
            LoadModule();
            if (DEVICEMODULE != 0)
            {
                Run ESVM = GetFunctionAddress(DEVICEMODULE, "Run", typeof(Run)) as Run;
                if (ESVM == null)
                {
                    Logger.LogError(Constants.E_DYNAMICLOADFUNCTION, "Run", -1);
                    FreeLibrary(DEVICEMODULE);
                    DEVICEMODULE = 0;
                    return Constants.E_DYNAMICLOADFUNCTION;
                }
                return ESVM();
            }
            return Constants.E_DYNAMICLOADNULLOBJECT;
        }
        /// <summary>
        /// Same pattern for the Stop export.
        /// </summary>
        public static sbyte ESVMStop()
        {
            LoadModule();
            if (DEVICEMODULE != 0)
            {
                Stop ESVM = GetFunctionAddress(DEVICEMODULE, "Stop", typeof(Stop)) as Stop;
                if (ESVM == null)
                {
                    Logger.LogError(Constants.E_DYNAMICLOADFUNCTION, "Stop", -1);
                    FreeLibrary(DEVICEMODULE);
                    DEVICEMODULE = 0;
                    return Constants.E_DYNAMICLOADFUNCTION;
                }
                return ESVM();
            }
            return Constants.E_DYNAMICLOADNULLOBJECT;
        }
        /// <summary>
        /// Same pattern for the Reset export.
        /// </summary>
        public static sbyte ESVMReset()
        {
            LoadModule();
            if (DEVICEMODULE != 0)
            {
                Reset ESVM = GetFunctionAddress(DEVICEMODULE, "Reset", typeof(Reset)) as Reset;
                if (ESVM == null)
                {
                    Logger.LogError(Constants.E_DYNAMICLOADFUNCTION, "Reset", -1);
                    FreeLibrary(DEVICEMODULE);
                    DEVICEMODULE = 0;
                    return Constants.E_DYNAMICLOADFUNCTION;
                }
                return ESVM();
            }
            return Constants.E_DYNAMICLOADNULLOBJECT;
        }
        /// <summary>
        /// Only the sbyte status comes back through this signature.
        /// </summary>
        public static sbyte ESVMGetStackLabel()
        {
            LoadModule();
            if (DEVICEMODULE != 0)
            {
                GetStackLabel ESVM = GetFunctionAddress(DEVICEMODULE, "GetStackLabel", typeof(GetStackLabel)) as GetStackLabel;
                if (ESVM == null)
                {
                    Logger.LogError(Constants.E_DYNAMICLOADFUNCTION, "GetStackLabel", -1);
                    FreeLibrary(DEVICEMODULE);
                    DEVICEMODULE = 0;
                    return Constants.E_DYNAMICLOADFUNCTION;
                }
                return ESVM();
            }
            return Constants.E_DYNAMICLOADNULLOBJECT;
        }
        /// <summary>
        /// Uses DeviceDLL's delegate type, so both binding styles accept the same callback. The
        /// caller must keep the delegate instance referenced while the DLL may still call it.
        /// </summary>
        public static sbyte ESVMSetCallBack(DeviceDLL.CallBackDelegate callback)
        {
            LoadModule();
            if (DEVICEMODULE != 0)
            {
                SetCallBack ESVM = GetFunctionAddress(DEVICEMODULE, "SetCallBack", typeof(SetCallBack)) as SetCallBack;
                if (ESVM == null)
                {
                    Logger.LogError(Constants.E_DYNAMICLOADFUNCTION, "SetCallBack", -1);
                    FreeLibrary(DEVICEMODULE);
                    DEVICEMODULE = 0;
                    return Constants.E_DYNAMICLOADFUNCTION;
                }
                return ESVM(callback);
            }
            return Constants.E_DYNAMICLOADNULLOBJECT;
        }
        /// <summary>
        /// The three uints are forwarded in declaration order, matching both the static import and
        /// the private delegate below.
        /// </summary>
        public static sbyte ESVMSetChipInfo(uint type, uint romsize, uint ramsize)
        {
            LoadModule();
            if (DEVICEMODULE != 0)
            {
                SetChipInfo ESVM = GetFunctionAddress(DEVICEMODULE, "SetChipInfo", typeof(SetChipInfo)) as SetChipInfo;
                if (ESVM == null)
                {
                    Logger.LogError(Constants.E_DYNAMICLOADFUNCTION, "SetChipInfo", -1);
                    FreeLibrary(DEVICEMODULE);
                    DEVICEMODULE = 0;
                    return Constants.E_DYNAMICLOADFUNCTION;
                }
                return ESVM(type, romsize, ramsize);
            }
            return Constants.E_DYNAMICLOADNULLOBJECT;
        }
        /// <summary>
        /// Like the other wrappers, it loads the module first. After a successful call the handle
        /// stays in DEVICEMODULE.
        /// </summary>
        public static sbyte ESVMCloseDevice()
        {
            LoadModule();
            if (DEVICEMODULE != 0)
            {
                CloseDevice ESVM = GetFunctionAddress(DEVICEMODULE, "CloseDevice", typeof(CloseDevice)) as CloseDevice;
                if (ESVM == null)
                {
                    Logger.LogError(Constants.E_DYNAMICLOADFUNCTION, "CloseDevice", -1);
                    FreeLibrary(DEVICEMODULE);
                    DEVICEMODULE = 0;
                    return Constants.E_DYNAMICLOADFUNCTION;
                }
                return ESVM();
            }
            return Constants.E_DYNAMICLOADNULLOBJECT;
        }

        /// <summary>
        /// Private delegate types used only by the wrappers above. Each name equals the export it
        /// stands for, and its parameters and stdcall convention must match the native function
        /// exactly.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate sbyte AsmStepIn();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate sbyte AsmStepOver();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate sbyte CStepIn(uint pc_begin, uint pc_end);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate sbyte CStepOut();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate sbyte CStepOver(uint pc_begin, uint pc_end);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate sbyte ClearAllBreakpoints();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate sbyte CloseDevice();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate sbyte DeleteBreakpoint(uint addr);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate sbyte GetStackLabel();
        /// <summary>
        /// Declared to return IntPtr, so the native return value arrives as a raw pointer-sized
        /// value without marshaling.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate IntPtr GetStackValue();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate sbyte LoadHex(IntPtr pData, uint length);
        /// <summary>
        /// Also returns IntPtr. The wrapper hands the pointer on without reading the memory behind
        /// it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate IntPtr ReadMemory(uint start_ram_addr, uint amount);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate sbyte Reset();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate sbyte Run();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate sbyte SetBreakpoint(uint addr);
        /// <summary>
        /// The callback parameter is marshaled as a function pointer to the managed delegate.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate sbyte SetCallBack(DeviceDLL.CallBackDelegate callback);
        /// <summary>
        /// Same three arguments as the static SetChipInfo import: stdcall passes the wrong stack
        /// size if the counts differ.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate sbyte SetChipInfo(uint type, uint romsize, uint ramsize);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate sbyte SetMainAddresss(uint addr);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate sbyte Stop();
        /// <summary>
        /// The IntPtr argument is passed as a raw pointer, so the caller is responsible for the
        /// memory it points to.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate sbyte WriteMemory(uint start_ram_addr, IntPtr data_ptr, uint amount);
    }
}   
