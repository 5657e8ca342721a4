/*
 * Appends time-stamped records to compiler.log beside the running assembly, but only if that file
 * already exists. Each method builds one line, with a tag x, e or m for exception, error or plain
 * message, and writes it under a shared lock. A failed write is reported in a message box and not
 * rethrown.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Reflection;

namespace Compiler
{
    public class LogFile
    {
        /// <summary>
        /// The file sits in the directory of the executing assembly and is joined with a backslash,
        /// a Windows-style path.
        /// </summary>
        static string log_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\compiler.log";
        /// <summary>
        /// Shared by all three methods so that appends from different threads are serialized one
        /// record at a time.
        /// </summary>
        static object log_lock_object = new object();
        public static void LogException(Exception e)
        {
            // Logging is switched on by the file being present: if it is missing, the call returns
            // and no file is created.
            if (!File.Exists(log_path))
                return;

            try
            {
                lock (log_lock_object)
                {
                    // Example record: "<date-time><x> Object reference not set...:   at ..."
                    // followed by a newline, with the stack trace after the colon.
                    string log_record = string.Format("<{0}-{1}><x> {2}:{3}\n", DateTime.Now.ToShortDateString(),
                    DateTime.Now.ToLongTimeString(), e.Message, e.StackTrace);

                    File.AppendAllText(log_path, log_record);
                }
            }
            catch (Exception ex)
            {
                // MessageBox.Show is modal, so the logging call blocks its thread until the user
                // dismisses the box.
                MessageBox.Show(string.Format("编译日志{0}写入异常：{1}", log_path, ex.Message));
            }

        }
        public static void LogError(string err)
        {
            if (!File.Exists(log_path))
                return;

            try
            {
                lock (log_lock_object)
                {
                    // Same layout as the exception record but tagged e and without a stack trace.
                    string log_record = string.Format("<{0}-{1}><e> {2}\n", DateTime.Now.ToShortDateString(),
                    DateTime.Now.ToLongTimeString(), err);

                    File.AppendAllText(log_path, log_record);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("编译日志{0}写入异常：{1}", log_path, ex.Message));
            }
        }
        public static void LogMessage(string message)
        {
            if (!File.Exists(log_path))
                return;

            try
            {
                lock (log_lock_object)
                {
                    // Tagged m; otherwise laid out like the error record.
                    string log_record = string.Format("<{0}-{1}><m> {2}\n", DateTime.Now.ToShortDateString(),
                    DateTime.Now.ToLongTimeString(), message);

                    File.AppendAllText(log_path, log_record);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("编译日志{0}写入异常：{1}", log_path, ex.Message));
            }
        }
    }
}
