/*
 * Helpers for the build tasks: waiting on external processes, joining strings and appending to a
 * log file. The async helpers take a list of AsyncProcess objects and remove entries from it as
 * they go, so the caller's list is changed. WaitAsyncPoolComplete also starts the processes, at
 * most five at a time.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Build.Utilities;

namespace Compiler
{
    public class Utils
    {
        /// <summary>
        /// The assembly path with its extension changed to .log. LogMessage writes only if this
        /// file already exists, so creating the file turns logging on.
        /// </summary>
        static string LogFile = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".log");
        /// <summary>
        /// Only waits; it does not start the processes. It polls with no sleep, removes the first
        /// exited entry it finds and rescans from the start, returning once the list is empty.
        /// </summary>
        public static void WaitAsyncComplete(List<AsyncProcess> aps)
        {
            while (aps.Count > 0)
            {
                for (int i = 0; i < aps.Count;i++ )
                {
                    if (aps[i].IsExited())
                    {                        
                        aps.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        public static void WaitAsyncPoolComplete(List<AsyncProcess> aps,Task task)
        {
            List<AsyncProcess> pool = new List<AsyncProcess>();
            int POOL_SIZE = 5;


            // Each pass drops finished members from the pool, then fills it from the front of aps
            // up to POOL_SIZE, starting each one. The loop polls without sleeping and ends once
            // both lists are empty.
            while (pool.Count > 0 || aps.Count > 0)
            {
 
                //线程池中是否有完成的成员，有则从池中移除，池为空时这句将跳过
                for (int i = pool.Count - 1; i >= 0; i--)
                {
                    if (pool[i].IsExited())
                    {
                        pool.RemoveAt(i);
                    }
                }

                //若池中成员数量没达上限且还有任务未完成，则将未完成的任务加入池中
                while (pool.Count < POOL_SIZE)
                {
                    if (aps.Count > 0)
                    {
                        pool.Add(aps[0]);
                        // A nonzero result logs an error naming the started file, with the code in
                        // hex (255 gives 0xff, -1 gives 0xffffffff), and returns at once. The
                        // failed entry stays at the front of aps, and the running pool members are
                        // not waited for.
                        int ret = aps[0].Execute();
                        if (ret != 0)
                        {
                            ErrorInfo Error = new ErrorInfo("error", aps[0].iProcess.StartInfo.FileName, 0, 0, string.Format("执行失败，错误码:0x{0}", Convert.ToString(ret, 16)), "");
                            task.Log.LogError(string.Empty, string.Empty, string.Empty, Error.FileName, Error.Line, Error.Column, Error.Line, Error.Column, Error.Information);
                            return;
                        }
                        aps.RemoveAt(0);
                    }
                    else
                    {
                        break;
                    }
                }

            }
        }

        public static void WaitSyncComplete(SyncProcess sp)
        {
            while (!sp.IsExited())
            {
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Joins the strings with CRLF and drops the final one: {"a","b"} gives "a\r\nb". An empty
        /// array gives "", and so does {""}.
        /// </summary>
        public static string StrArr2SerialStr(string[] StrArr)
        {
            string str = "";
            foreach (string t in StrArr)
            {
                str += t + "\r\n";
            }               
            return str.Length >= 2 ? str.Remove(str.Length - 2,2) : str;
        }

        public static void LogMessage(string message)
        {
            if (File.Exists(LogFile))
            {
                File.AppendAllText(LogFile, string.Format("{0}\r\n", message));
            }
        }

        public static void LogException(Exception e)
        {
            
        }

        public static void LogError(int ErrorCode)
        { 
        
        }
    }
}
