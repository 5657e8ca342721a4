/*
 * Holds process-wide settings for a C-language editor service: fixed language constants, a mutable
 * keyword list, display and parsing switches, and helpers that fill them. ReadLanguageConfig needs
 * WorkDirectory set first. It builds the INI path, writes a default file through
 * WriteLanguageConfig when none exists, then loads the switches with the kernel32 INI reader.
 * WriteLanguageConfig chooses lighter defaults from the OS major version, the memory in GB and the
 * processor count that GetSystemInfo gathers. Failures while reading the file, in GetIndentSize's
 * registry lookup and in writing the log all end in ExceptionShoot, which appends to a time-named
 * file under LogPath and swallows its own errors.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

using System.IO;//File

using Microsoft.Win32;//Registry

using Microsoft.VisualStudio.Package;

namespace IXBEREX.EvnoDex
{
    public static class Configuration
    {
        public const string name = "C Language";
        public const string source_extension = ".c";
        public const string source_extension_cpp = ".cpp";
        public const string head_extension = ".h";
        public const string braces = "{}()[]";
        /// <summary>
        /// left_braces and right_braces are index-aligned: the opener at position i is closed by
        /// the character at position i of right_braces, so '(' at index 1 pairs with ')' at index
        /// 1. braces holds the same six characters written as adjacent pairs.
        /// </summary>
        public const string left_braces = "{([";
        public const string right_braces = "})]";
        public const char parameterListStartChar = '(';
        public const char parameterListEndChar = ')';
        public const char parameterNextChar = ',';
        public const string member_completion = "->";

        public static TokenType left_brace = TokenType.Literal; 

        /// <summary>
        /// Reads one key of one section of an INI file into retVal, copying at most size
        /// characters; when the key is missing, def is copied instead.
        /// </summary>
        [DllImport("kernel32")]
        public static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Called from ReadLanguageConfig when the ConsoleWindow key is true, giving the process a
        /// console window.
        /// </summary>
        [DllImport("kernel32")]
        public static extern bool AllocConsole();

        [DllImport("kernel32")]
        public static extern bool FreeConsole();

        /// <summary>
        /// The live keyword list. Keywords hands out this same reference, so callers see every
        /// later Clear and Add.
        /// </summary>
        private static List<string> keywords = new List<string>();

        public static List<string> Keywords
        {
            get { return Configuration.keywords; }
        }

        /// <summary>
        /// Replaces the reference rather than copying the entries, so the caller's list becomes the
        /// shared one, and a later InitialKeywords clears and refills that very list.
        /// </summary>
        public static void SetKeywords(List<string> value)
        {
            Configuration.keywords = value;
        }

        /// <summary>
        /// Empties whichever list is currently held and refills it with C keywords, preprocessor
        /// directives, some target-specific words and several C++ words, in this fixed order.
        /// </summary>
        public static void InitialKeywords()
        {
            keywords.Clear();
            keywords.Add("float");
            keywords.Add("double");
            keywords.Add("char");
            keywords.Add("short");
            keywords.Add("int");
            keywords.Add("unsigned");
            keywords.Add("pointer");
            keywords.Add("void");
            keywords.Add("struct");
            keywords.Add("union");
            keywords.Add("enum");
            keywords.Add("long");
            keywords.Add("const");
            keywords.Add("volatile");
            keywords.Add("sizeof");
            keywords.Add("auto");
            keywords.Add("break");
            keywords.Add("case");
            keywords.Add("continue");
            keywords.Add("default");
            keywords.Add("do");
            keywords.Add("else");
            keywords.Add("extern");
            keywords.Add("for");
            keywords.Add("goto");
            keywords.Add("if");
            keywords.Add("register");
            keywords.Add("signed");
            keywords.Add("static");
            keywords.Add("typedef");
            keywords.Add("switch");
            keywords.Add("while");
            keywords.Add("interrupt");
            keywords.Add("common");
            keywords.Add("section");
            keywords.Add("sbit");
            keywords.Add("eeprom");
            keywords.Add("remain");
            keywords.Add("@");
            keywords.Add("return");
            keywords.Add("#define");
            keywords.Add("#include");
            keywords.Add("#if");
            keywords.Add("#ifdef");
            keywords.Add("#elif");
            keywords.Add("#endif");
            keywords.Add("#ifndef");
            keywords.Add("#undef");
            keywords.Add("#else");
            keywords.Add("interrupt_low");
            keywords.Add("interrupt_high");
            keywords.Add("__config__");

            keywords.Add("public");
            keywords.Add("private");
            keywords.Add("class");
            keywords.Add("operator");
            keywords.Add("friend");
            keywords.Add("new");
            keywords.Add("delete");
            keywords.Add("inline");
            keywords.Add("protected");
            keywords.Add("virture");
            keywords.Add("using");
            //异常捕获时使用的文件保存位置
            
        }

        /// <summary>
        /// ReadLanguageConfig prepends WorkDirectory to ConfigFile, and ExceptionShoot writes its
        /// files into the LogPath folder.
        /// </summary>
        public static string WorkDirectory = "";
        public static string LogPath = "";
        public static string ConfigFile = "LanguageConfig.ini";

        //日志记录文件位置定义

        public static void ExceptionShoot(System.Exception e)
        {
            // Any failure inside, whether creating the folder or writing the file, is caught and
            // dropped, so reporting an error never throws back into the caller's catch block.
            try
            {
                if (!Directory.Exists(LogPath))
                    Directory.CreateDirectory(LogPath);

                // The file name is the current local time text with '/', space and ':' turned into
                // '-', since ':' and '/' cannot appear in a Windows file name. Errors logged
                // within the same second therefore append to one file.
                string LogFile = LogPath + "\\" + DateTime.Now.ToString().Replace('/', '-').Replace(' ', '-').Replace(':', '-');

                // Each entry holds the stack trace, then the message, followed by a blank line,
                // and is written in code page 936.
                File.AppendAllText(LogFile, e.StackTrace + ":\n" + e.Message + "\n\n", Encoding.GetEncoding(936));
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Reads the editor's indent and tab widths from HKCU. OpenSubKey returns null for a
        /// missing key, so an absent level or value raises an exception here. That, or a value that
        /// is not an integer, is logged and both widths fall back to 4.
        /// </summary>
        public static void GetIndentSize(out int indent_size, out int tab_size)
        {
            try
            {
                RegistryKey User = Registry.CurrentUser;
                RegistryKey key = User.OpenSubKey("SOFTWARE").OpenSubKey("IXBEREX")
                                            .OpenSubKey("HRIDE4.0").OpenSubKey("1.0")
                                            .OpenSubKey("TEXT EDITOR").OpenSubKey("EVMERIA Language");
                indent_size = int.Parse(key.GetValue("Indent Size").ToString());
                tab_size = int.Parse(key.GetValue("Tab Size").ToString());
                return;
            }
            catch(Exception e)
            {
                ExceptionShoot(e);
            }
            // Reached only after a failure, because the successful path returns earlier.
            indent_size = 4;
            tab_size = 4;
        }

        #region 语言配置选项

        /// <summary>
        /// These defaults hold until ReadLanguageConfig assigns them. Keys are assigned in
        /// file-read order, so a failure midway leaves the earlier keys loaded and the later ones
        /// at these values.
        /// </summary>
        public static bool QuickInfo = true;
        public static bool DisplayGlobal = true;
        public static bool DisplayLocal = true;
        public static bool DisplayKeyword = true;
        public static bool DisplayMembers = true;
        public static bool FindNothingClose = true;
        public static bool OutputRuntime = false;
        public static int ParseFrequence = (int)(2000);

        public static bool ParseAlive = false;
        #endregion 语言配置选项
        #region 语言配置初始函数

        /// <summary>
        /// Returns true when no exception occurs and false after logging the first failure.
        /// </summary>
        public static bool ReadLanguageConfig()
        {
            try
            {
                // ConfigFile is overwritten with the combined path, and WriteLanguageConfig writes
                // to this same field.
                ConfigFile = WorkDirectory + "\\" + ConfigFile;

                if (!File.Exists(ConfigFile)) //写入一个默认配置文件
                    WriteLanguageConfig();

                if (File.Exists(ConfigFile)) //执行读取操作
                {
                    StringBuilder val = new StringBuilder(255);
                    // Every value is read into the same 255-character buffer, which is cleared
                    // before each call. bool.Parse accepts true or false in any case with
                    // surrounding spaces, as WriteLanguageConfig writes them, and throws on
                    // anything else, which ends the whole read with false.
                    GetPrivateProfileString("EVMERIA", "ConsoleWindow", "", val, 255, ConfigFile);
                    if (bool.Parse(val.ToString()))
                    {
                        AllocConsole();
                    }

                    val.Clear();
                    GetPrivateProfileString("EVMERIA", "QuickInfo ", "", val, 255, ConfigFile);
                    QuickInfo = bool.Parse(val.ToString());

                    val.Clear();
                    GetPrivateProfileString("EVMERIA", "DisplayGlobal", "", val, 255, ConfigFile);
                    DisplayGlobal = bool.Parse(val.ToString());

                    val.Clear();
                    GetPrivateProfileString("EVMERIA", "DisplayLocal", "", val, 255, ConfigFile);
                    DisplayLocal = bool.Parse(val.ToString());

                    val.Clear();
                    GetPrivateProfileString("EVMERIA", "DisplayKeyword", "", val, 255, ConfigFile);
                    DisplayKeyword = bool.Parse(val.ToString());

                    val.Clear();
                    GetPrivateProfileString("EVMERIA", "ParseFrequence", "", val, 255, ConfigFile);
                    ParseFrequence = int.Parse(val.ToString());

                    val.Clear();
                    GetPrivateProfileString("EVMERIA", "OutputRuntime", "", val, 255, ConfigFile);
                    OutputRuntime = bool.Parse(val.ToString());

                    val.Clear();
                    GetPrivateProfileString("EVMERIA", "FindNothingClose", "", val, 255, ConfigFile);
                    FindNothingClose = bool.Parse(val.ToString());

                    val.Clear();
                    GetPrivateProfileString("EVMERIA", "ParseFrequence", "", val, 255, ConfigFile);
                    ParseFrequence = int.Parse(val.ToString());
                }
                return true;
            }
            catch (Exception e)
            {
                Configuration.ExceptionShoot(e);
                return false;
            }
        }


        #region 写入一个默认的配置文件

        /// <summary>
        /// Gathers the inputs for WriteLanguageConfig: total physical memory from the WMI class
        /// Win32_ComputerSystem, the OS major version, and the logical processor count.
        /// </summary>
        static public void GetSystemInfo(out int systemMajor, out int phsicalMemory,out int cpuCount)
        {
            //识别操作系统的版本信息、物理内存的大小，不同的大小将会决定默认的配置不同
            // 1. Windows Xp系统
            // 2. Windows7系统 物理内存为2GB

            string strTotalPhysicalMemory = "";
            System.Management.ManagementClass managementClass = new System.Management.ManagementClass("Win32_ComputerSystem");
            System.Management.ManagementObjectCollection instances = managementClass.GetInstances();
            foreach (System.Management.ManagementObject managementObject in instances)
            {
                // If several instances are returned, the last one's value is kept.
                strTotalPhysicalMemory = managementObject["TotalPhysicalMemory"].ToString();
            }
            // Bytes are divided by 1024 three times with integer truncation: 8,589,934,592 bytes
            // gives 8, 2,000,000,000 bytes gives 1, and anything under 1 GiB gives 0.
            phsicalMemory = (int)(Int64.Parse(strTotalPhysicalMemory) / 1024 / 1024 / 1024); //单位为Gb

            systemMajor = System.Environment.OSVersion.Version.Major; //主版本号

            cpuCount = System.Environment.ProcessorCount; //cpu核心数
        }
        /// <summary>
        /// Writes a default INI file to ConfigFile, replacing any file already there.
        /// </summary>
        static public void WriteLanguageConfig()
        {

            int systemMajor = 0, phsicalMemory = 0, cpuCount = 0;
            GetSystemInfo(out systemMajor, out phsicalMemory, out cpuCount);

            // The first line starts with ';', which marks an INI comment, and records the detected
            // OS label, memory and CPU count, for example ';Windows7 : 4 GB Memory, 8 CPUs'.
            string additional_info = ";";
            if (systemMajor == 5)
                additional_info += "Windows Xp : ";
            else if (systemMajor == 6)
                additional_info += "Windows7 : ";
            else additional_info += systemMajor.ToString() + " : ";
            additional_info += phsicalMemory.ToString() + " GB Memory, ";
            additional_info += cpuCount.ToString() + " CPUs\n\n";

            // Eleven fragments in file order, each ending in a newline. Indexes 5 to 10 are
            // overwritten below for weaker machines.
            string[] content = new string[11];
            content[0] = additional_info;
            content[1] = "[EVMERIA]\n";
            content[2] = "ConsoleWindow = false\n";
            content[3] = "OutputRuntime = false\n";
            content[4] = "QuickInfo = true\n";
            content[5] = "DisplayGlobal = true\n";
            content[6] = "DisplayLocal = true\n";
            content[7] = "DisplayKeyword = true\n";
            content[8] = "FindNothingClose = true\n";
            content[9] = "HighlightWord = true\n";
            content[10] = "ParseFrequence = 2000\n";

            // Major version 5 with under 1 GB after truncation turns off global display, local
            // display and highlighting, and uses a ParseFrequence of 20000.
            if (systemMajor == 5 && phsicalMemory == 0)
            {
                content[5] = "DisplayGlobal = false\n";
                content[6] = "DisplayLocal = false\n";
                content[7] = "DisplayKeyword = true\n";
                content[8] = "FindNothingClose = true\n";
                content[9] = "HighlightWord = false\n";
                content[10] = "ParseFrequence = 20000\n";
            }
            else if (systemMajor == 6)
            {
                // Major version 6 gets the lighter set with 10000 when memory is under 2 GB or
                // there is only one processor. For example, 4 GB with 1 CPU qualifies, while 2 GB
                // with 2 CPUs keeps the defaults.
                if (phsicalMemory < 2 || cpuCount < 2)
                {
                    content[5] = "DisplayGlobal = false\n";
                    content[6] = "DisplayLocal = false\n";
                    content[7] = "DisplayKeyword = true\n";
                    content[8] = "FindNothingClose = true\n";
                    content[9] = "HighlightWord = false\n";
                    content[10] = "ParseFrequence = 10000\n";
                }
            }

            // The fragments are joined in array order into one text.
            string config = "";
            foreach (var item in content)
            {
                config += item;
            }
            //保存至文件
            File.WriteAllText(Configuration.ConfigFile, config, Encoding.GetEncoding(936));
        }
        #endregion //写入一个默认的配置文件

        #endregion 语言配置初始函数
    }
}
