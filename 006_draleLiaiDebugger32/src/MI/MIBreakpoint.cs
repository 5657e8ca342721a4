/*
 * Holds one breakpoint or watchpoint described by an MI tuple, filled in by Parse from the tuple's
 * results and then read through getters. Result names are matched by prefix in a fixed order, and
 * only MIConst values supply text; any other value yields an empty string. A numeric field keeps
 * its previous value, 0 by default, when its text does not convert. The watchpoint setters keep
 * isWpt in step with the specific kind they set.
 */
using System;

namespace draleLia.iDebugger32.MI
{
    public class MIBreakpoint
    {
        /// <summary>
        /// Stays 0 when the tuple has no number result or its text is not a decimal integer.
        /// </summary>
        private int number;//断点号
        private String type = "";//断点类型，一般断点，观察点或者捕捉点
        private String disp = "";//断点的处理cheng程序（删除keep）
        private bool enabled;//开启
        private long address = 0;//地址
        private String func = "";//函数名
        private String file = "";//文件名
        private int line = 0;//行号
        private int times = 0;//运行次数
        private int ignore = 0;//忽略的次数
        private bool isWpt;//观察点
        private bool isAWpt;//这个观察点是一个访问观察点?
        private bool isRWpt;//这个观察点是一个只读观察点?
        private bool isWWpt;//这个观察点是一个只写观察点?
        private bool isHdw; //硬件断点
        private String cond = "";//断点条件
        private String what = "";//这个观察点是什么？？
        private String threadId="";//thread-id 是恢复此断点相对应的线程ID
//         例如， 给出了 thread-id 为 ' 3 ' , GDB 将恢复对线程3每个捕捉点或者观察点设置的断点，
//         ` info break ' 命令将显示断点是特定于某线程的 , 输出将会告诉是哪个线程（注意到 `info break ' 显示线程的GDB内部ID）.

        public MIBreakpoint(MITuple tuple)
        {
            // All fields are set during construction; fields with no matching result keep the
            // initial values declared above.
            Parse(tuple);
        }

        public int GetNumber()
        {
            return number;
        }

        /// <summary>
        /// True for a disposition starting with del, which GDB reports for breakpoints deleted once
        /// hit; "keep" or an empty disposition gives false.
        /// </summary>
        public bool IsTemporary()
        {
            return GetDisposition().StartsWith("del");
        }

        public bool IsWatchpoint()
        {
            return isWpt;
        }

        public void SetWatcpoint(bool w)
        {
            isWpt = w;
        }

        public bool IsHardware()
        {
            return isHdw;
        }

        /// <summary>
        /// Sets isWpt as well as isHdw, so a breakpoint marked as hardware also reports
        /// IsWatchpoint.
        /// </summary>
        public void SetHardware(bool hd)
        {
            isWpt = hd;
            isHdw = hd;
        }

        public bool IsAccessWatchpoint()
        {
            return isAWpt;
        }

        /// <summary>
        /// Each watchpoint setter writes isWpt to the same value it is given, so isWpt reflects the
        /// last setter called, and passing false clears it even while another kind flag is still
        /// set.
        /// </summary>
        public void SetAccessWatchpoint(bool a)
        {
            isWpt = a;
            isAWpt = a;
        }

        public bool IsReadWatchpoint()
        {
            return isRWpt;
        }

        public void SetReadWatchpoint(bool r)
        {
            isWpt = r;
            isRWpt = r;
        }

        public bool IsWriteWatchpoint()
        {
            return isWWpt;
        }

        public void SetWriteWatchpoint(bool w)
        {
            isWpt = w;
            isWWpt = w;
        }

        public String GetDisposition()
        {
            return disp;
        }

        public bool IsEnabled()
        {
            return enabled;
        }

        public void SetEnabled(bool e)
        {
            enabled = e;
        }

        public long GetAddress()
        {
            return address;
        }

        public String GetFunction()
        {
            return func;
        }

        public String GetFile()
        {
            return file;
        }

