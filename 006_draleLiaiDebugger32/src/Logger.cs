/*
 * Routes diagnostic text to two sinks. Debug and error messages go through the host's DebugTarget
 * logger when one could be obtained, while TCP traffic and general log text are appended to files
 * in a Log folder under the user's Personal folder. Every method catches its own exceptions, so
 * logging never throws into the caller.
 */
using System;
using System.IO;
using WeldeLia;

namespace draleLia.iDebugger32
{
    class Logger
    {
        internal static DebugTarget my_debug = null;

        private static object locker = new object();

        private static String quavonix_dir = Path.Combine(Environment.GetFolderPath(
                                Environment.SpecialFolder.Personal),
                                "QUAVONIX");

        private static string log_dir = Path.Combine(quavonix_dir, "Log");

        private static string tcp_log = Path.Combine(log_dir, "tcp.log");

        private static string idebugger32_log = Path.Combine(log_dir, "iDebugger32.log");

        /// <summary>
        /// If fetching DebugProcessControl.Instance throws, my_debug stays null, and DebugMessage
        /// and ErrorMessage then do nothing.
        /// </summary>
        static Logger()
        {
            try
            {
                my_debug = DebugProcessControl.Instance;
            }
            catch (Exception)
            {
                my_debug = null;
            }
        }

        /// <summary>
        /// 保存调试信息
        /// </summary>
        /// <param name="content"></param>
        internal static void DebugMessage(String cls, String content)
        {
            try
            {
                if (my_debug != null)
                {
                    // The current time and its milliseconds follow the content, so entries can be
                    // ordered at millisecond resolution.
                    my_debug.Logger.LogDebugMessage(cls + " " + content + " " + DateTime.Now.ToString() + ":" + DateTime.Now.Millisecond);
                }
            }
            catch (Exception)
            {              
            }
        }

        /// <summary>
        /// 保存Error信息
        /// </summary>
        /// <param name="info"></param>
        internal static void ErrorMessage(String info)
        {
            try
            {
                if (my_debug != null)
                {
                    my_debug.Logger.LogDebugMessage("错误信息: " + info);
                }
            }
            catch (Exception)
            {
            }
        }

        internal static void StatusMessage(String status)
        {
        }

        internal static void TcpMessage(String msg)
        {
            try
            {
                CreateLogDir();
                // Appends to tcp.log are serialized on locker, and a newline is added after each
                // message.
                lock (locker)
                {
                    File.AppendAllText(tcp_log, msg + "\n");
                }
            }
            catch
            {
            }
        }


        internal static void Log(String msg)
        {
            try
            {
                CreateLogDir();

                // Writes msg exactly as given with no newline added, so callers supply their own
                // line breaks.
                File.AppendAllText(idebugger32_log, msg);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs before every file append, so the folders are recreated if they are removed while
        /// the program runs.
        /// </summary>
        private static void CreateLogDir()
        {
            if (!Directory.Exists(quavonix_dir))
            {
                Directory.CreateDirectory(quavonix_dir);
            }
           
            if (!Directory.Exists(log_dir))
            {
                Directory.CreateDirectory(log_dir);
            }
        }
    }
}
