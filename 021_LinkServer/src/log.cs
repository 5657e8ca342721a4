/*
 * Writes the server's text logs through one shared instance. Message, error, send and receive
 * entries are appended to a .log file beside the executing assembly, but only when that file
 * already exists. Logging therefore stays off until someone creates that file. Exceptions go
 * instead to separate files in a dated folder under Log\LinkServer beside the assembly. Most
 * methods catch write failures and pass them to LogException, which swallows its own errors.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace LinkServer
{
    public class Log
    {
        static Log instance = new Log();

        public static Log Ins
        {
            get { return instance; }
        }

        string LogDir;

        /// <summary>
        /// Runs once, when the static instance is created; colons in the date text are replaced so
        /// it can serve as a folder name, and LogDir stays null if the directory does not exist
        /// afterward.
        /// </summary>
        private Log()
        {
            string date = DateTime.Today.ToLongDateString().Replace(':', '-');
            DirectoryInfo di = Directory.CreateDirectory(string.Format("{0}\\Log\\LinkServer\\{1}", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), date));
            if (di.Exists)
            {
                LogDir = di.FullName;
            }
        }
        string logPath = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".log");
        /// <summary>
        /// One counter numbers both error and message entries; it advances only when an entry is
        /// actually written.
        /// </summary>
        int log_message_count = 0;
        public void LogError(string message)
        {
            try
            {
                if (File.Exists(logPath))
                {
                    File.AppendAllText(logPath, string.Format("[LinkError][{0}] : {1}\r\n", log_message_count++, message));
                }
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        /// <summary>
        /// Unlike the string overload, this writes no line break after the entry and has no try
        /// block, so an I/O exception reaches the caller.
        /// </summary>
        public void LogError(int ID,int Code)
        {
            string logpath = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".log");
            if (File.Exists(logpath))
            {
                File.AppendAllText(logpath, string.Format("Error[{0}][0X{1}]", iConstants.Message(ID), Convert.ToString(Code,16)));
            }
        }

        public void LogMessage(string message)
        {
            try
            {
                if (File.Exists(logPath))
                {
                    File.AppendAllText(logPath, string.Format("[LinkMessage][{0}] : {1}\r\n", log_message_count++, message));
                }
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        public void LogSend(Byte[] data)
        {
            // Bytes are decoded with the system default code page before being logged as text.
            LogSend(Encoding.Default.GetString(data));
        }

        public void LogSend(string message)
        {
            try
            {
                if (File.Exists(logPath))
                {
                    File.AppendAllText(logPath, string.Format("[Send]: {0}\r\n", message));
                }
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        public void LogRecieve(Byte[] data)
        {
            try
            {
                if (File.Exists(logPath))
                {
                    File.AppendAllText(logPath, string.Format("[Recieve]: {0}\r\n", Encoding.Default.GetString(data)));
                }
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        public void LogException(Exception e)
        {
            try
            {
                // Writes one file per exception, named by the current time with colons replaced;
                // two exceptions within the same second share a name, and the later one overwrites
                // the earlier.
                string logFileName = string.Format("{0}\\{1}", LogDir, DateTime.Now.ToLongTimeString().Replace(':', '-'));
                File.WriteAllText(logFileName, string.Format("{0} : \r\n{1}", e.Message, e.StackTrace));
            }
            catch
            { 
            }
        }

        public void LogPackage()
        {

        }
    }
}
