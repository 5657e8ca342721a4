// Part of ProbeSim, the stand-in for the ICD / ES-Link / HR10M probes (see Program.cs).
// What every probe answers the same way: the handshake (which also checks that the host speaks
// this probe's device type), and the run thread that moves the chip until it stops.
using System;
using System.Collections.Generic;
using System.Threading;

namespace ProbeSim
{
    abstract class Chip
    {
        public const uint OK = 0xF4, CommandError = 0xA0, FunctionError = 0xA2, Busy = 0xA4, HexError = 0xA7;

        protected readonly uint type;
        protected readonly object sync = new object();
        protected uint firmware_version = 0x0105, fpga_version = 0x0002, hardware_version = 0x0003;
        Thread run_thread;
        volatile bool running;

        /// <summary>Sends a frame of the named function on the probe's own account.</summary>
        public Action<string, Dictionary<string, object>> Push;

        protected Chip(uint type)
        {
            this.type = type;
        }

        /// <summary>The reply values of one request, or null for none; after runs once the reply is sent.</summary>
        public Dictionary<string, object> Handle(string function, Request r, List<Action> after)
        {
            if (function == "PC端与设备握手")
            {
                // The two unnamed bytes carry the device type the host's .prot file is for.
                byte[] hi = r.Unnamed.Count > 1 ? r.Unnamed[0] : new byte[1];
                byte[] lo = r.Unnamed.Count > 1 ? r.Unnamed[1] : new byte[1];
                if (((uint)hi[0] << 8 | lo[0]) != type)
                {
                    return Status(CommandError);
                }
                Dictionary<string, object> v = Status(OK);
                v["固件版本"] = firmware_version;
                v["FPGA版本"] = fpga_version;
                v["硬件版本"] = hardware_version;
                return v;
            }
            lock (sync)
            {
                return HandleChip(function, r, after);
            }
        }

        protected abstract Dictionary<string, object> HandleChip(string function, Request r, List<Action> after);

        /// <summary>Executes one instruction; true when the chip stops there (breakpoint).</summary>
        protected abstract bool StepOne();

        /// <summary>Called under sync when the run thread stopped the chip on its own.</summary>
        protected abstract void OnStopped();

        protected static Dictionary<string, object> Status(uint status)
        {
            return new Dictionary<string, object> { { "设备状态", status } };
        }

        public bool Running { get { return running; } }

        /// <summary>Starts the run thread: one instruction per step, about a thousand a millisecond.</summary>
        protected void StartRunning()
        {
            if (running)
            {
                return;
            }
            running = true;
            run_thread = new Thread(() =>
            {
                int n = 0;
                while (running)
                {
                    lock (sync)
                    {
                        if (!running)
                        {
                            break;
                        }
                        if (StepOne())
                        {
                            running = false;
                            OnStopped();
                            break;
                        }
                    }
                    if (++n % 1000 == 0)
                    {
                        Thread.Sleep(1);
                    }
                }
            }) { IsBackground = true, Name = "chip run" };
            run_thread.Start();
        }

        /// <summary>Stops the run thread; call without holding sync.</summary>
        public void Halt()
        {
            running = false;
            Thread t = run_thread;
            if (t != null && t != Thread.CurrentThread)
            {
                t.Join(2000);
            }
        }

        /// <summary>Stops the run thread from a handler, which holds sync.</summary>
        protected void HaltLocked()
        {
            running = false;
            Monitor.Exit(sync);
            try
            {
                Halt();
            }
            finally
            {
                Monitor.Enter(sync);
            }
        }

        /// <summary>Writes the download frame's data ($下载数据起始地址, $程序代码) into an image.</summary>
        protected static uint StoreFrame(Request r, Action<uint, byte> write)
        {
            uint address = r.U("$下载数据起始地址");
            byte[] code = r.B("$程序代码");
            uint sum = 0;
            for (int i = 0; i < code.Length; ++i)
            {
                write(address + (uint)i, code[i]);
                sum += code[i];
            }
            return sum;
        }
    }
}
