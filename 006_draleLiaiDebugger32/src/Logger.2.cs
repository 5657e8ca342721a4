/*
 * Writes diagnostic text by two routes. Debug and error messages go to the logger of the
 * DebugProcessControl instance, which the static constructor captures once. TCP traffic and
 * general log text are appended to tcp.log and iDebugger32.log in a QUAVONIX\Log folder under the
 * user's Personal folder. Each method that logs catches its own exceptions, so a logging failure
 * never reaches the caller.
 */
using System;
using System.IO;
using WeldeLia;

namespace draleLia.iDebugger32
{
    internal class Logger
    {
        /// <summary>
        /// Stays null when the instance cannot be obtained; DebugMessage and ErrorMessage then drop
        /// their text without output.
        /// </summary>
        internal static DebugTarget my_debug = null;
        private static object locker = new object();

        private static string quavonix_dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "QUAVONIX");
        private static string log_dir = Path.Combine(quavonix_dir, "Log");
        private static string tcp_log = Path.Combine(log_dir, "tcp.log");
        private static string idebugger32_log = Path.Combine(log_dir, "iDebugger32.log");

        /// <summary>
        /// The catch keeps a failure here from turning into a TypeInitializationException, which
        /// would make every later use of Logger throw.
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

        internal static void DebugMessage(string cls, string content)
        {
            try
            {
                // The message becomes "cls content <local date-time>:<milliseconds>", for example
                // "Gdb started 1/2/2020 10:00:00 AM:345".
                if (my_debug != null)
                    my_debug.Logger.LogDebugMessage(cls + " " + content + " " + DateTime.Now.ToString() + ":" + DateTime.Now.Millisecond.ToString());               
            }
            catch (Exception) { }
        }

        internal static void ErrorMessage(string info)
        {
            try
            {
                if(my_debug!=null)
                    my_debug.Logger.LogDebugMessage("错误信息: "+ info);
            }
            catch (Exception) { }
        }

        internal static void StatusMessage(string status)
        {
        }

        internal static void TcpMessage(string msg)
        {
            try
            {
                // The folders are checked on every call, so logging resumes even if they are
                // deleted while running.
                CreateLogDir();
                // Serialises appends to tcp.log so lines from concurrent callers do not
                // interleave; Log does not take this lock.
                lock (locker)
                {
                    File.AppendAllText(tcp_log, msg + "\n");
                }
            }
            catch
            {
                return;
            }
        }

        internal static void Log(string msg)
        {
            try
            {
                CreateLogDir();
                // No newline is added here, so callers must include their own line breaks.
                File.AppendAllText(idebugger32_log, msg);
            }
            catch
            {
                return;
            }
        }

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
