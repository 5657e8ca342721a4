/*
 * Appends diagnostic lines (device errors, exceptions, numbered messages, sent text and received
 * bytes) to a file named after the running assembly with its extension replaced by ".socket".
 * Logging is on only while that file already exists; if it is missing, each call writes nothing.
 * Write failures in the other methods are passed to LogException, which swallows its own, so no
 * call here throws to its caller. Count is a process-wide sequence number used only by LogMessage.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Reflection;

namespace JLinkServer
{
    /// <summary>
    /// Every method reopens and appends per call; no file handle is held between entries. 012
    /// (iDebugger) uses the same class: this file is compiled into JLinkServer.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Only LogMessage reads and increments this, and only when the log file exists, so the
        /// numbers count written messages from 0.
        /// </summary>
        public static uint Count = 0;

        public static void LogError(int ID, int ErrCode = -1)
        {
            try
            {
                // ChangeExtension swaps the assembly's extension, e.g. "C:\app\JLinkServer.exe"
                // becomes "C:\app\JLinkServer.socket", so the log sits beside the binary.
                string LogFile = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".socket");
                // This check is the on/off switch: create the file to enable logging, delete it to
                // stop.
                if (File.Exists(LogFile))
                {
                    // The ID is written as unpadded lowercase hex, e.g. 255 gives
                    // "DeviceError[0xff]" and -1 gives "0xffffffff"; ErrCode shows -1 when the
                    // caller passes none.
                    File.AppendAllText(LogFile, string.Format("DeviceError[0x{0}] : {1}[{2}]\r\n", Convert.ToString(ID,16), Constants.Codes(ID), ErrCode));
                }
            }
            catch (Exception e)
            {
                // Anything thrown while building or writing the line, including by the code
                // lookup, becomes an exception entry instead of reaching the caller.
                LogException(e);
                return;
            }
        }
        public static void LogError(int ID, string message, int ErrorCode = -1)
        {
            try
            {
                string LogFile = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".socket");
                if (File.Exists(LogFile))
                {
                    // Same layout as the other overload, but the caller's text replaces the code
                    // lookup.
                    File.AppendAllText(LogFile, string.Format("DeviceError[0x{0}] : {1}[{2}]\r\n", Convert.ToString(ID, 16), message, ErrorCode));
                }
            }
            catch (Exception e)
            {
                LogException(e);
                return;
            }
        }

        /// <summary>
        /// Wrapped in try/catch like the other methods: a failed write here is silently dropped,
        /// so a catch handler calling this does not throw.
        /// </summary>
        public static void LogException(Exception e)
        {
            try
            {
                string LogFile = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".socket");
                if (File.Exists(LogFile))
                {
                    File.AppendAllText(LogFile, string.Format("DeviceException: {0} :\r\n {1}\r\n", e.Message, e.StackTrace));
                }
            }
            catch (Exception)
            {
                return;
            }
        }

        public static void LogMessage(string message)
        {
            try
            {
                string LogFile = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".socket");
                if (File.Exists(LogFile))
                {
                    // Post-increment stamps the current value, so the first written message is
                    // "Message[0]".
                    File.AppendAllText(LogFile, string.Format("Message[{0}] : {1}\r\n", Count++, message));
                }
            }
            catch (Exception e)
            {
                LogException(e);
                return;
            }
        }

        public static void LogRecieve(byte[] rbuffer)
        {
            try
            {
                string LogFile = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".socket");
                if (File.Exists(LogFile))
                {
                    // The whole buffer is decoded with the system's default code page; a null
                    // buffer throws inside GetString and is logged as an exception instead.
                    File.AppendAllText(LogFile, string.Format("Recieve[{0}]\r\n", Encoding.Default.GetString(rbuffer)));
                }
            }
            catch (Exception e)
            {
                LogException(e);
                return;
            }
    }

        public static void LogSend(string sContent)
        {
            try
            {
                string LogFile = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".socket");
                if (File.Exists(LogFile))
                {
                    // Unlike LogRecieve, the caller passes text that is written as given, with no
                    // decoding.
                    File.AppendAllText(LogFile, string.Format("Send[{0}]\r\n", sContent));
                }
            }
            catch (Exception e)
            {
                LogException(e);
                return;
            }
        }
    }
}
