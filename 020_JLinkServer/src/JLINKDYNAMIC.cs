/*
 * Loads the J-Link native library at run time and calls its exports through delegates instead of
 * static imports. LoadModule looks for JLinkARM.dll in three places: next to the running assembly,
 * under the registry InstallPath value, and in the folder of the newest J-Link uninstall entry. It
 * keeps the module handle in the shared static JLINKMODULE. Every public wrapper looks up its
 * export by name through GetFunctionAddress on each call and forwards its arguments to a Cdecl
 * delegate. While JLINKMODULE is zero a wrapper returns a fixed failure value without touching
 * native code, so LoadModule must succeed first. A wrapper whose export is missing logs, frees the
 * module and zeroes the handle, so every later wrapper fails the same way until LoadModule runs
 * again.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Runtime.InteropServices;   //注意使用

namespace JLinkServer
{
    /// <summary>
    /// All members are static, so the whole process shares one loaded module and one handle.
    /// </summary>
    public class JLINKDYNAMIC
    {
        /// <summary>
        /// Zero means no module is loaded. LoadModule sets it, and Close or a failed export lookup
        /// resets it. Every wrapper checks it first.
        /// </summary>
        public static nint JLINKMODULE = 0;
        /// <summary>
        /// Full key name including the hive, in the form Registry.GetValue expects, so this lookup
        /// reads the current user's hive.
        /// </summary>
        private const string SeggerRoot = @"HKEY_CURRENT_USER\Software\SEGGER\J-Link";
        /// <summary>
        /// Win32 loader entry points. LoadLibrary and GetProcAddress return zero on failure, which
        /// is the only failure test the callers use.
        /// </summary>
        [DllImport("kernel32")]
        public static extern nint LoadLibrary(string funcname);
        [DllImport("kernel32")]
        public static extern nint GetProcAddress(nint handle, string funcname);
        [DllImport("kernel32")]
        public static extern int FreeLibrary(nint handle);

        /// <summary>
        /// Loads the module.尝试加载动态链接库，此接口不进行Log，交由调用者去做了。
        /// 依次查找：当前目录下的Segger Jlink库、Segger安装目录下的Jlink库、根据Jlink的安装位置查找到的Jlink库
        /// </summary>
        /// <returns>
        /// 0:成功
        /// 其他负数代表失败
        /// </returns>
        public static int LoadModule()
        {
            // First candidate: JLinkARM.dll in the directory of the executing assembly, so a copy
            // shipped beside the program wins over any installed one.
            string str_dllpath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "JLinkARM.dll");
            JLINKMODULE = LoadLibrary(str_dllpath);
            // Stops at the first location that loads, so later steps run only when earlier ones
            // failed.
            if (JLINKMODULE != 0) return 0;
            //根据Segger的维护的安装路径来查找搜索库
            object install_path = Registry.GetValue(SeggerRoot, "InstallPath", null);
            // Registry.GetValue yields the null default here when either the key or the
            // InstallPath value is absent, and that skips this step.
            str_dllpath = install_path == null ? null : install_path.ToString();
            if (install_path != null)
            {
                // Any exception thrown while trimming or combining the registry path is swallowed,
                // so a malformed InstallPath only moves the search on to the uninstall entries.
                try
                {
                    int i;
                    // Finds the first character listed by Path.GetInvalidPathChars and keeps only
                    // the text before it. If there is no such character, i ends at Length and the
                    // whole value is kept.
                    for (i = 0; i < (str_dllpath).Length; i++)
                    {
                        if (System.IO.Path.GetInvalidPathChars().Contains(str_dllpath[i]))
                            break;
                    }
                    str_dllpath = str_dllpath.Substring(0, i);
                    str_dllpath = Path.Combine(str_dllpath, "JLinkARM.dll");
                    JLINKMODULE = LoadLibrary(str_dllpath);
                    if (JLINKMODULE != 0) return 0;
                }
                catch { }
            }
            //根据Jlink的卸载记录表来查找Jlink的安装文件夹
            try
            {
                // The return code of FindJLinkPath is ignored and only the out path matters. When
                // no uninstall entry matched, its uninstall_path is still null and the TrimStart
                // call throws, which lands in this catch.
                FindJLinkPath(out str_dllpath);
            }
            catch//如果根据卸载表没有找到Jlink安装信息，那么也算失败处理
            {
                str_dllpath = null;
            }
            // A null path here means the uninstall lookup found nothing usable, so the method
            // falls through to the final failure code.
            if (str_dllpath != null)
            {
                str_dllpath = Path.Combine(str_dllpath, "JLinkARM.dll");
                JLINKMODULE = LoadLibrary(str_dllpath);
                if (JLINKMODULE != 0)
                    return 0;
            }
            //都失败了返回-2147483609
            return -2147483609;
        }

        /// <summary>
        /// Opened once, when the type initializes. OpenSubKey returns null for a key that does not
        /// exist, so entries may be null and FindJLinkPath skips them. The array order is the
        /// search order, and on equal versions the entry found first is kept.
        /// </summary>
        static RegistryKey[] uninstall_list=new RegistryKey[4]
        {
            Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"),//HKEY_CURRENT_USER的64位卸载项
            Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"),//HKEY_LOCAL_MACHINE的64位卸载项
            Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),//HKEY_LOCAL_MACHINE的32位卸载项
            Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall")//HKEY_CURRENT_USER的32位卸载项
        };

        /// <summary>
        /// 查找Jlink的安装路径
        /// </summary>
        /// <param name="path">返回的Jlink路径</param>
        /// <returns>0成功，负数失败</returns>
        private static int FindJLinkPath(out string path)
        {
            // path stays null only if an exception escapes. Otherwise it is the folder of the
            // chosen uninstaller.
            path = null;
            // The starting best is 0.0, and the comparison below is strict, so an entry whose
            // version parses to (0,0), including every unparsable one, is never chosen.
            Tuple<int, int> version = new Tuple<int, int>(0, 0);
            Tuple<int, int> tmp_version;
            string uninstall_path = null;

            // Walks all four uninstall roots and every subkey, keeping the single
            // highest-versioned J-Link entry across them all.
            foreach (var uninstall_path_list in uninstall_list)
            {
                if (uninstall_path_list != null)
                {
                    string[] sub_item_names = uninstall_path_list.GetSubKeyNames();
                    foreach (var sub_item_name in sub_item_names)
                    {
                        // Upper-casing makes the match case-insensitive: a subkey named "Segger
                        // J-Link V7.94e" becomes "SEGGER J-LINK V7.94E" and contains "J-LINK".
                        string tmp_sub_item_name = sub_item_name.ToUpper();//不区分大小写的判断项目
                        if (tmp_sub_item_name.Contains("J-LINK"))
                        {
                            RegistryKey tmp_Key = uninstall_path_list.OpenSubKey(sub_item_name);
                            object o_DisplayVersion = tmp_Key.GetValue("DisplayVersion");
                            object o_UninstallString = tmp_Key.GetValue("UninstallString");
                            // An entry is considered only if it has both a DisplayVersion and an
                            // UninstallString. One without an uninstaller gives no folder to
                            // derive.
                            if ((o_DisplayVersion != null) && (o_UninstallString != null))
                            {
                                tmp_version = GetVersion(o_DisplayVersion.ToString());
                                // Compares major first, then minor, as integers: (7,10) beats
                                // (7,9) because 10 > 9, and (8,2) beats (7,94) on the major number
                                // alone.
                                if ((tmp_version.Item1 > version.Item1) || ((tmp_version.Item1 == version.Item1) && (tmp_version.Item2 > version.Item2)))
                                {
                                    version = tmp_version;
                                    uninstall_path = o_UninstallString.ToString();
                                }
                            }
                        }
                    }
                }
            }
            int j;
            // Drops leading double quotes, which commonly wrap the executable path in an uninstall
            // command line, so the first character of the path is a real path character.
            uninstall_path = uninstall_path.TrimStart('"');
            // Same trimming as in LoadModule: the string is cut at the first character listed by
            // Path.GetInvalidPathChars, or kept whole if none occurs.
            for (j = 0; j < (uninstall_path).Length; j++)
            {
                if (System.IO.Path.GetInvalidPathChars().Contains(uninstall_path[j]))
                    break;
            }
            uninstall_path = uninstall_path.Substring(0, j);
            // GetDirectoryName turns the uninstaller's file path into its folder, which LoadModule
            // then joins with JLinkARM.dll.
            path = Path.GetDirectoryName(uninstall_path);
            // Reaching here always returns 0. Every failure on the way surfaces as an exception
            // instead of a negative code.
            return 0;
        }
        /// <summary>
        /// 从字符串得到版本号
        /// </summary>
        /// <param name="d_version"></param>
        /// <returns></returns>
        private static Tuple<int, int> GetVersion(string d_version)
        {
            try
            {
                int start = 0;
                // Skips leading non-digits. For "V7.94e" start stops at index 1, end stops at
                // index 4, the substring is "7.94" and the result is (7,94).
                while ((d_version[start] < '0') || (d_version[start] > '9'))
                    start++;
                // Trailing non-digits are trimmed from the right the same way, so "V6.40 beta"
                // becomes "6.40" and gives (6,40).
                int end = d_version.Length - 1;
                while ((d_version[end] < '0') || (d_version[end] > '9'))
                    end--;
                d_version = d_version.Substring(start, end - start + 1);
                // A trailing suffix that itself contains a digit stays in the text. "7.9 b2" keeps
                // "9 b2" as the second part, Int32.Parse fails and the result is (0,0).
                string[] sArray = d_version.Split(new Char[] { '.' });
                // Only the first two dot-separated parts are used, so "7.94.1" gives (7,94). A
                // string without a dot makes sArray[1] throw.
                return new Tuple<int, int>(Int32.Parse(sArray[0]), Int32.Parse(sArray[1]));
            }
            catch
            {
                // Any failure, such as a string with no digit at all (the index runs out of
                // range), a missing dot, or a part that is not a valid int, lands here.
                return new Tuple<int, int>(0, 0);
            }
        }

        /// <summary>
        /// Each wrapper declares its own delegate type for Marshal.GetDelegateForFunctionPointer.
        /// The Cdecl attribute fixes the calling convention used when the native pointer is
        /// invoked.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JLINKARM_TIF_Select(int Interface);
        /// <summary>
        /// Passes the interface number through and returns the native result as is.
        /// </summary>
        public static int TIF_Select(int Interface)
        {
            if (JLINKMODULE != 0)
            {
                // The export is looked up again on every call, so nothing is cached and the cost
                // of GetProcAddress is paid each time.
                JLINKARM_TIF_Select func = GetFunctionAddress(JLINKMODULE, "JLINKARM_TIF_Select",
                       typeof(JLINKARM_TIF_Select)) as JLINKARM_TIF_Select;
                // The export is missing: after logging, the module is unloaded and the handle
                // zeroed, so all later wrappers take their not-loaded path until LoadModule runs
                // again.
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_TIF_Select", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return -2147483607;
                }
                return func(Interface);
            }
            // Reached when no module is loaded. Every int wrapper returns this same code in that
            // state.
            return -2147483608;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void JLINKARM_Close();
        /// <summary>
        /// Normal teardown. After the native close runs, the module is freed and the handle zeroed,
        /// so the next session needs LoadModule again. Without a loaded module it does nothing.
        /// </summary>
        public static void Close()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_Close func = GetFunctionAddress(JLINKMODULE, "JLINKARM_Close",
                       typeof(JLINKARM_Close)) as JLINKARM_Close;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_Close", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return;
                }
                else func();
                // Unloading follows the native call, because the delegate points into the module
                // and would be invalid after FreeLibrary.
                FreeLibrary(JLINKMODULE);
                JLINKMODULE = 0;
            }
            return;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JLINKARM_Connect();
        /// <summary>
        /// Returns the native connect result directly, or the shared failure codes when the export
        /// or the module is missing.
        /// </summary>
        public static int Connect()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_Connect func = GetFunctionAddress(JLINKMODULE, "JLINKARM_Connect",
                       typeof(JLINKARM_Connect)) as JLINKARM_Connect;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_Connect", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return -2147483607;
                }
                else return func();
            }
            return -2147483608;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void JLINKARM_GoEx(uint MaxEmulInsts, uint Flags);
        /// <summary>
        /// The void native call gives no result, so a caller cannot tell a completed call from one
        /// skipped because the module was not loaded.
        /// </summary>
        public static void GoEx(uint MaxEmulInsts, uint Flags)
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_GoEx func = GetFunctionAddress(JLINKMODULE, "JLINKARM_GoEx",
                       typeof(JLINKARM_GoEx)) as JLINKARM_GoEx;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_GoEx", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return;
                }
                else func(MaxEmulInsts, Flags);
            }
            return;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate char JLINKARM_Halt();
        public static char Halt()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_Halt func = GetFunctionAddress(JLINKMODULE, "JLINKARM_Halt",
                       typeof(JLINKARM_Halt)) as JLINKARM_Halt;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_Halt", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return '\u00FF';
                }
                else return func();
            }
            return '\u00FF';
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate char JLINKARM_IsHalted();
        public static char IsHalted()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_IsHalted func = GetFunctionAddress(JLINKMODULE, "JLINKARM_IsHalted",
                       typeof(JLINKARM_IsHalted)) as JLINKARM_IsHalted;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_IsHalted", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return '\u00FF';
                }
                else return func();
            }
            return '\u00FF';
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate sbyte JLINKARM_IsOpen();
        /// <summary>
        /// Returns -1 when the export is missing or no module is loaded, otherwise the native
        /// sbyte.
        /// </summary>
        public static sbyte IsOpen()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_IsOpen func = GetFunctionAddress(JLINKMODULE, "JLINKARM_IsOpen",
                       typeof(JLINKARM_IsOpen)) as JLINKARM_IsOpen;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_IsOpen", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return -1;
                }
                else return func();
            }
            return -1;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate IntPtr JLINKARM_Open();
        /// <summary>
        /// Returns either the native pointer unchanged or, on failure, a block newly allocated by
        /// Marshal.StringToHGlobalAuto holding the text Constants.Codes returns for the code. That
        /// block belongs to the caller and is released with Marshal.FreeHGlobal.
        /// </summary>
        public static IntPtr Open()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_Open func = GetFunctionAddress(JLINKMODULE, "JLINKARM_Open",
                       typeof(JLINKARM_Open)) as JLINKARM_Open;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_Open", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return Marshal.StringToHGlobalAuto(Constants.Codes(-2147483607));
                }
                else return func();
            }
            return Marshal.StringToHGlobalAuto(Constants.Codes(-2147483608));
        }



        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JLINKARM_OpenEx(JLINKARM.Log log, JLINKARM.Log error);
        /// <summary>
        /// log and error are handed to native code as function pointers, so the caller must keep
        /// both delegate objects reachable for as long as the native side may call them, or the
        /// garbage collector can reclaim them.
        /// </summary>
        public static int OpenEx(JLINKARM.Log log, JLINKARM.Log error)
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_OpenEx func = GetFunctionAddress(JLINKMODULE, "JLINKARM_OpenEx",
                       typeof(JLINKARM_OpenEx)) as JLINKARM_OpenEx;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_OpenEx", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return -2147483607;
                }
                else return func(log, error);
            }
            return -2147483608;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JLINKARM_EMU_GetList(int HostIFs, IntPtr pConnectInfos, int MaxInfos);
        /// <summary>
        /// pConnectInfos is an unmanaged buffer owned by the caller. MaxInfos is passed through
        /// unchecked, so the buffer must hold at least that many entries.
        /// </summary>
        public static int EMU_GetList(int HostIFs, IntPtr pConnectInfos, int MaxInfos)
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_EMU_GetList func = GetFunctionAddress(JLINKMODULE, "JLINKARM_EMU_GetList",
                       typeof(JLINKARM_EMU_GetList)) as JLINKARM_EMU_GetList;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_EMU_GetList", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return -2147483607;
                }
                else return func(HostIFs, pConnectInfos, MaxInfos);
            }
            return -2147483608;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JLINKARM_EMU_SelectByUSBSN(uint SerialNo);
        /// <summary>
        /// Forwards the serial number to the native selector and returns its result unchanged.
        /// </summary>
        public static int EMU_SelectByUSBSN(uint SerialNo)
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_EMU_SelectByUSBSN func = GetFunctionAddress(JLINKMODULE, "JLINKARM_EMU_SelectByUSBSN",
                       typeof(JLINKARM_EMU_SelectByUSBSN)) as JLINKARM_EMU_SelectByUSBSN;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_EMU_SelectByUSBSN", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return -2147483607;
                }
                else return func(SerialNo);
            }
            return -2147483608;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JLINKARM_SelectIP(string Host, int Port);
        /// <summary>
        /// Host is marshaled by the default string rules for delegate parameters, and Port is
        /// passed through unchanged.
        /// </summary>
        public static int SelectIP(string Host, int Port)
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_SelectIP func = GetFunctionAddress(JLINKMODULE, "JLINKARM_SelectIP",
                       typeof(JLINKARM_SelectIP)) as JLINKARM_SelectIP;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_SelectIP", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return -2147483607;
                }
                else return func(Host, Port);
            }
            return -2147483608;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate char JLINKARM_SelectUSB(int Port);
        public static char SelectUSB(int Port)
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_SelectUSB func = GetFunctionAddress(JLINKMODULE, "JLINKARM_SelectUSB",
                       typeof(JLINKARM_SelectUSB)) as JLINKARM_SelectUSB;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_SelectUSB", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return '\u00FF';
                }
                else return func(Port);
            }
            return '\u00FF';
        }



        /// <summary>
        /// acOut is marshaled in and out, so text the native side writes lands back in the caller's
        /// array.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JLINKARM_ExecCommand(string acIn, [In, Out] char[] acOut, int BufferSize);
        /// <summary>
        /// BufferSize is forwarded without comparing it to acOut.Length, so callers must keep it no
        /// larger than the array they pass.
        /// </summary>
        public static int ExecCommand(string acIn, char[] acOut, int BufferSize)
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_ExecCommand func = GetFunctionAddress(JLINKMODULE, "JLINKARM_ExecCommand",
                       typeof(JLINKARM_ExecCommand)) as JLINKARM_ExecCommand;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_ExecCommand", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return -2147483607;
                }
                else return func(acIn, acOut, BufferSize);
            }
            return -2147483608;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JLINKARM_Reset();
        /// <summary>
        /// This wrapper returns 0xFF on both failure paths instead of the negative codes the other
        /// int wrappers use.
        /// </summary>
        public static int Reset()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_Reset func = GetFunctionAddress(JLINKMODULE, "JLINKARM_Reset",
                       typeof(JLINKARM_Reset)) as JLINKARM_Reset;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_Reset", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return 0xFF;
                }
                else return func();
            }
            return 0xFF;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JLINKARM_ReadMem(uint Addr, uint NumBytes, IntPtr pData);
        /// <summary>
        /// pData must point to unmanaged memory owned by the caller with room for at least NumBytes
        /// bytes. Nothing here allocates or checks it.
        /// </summary>
        public static int ReadMem(uint Addr, uint NumBytes, IntPtr pData)
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_ReadMem func = GetFunctionAddress(JLINKMODULE, "JLINKARM_ReadMem",
                       typeof(JLINKARM_ReadMem)) as JLINKARM_ReadMem;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_ReadMem", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return -2147483607;
                }
                else return func(Addr, NumBytes, pData);
            }
            return -2147483608;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JLINKARM_WriteMem(uint Addr, uint Count, byte[] Data);
        /// <summary>
        /// Count is not checked against Data.Length, so the caller must keep it within the array.
        /// </summary>
        public static int WriteMem(uint Addr, uint Count, byte[] Data)
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_WriteMem func = GetFunctionAddress(JLINKMODULE, "JLINKARM_WriteMem",
                       typeof(JLINKARM_WriteMem)) as JLINKARM_WriteMem;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_WriteMem", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return -2147483607;
                }
                else if (Count == 0)
                {
                    return -2147483608;
                }
                else return func(Addr, Count, Data);
            }
            return -2147483608;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void JLINKARM_BeginDownload(UInt32 Flags);
        /// <summary>
        /// Passes Flags through to the native begin-download call. It is void, so failures are only
        /// visible through the log.
        /// </summary>
        public static void BeginDownload(UInt32 Flags)
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_BeginDownload func = GetFunctionAddress(JLINKMODULE, "JLINKARM_BeginDownload",
                       typeof(JLINKARM_BeginDownload)) as JLINKARM_BeginDownload;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_BeginDownload", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return;
                }
                else func(Flags);
            }
            return;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void JLINKARM_ClrError();
        /// <summary>
        /// A void forwarder. With no module loaded it silently does nothing.
        /// </summary>
        public static void ClrError()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_ClrError func = GetFunctionAddress(JLINKMODULE, "JLINKARM_ClrError",
                       typeof(JLINKARM_ClrError)) as JLINKARM_ClrError;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_ClrError", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return;
                }
                else func();
            }
            return;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JLINK_DownloadFile(string FileName, uint Addr);
        /// <summary>
        /// The export is resolved under the name JLINK_DownloadFile, without the ARM prefix the
        /// other exports use. A library without that exact name takes the missing-export path and
        /// is unloaded.
        /// </summary>
        public static int DownloadFile(string FileName, uint Addr)
        {
            if (JLINKMODULE != 0)
            {
                JLINK_DownloadFile func = GetFunctionAddress(JLINKMODULE, "JLINK_DownloadFile",
                       typeof(JLINK_DownloadFile)) as JLINK_DownloadFile;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINK_DownloadFile", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return -2147483607;
                }
                else return func(FileName, Addr);
            }
            return -2147483608;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JLINKARM_EndDownload();
        /// <summary>
        /// Returns the native result of ending the download, or the shared failure codes.
        /// </summary>
        public static int EndDownload()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_EndDownload func = GetFunctionAddress(JLINKMODULE, "JLINKARM_EndDownload",
                       typeof(JLINKARM_EndDownload)) as JLINKARM_EndDownload;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_EndDownload", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return -2147483607;
                }
                else return func();
            }
            return -2147483608;
        }



        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JLINKARM_EnableLog(JLINKARM.Log2 logFunc);
        /// <summary>
        /// logFunc is passed to native code as a callback, so the caller must keep the delegate
        /// alive while logging stays enabled.
        /// </summary>
        public static int EnableLog(JLINKARM.Log2 logFunc)
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_EnableLog func = GetFunctionAddress(JLINKMODULE, "JLINKARM_EnableLog",
                       typeof(JLINKARM_EnableLog)) as JLINKARM_EnableLog;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_EnableLog", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return -2147483607;
                }
                else return func(logFunc);
            }
            return -2147483608;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void JLINKARM_SetLogFile(string FileName);
        /// <summary>
        /// FileName is marshaled by the default string rules for delegate parameters. The void call
        /// returns no status.
        /// </summary>
        public static void SetLogFile(string FileName)
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_SetLogFile func = GetFunctionAddress(JLINKMODULE, "JLINKARM_SetLogFile",
                       typeof(JLINKARM_SetLogFile)) as JLINKARM_SetLogFile;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_SetLogFile", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return;
                }
                else func(FileName);
            }
            return;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void JLINKARM_SetSpeed(uint Speed);
        /// <summary>
        /// Forwards Speed unchanged. No range check is done here.
        /// </summary>
        public static void SetSpeed(uint Speed)
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_SetSpeed func = GetFunctionAddress(JLINKMODULE, "JLINKARM_SetSpeed",
                       typeof(JLINKARM_SetSpeed)) as JLINKARM_SetSpeed;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_SetSpeed", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return;
                }
                else func(Speed);
            }
            return;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JLINKARM_ClrBPEx(int BPHandle);
        /// <summary>
        /// Returns the native result for clearing the breakpoint handle, or the shared failure
        /// codes.
        /// </summary>
        public static int ClrBPEx(int BPHandle)
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_ClrBPEx func = GetFunctionAddress(JLINKMODULE, "JLINKARM_ClrBPEx",
                       typeof(JLINKARM_ClrBPEx)) as JLINKARM_ClrBPEx;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_ClrBPEx", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return -2147483607;
                }
                else return func(BPHandle);
            }
            return -2147483608;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void JLINKARM_EnableSoftBPs(char Enable);
        /// <summary>
        /// Passes Enable as a char to the void native call.
        /// </summary>
        public static void EnableSoftBPs(char Enable)
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_EnableSoftBPs func = GetFunctionAddress(JLINKMODULE, "JLINKARM_EnableSoftBPs",
                       typeof(JLINKARM_EnableSoftBPs)) as JLINKARM_EnableSoftBPs;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_EnableSoftBPs", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return;
                }
                else func(Enable);
            }
            return;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate UInt32 JLINKARM_ReadReg(JLINKARM.ARM_REG RegIndex);
        /// <summary>
        /// The two failure paths return different values, 2147483689u for a missing export and
        /// 2147483688u for no module. Both come back in the same uint that otherwise carries the
        /// register contents.
        /// </summary>
        public static UInt32 ReadReg(JLINKARM.ARM_REG RegIndex)
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_ReadReg func = GetFunctionAddress(JLINKMODULE, "JLINKARM_ReadReg",
                       typeof(JLINKARM_ReadReg)) as JLINKARM_ReadReg;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_ReadReg", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return 2147483689u;
                }
                else return func(RegIndex);
            }
            return 2147483688u;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JLINKARM_ReadRegs(IntPtr pRegIndex, IntPtr pData, ref byte pStatus, uint NumRegs);
        /// <summary>
        /// pRegIndex and pData are unmanaged buffers owned by the caller, sized for NumRegs
        /// entries. pStatus is one byte passed by reference.
        /// </summary>
        public static int ReadRegs(IntPtr pRegIndex, IntPtr pData, ref byte pStatus, uint NumRegs)
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_ReadRegs func = GetFunctionAddress(JLINKMODULE, "JLINKARM_ReadRegs",
                       typeof(JLINKARM_ReadRegs)) as JLINKARM_ReadRegs;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_ReadRegs", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return -2147483607;
                }
                else return func(pRegIndex, pData, ref pStatus, NumRegs);
            }
            return -2147483608;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JLINKARM_SetBPEx(uint Addr, uint TypeFlags);
        /// <summary>
        /// Returns the native result for the new breakpoint, or the shared failure codes.
        /// </summary>
        public static int SetBPEx(uint Addr, uint TypeFlags)
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_SetBPEx func = GetFunctionAddress(JLINKMODULE, "JLINKARM_SetBPEx",
                       typeof(JLINKARM_SetBPEx)) as JLINKARM_SetBPEx;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_SetBPEx", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return -2147483607;
                }
                else return func(Addr, TypeFlags);
            }
            return -2147483608;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate char JLINKARM_Step();
        public static char Step()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_Step func = GetFunctionAddress(JLINKMODULE, "JLINKARM_Step",
                       typeof(JLINKARM_Step)) as JLINKARM_Step;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_Step", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return '\u00FF';
                }
                else return func();
            }
            return '\u00FF';
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate char JLINKARM_WriteReg(JLINKARM.ARM_REG RegIndex, uint Data);
        public static char WriteReg(JLINKARM.ARM_REG RegIndex, uint Data)
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_WriteReg func = GetFunctionAddress(JLINKMODULE, "JLINKARM_WriteReg",
                       typeof(JLINKARM_WriteReg)) as JLINKARM_WriteReg;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_WriteReg", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return '\u00FF';
                }
                else return func(RegIndex, Data);
            }
            return '\u00FF';
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JLINKARM_SWD_DisableSWCLK();
        /// <summary>
        /// The four SWD wrappers from here on follow one shape: no arguments, the native int
        /// result, or the shared failure codes.
        /// </summary>
        public static int SWD_DisableSWCLK()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_SWD_DisableSWCLK func = GetFunctionAddress(JLINKMODULE, "JLINKARM_SWD_DisableSWCLK",
                       typeof(JLINKARM_SWD_DisableSWCLK)) as JLINKARM_SWD_DisableSWCLK;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_SWD_DisableSWCLK", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return -2147483607;
                }
                else return func();
            }
            return -2147483608;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JLINKARM_SWD_EnableSWCLK();
        public static int SWD_EnableSWCLK()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_SWD_EnableSWCLK func = GetFunctionAddress(JLINKMODULE, "JLINKARM_SWD_EnableSWCLK",
                       typeof(JLINKARM_SWD_EnableSWCLK)) as JLINKARM_SWD_EnableSWCLK;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_SWD_EnableSWCLK", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return -2147483607;
                }
                else return func();
            }
            return -2147483608;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JLINKARM_SWD_SetDirOut();
        public static int SWD_SetDirOut()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_SWD_SetDirOut func = GetFunctionAddress(JLINKMODULE, "JLINKARM_SWD_SetDirOut",
                       typeof(JLINKARM_SWD_SetDirOut)) as JLINKARM_SWD_SetDirOut;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_SWD_SetDirOut", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return -2147483607;
                }
                else return func();
            }
            return -2147483608;
        }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JLINKARM_SWD_SetDirIn();
        public static int SWD_SetDirIn()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_SWD_SetDirIn func = GetFunctionAddress(JLINKMODULE, "JLINKARM_SWD_SetDirIn",
                       typeof(JLINKARM_SWD_SetDirIn)) as JLINKARM_SWD_SetDirIn;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_SWD_SetDirIn", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return -2147483607;
                }
                else return func();
            }
            return -2147483608;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void JLINKARM_SetTRST();
        /// <summary>
        /// The JTAG and reset pin wrappers below are void, except SetTCK and ClrTCK, so most give
        /// no status back.
        /// </summary>
        public static void SetTRST()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_SetTRST func = GetFunctionAddress(JLINKMODULE, "JLINKARM_SetTRST",
                       typeof(JLINKARM_SetTRST)) as JLINKARM_SetTRST;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_SetTRST", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return;
                }
                else func();
            }
            return;
        }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void JLINKARM_ClrTRST();
        public static void ClrTRST()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_ClrTRST func = GetFunctionAddress(JLINKMODULE, "JLINKARM_ClrTRST",
                       typeof(JLINKARM_ClrTRST)) as JLINKARM_ClrTRST;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_ClrTRST", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return;
                }
                else func();
            }
            return;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void JLINKARM_SetTMS();
        public static void SetTMS()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_SetTMS func = GetFunctionAddress(JLINKMODULE, "JLINKARM_SetTMS",
                       typeof(JLINKARM_SetTMS)) as JLINKARM_SetTMS;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_SetTMS", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return;
                }
                else func();
            }
            return;
        }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void JLINKARM_ClrTMS();
        public static void ClrTMS()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_ClrTMS func = GetFunctionAddress(JLINKMODULE, "JLINKARM_ClrTMS",
                       typeof(JLINKARM_ClrTMS)) as JLINKARM_ClrTMS;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_ClrTMS", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return;
                }
                else func();
            }
            return;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JLINKARM_SetTCK();
        /// <summary>
        /// The native result is copied to a local and returned unchanged, the same as a direct
        /// return.
        /// </summary>
        public static int SetTCK()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_SetTCK func = GetFunctionAddress(JLINKMODULE, "JLINKARM_SetTCK",
                       typeof(JLINKARM_SetTCK)) as JLINKARM_SetTCK;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_SetTCK", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return -2147483607;
                }
                else
                {
                    int pResult = func();
                    return pResult;
                }
            }
            return -2147483608;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JLINKARM_ClrTCK();
        /// <summary>
        /// Mirrors SetTCK: the native int result, or the shared failure codes.
        /// </summary>
        public static int ClrTCK()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_ClrTCK func = GetFunctionAddress(JLINKMODULE, "JLINKARM_ClrTCK",
                       typeof(JLINKARM_ClrTCK)) as JLINKARM_ClrTCK;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_ClrTCK", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return -2147483607;
                }
                else
                {
                    int pResult = func();
                    return pResult;
                }
            }
            return -2147483608;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void JLINKARM_SetTDI();
        public static void SetTDI()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_SetTDI func = GetFunctionAddress(JLINKMODULE, "JLINKARM_SetTDI",
                       typeof(JLINKARM_SetTDI)) as JLINKARM_SetTDI;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_SetTDI", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return;
                }
                else func();
            }
            return;
        }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void JLINKARM_ClrTDI();
        public static void ClrTDI()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_ClrTDI func = GetFunctionAddress(JLINKMODULE, "JLINKARM_ClrTDI",
                       typeof(JLINKARM_ClrTDI)) as JLINKARM_ClrTDI;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_ClrTDI", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return;
                }
                else func();
            }
            return;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void JLINKARM_SetRESET();
        /// <summary>
        /// The void native call gives no status back, and with no module loaded it silently does
        /// nothing.
        /// </summary>
        public static void SetRESET()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_SetRESET func = GetFunctionAddress(JLINKMODULE, "JLINKARM_SetRESET",
                       typeof(JLINKARM_SetRESET)) as JLINKARM_SetRESET;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_SetRESET", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return;
                }
                else func();
            }
            return;
        }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void JLINKARM_ClrRESET();
        public static void ClrRESET()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_ClrRESET func = GetFunctionAddress(JLINKMODULE, "JLINKARM_ClrRESET",
                       typeof(JLINKARM_ClrRESET)) as JLINKARM_ClrRESET;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_ClrRESET", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return;
                }
                else func();
            }
            return;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JLINKARM_GetHWStatus(IntPtr pStat);
        /// <summary>
        /// pStat must point to caller-owned unmanaged memory large enough for the status the native
        /// function writes.
        /// </summary>
        public static int GetHWStatus(IntPtr pStat)
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_GetHWStatus func = GetFunctionAddress(JLINKMODULE, "JLINKARM_GetHWStatus",
                       typeof(JLINKARM_GetHWStatus)) as JLINKARM_GetHWStatus;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_GetHWStatus", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                    return -2147483607;
                }
                else return func(pStat);
            }
            return -2147483608;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void JLINKARM_GetFirmwareString(byte[] buf, int size);
        /// <summary>
        /// Returns the firmware text, or a fixed fallback message when no module is loaded or the
        /// export is missing. In the missing-export case the module is also unloaded before that
        /// message is returned.
        /// </summary>
        public static string GetFirmwareString()
        {
            if (JLINKMODULE != 0)
            {
                JLINKARM_GetFirmwareString func = GetFunctionAddress(JLINKMODULE, "JLINKARM_GetFirmwareString",
                       typeof(JLINKARM_GetFirmwareString)) as JLINKARM_GetFirmwareString;
                if (func == null)
                {
                    Logger.LogError(-2147483607, "JLINKARM_GetFirmwareString", int.MinValue);
                    FreeLibrary(JLINKMODULE);
                    JLINKMODULE = 0;
                }
                else
                {
                    // A fixed 256-byte buffer is handed to the native call together with its
                    // length.
                    int len = 256;
                    byte[] buf = new byte[len];
                    func(buf, len);

                    StringBuilder c_buf = new StringBuilder();
                    // Each byte is placed in the low half of a two-byte buffer with the high byte
                    // left zero, so on a little-endian machine BitConverter.ToChar yields the char
                    // with that byte's value, e.g. 0x4A becomes 'J'.
                    Byte[] temp_buf = new Byte[2];
                    foreach (byte temp in buf)
                    {
                        // Stops at the first zero byte, treating the buffer as a C string. If
                        // there is none, all 256 bytes are converted.
                        if (temp == 0)
                            break;
                        temp_buf[0] = temp;
                        c_buf.Append(BitConverter.ToChar(temp_buf, 0));
                    }
                    return c_buf.ToString();
                }
            }
            return "无法获取版本信息";
        }

        /// <summary>
        /// Shared by every wrapper. Returns null when the export is absent, which callers detect
        /// through their 'as' cast and handle by unloading the module.
        /// </summary>
        public static System.Delegate GetFunctionAddress(nint dllModule, string functionName, Type t)
        {
            // The handle and address are held in the native width (nint).
            nint address = GetProcAddress(dllModule, functionName);
            // GetProcAddress returns zero for an unknown name, and returning null here avoids
            // building a delegate from a null pointer.
            if (address == 0)
            {
                return null;
            }
            // t must be a non-generic delegate type, or GetDelegateForFunctionPointer throws. The
            // returned delegate is valid only while the module stays loaded.
            return Marshal.GetDelegateForFunctionPointer(new IntPtr(address), t);
        }

    }
}