        public int GetLine()
        {
            return line;
        }

        public int GetTimes()
        {
            return times;
        }

        public String GetWhat()
        {
            return what;
        }

        public int GetIgnoreCount()
        {
            return ignore;
        }

        public String GetCondition()
        {
            return cond;
        }

        public String GetThreadId()
        {
            return threadId;
        }

        private void Parse(MITuple tuple)
        {
            MIResult[] results = tuple.GetMIResults();

            for (int i = 0; i < results.Length; i++)
            {
                String var = results[i].GetVariable();
                MIValue val = results[i].GetMIValue();
                String content = "";

                // The class-name test admits only MIConst values; a tuple or list leaves content
                // empty, so a field matched by name receives an empty string or keeps its numeric
                // default.
                if (val != null && val.GetType().Name == "MIConst")
                {
                    content = ((MIConst)val).GetCString();
                }

                if (var.StartsWith("number"))
                {
                    try
                    {
                        number = Convert.ToInt32(content.Trim());
                    }
                    catch (Exception)
                    {
                    }
                    continue;
                }
                else if (var.StartsWith("type"))
                {
                    // The raw type text is kept even when none of the flag tests below match.
                    type = content;
                    
                    // The tests are independent prefix checks. "hw watchpoint" sets the hardware,
                    // write and watchpoint flags. "acc watchpoint" sets the write, read and
                    // watchpoint flags. "read watchpoint" sets the read and watchpoint flags,
                    // "watchpoint" sets only the watchpoint flag, and "breakpoint" sets none.
                    if (type.StartsWith("hw"))
                    {
                        isHdw = true;
                        isWWpt = true;
                        isWpt = true;
                    }

                    if (type.StartsWith("acc"))
                    {
                        isWWpt = true;
                        isRWpt = true;
                        isWpt = true;
                    }

                    if (type.StartsWith("read"))
                    {
                        isRWpt = true;
                        isWpt = true;
                    }

                    if (type.StartsWith("watchpoint"))
                    {
                        isWpt = true;
                    }
                    continue;
                }
                else if (var.StartsWith("disp"))
                {
                    disp = content;
                    continue;
                }
                else if (var.StartsWith("enabled"))
                {
                    // Only text starting with y enables, so "y" gives true, while "n" or a
                    // non-constant value gives false.
                    enabled = content.StartsWith("y");
                    continue;
                }
                else if (var.StartsWith("addr"))
                {
                    try
                    {
                        // Parsed as hexadecimal; Convert.ToInt64 with base 16 accepts a 0x prefix,
                        // so "0x08000124" becomes 134218020.
                        address = Convert.ToInt64(content.Trim(), 16);
                    }
                    catch (Exception)
                    {
                    }
                    continue;
                }
                else if (var.StartsWith("func"))
                {
                    func = content;
                    continue;
                }
                else if (var.StartsWith("file"))
                {
                    file = content;
                    continue;
                }
                else if (var.StartsWith("thread"))
                {
                    threadId = content;
                    continue;
                }
                else if (var.StartsWith("line"))
                {
                    try
                    {
                        line = Convert.ToInt32(content.Trim());
                    }
                    catch (Exception)
                    {
                    }
                    continue;
                }
                else if (var.StartsWith("times"))
                {
                    try
                    {
                        times = Convert.ToInt32(content.Trim());
                    }
                    catch (Exception)
                    {
                    }
                    continue;
                }
                else if (var.StartsWith("what") || var.StartsWith("exp"))
                {
                    // Both what and exp results fill this one field, so the later one in the tuple
                    // wins.
                    what = content;
                    continue;
                }
                else if (var.StartsWith("ignore"))
                {
                    try
                    {
                        ignore = Convert.ToInt32(content.Trim());
                    }
                    catch (Exception)
                    {
                    }
                    continue;
                }
                else if (var.StartsWith("cond"))
                {
                    cond = content;
                    continue;
                }
            }
        }
    }
}
