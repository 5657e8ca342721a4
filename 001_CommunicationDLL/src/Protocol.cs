using System;
using System.Collections.Generic;

namespace CommunicationDLL
{
    /// <summary>
    /// The model of one .prot file, as ImportXML fills it: the device, the layout of the send
    /// and receive frames (parts with frame procs) and the functions (parameters with procs and
    /// events). Procs are bound by number: frame procs from the SysProc table below, parameter
    /// procs and events from what the caller registers through Comm.RegProc and Comm.RegEvent.
    /// Number 0 means no proc.
    /// </summary>
    internal class Protocol
    {
        internal class Device
        {
            internal class Frame
            {
                internal class Part
                {
                    public string name;
                    public int length;
                    public byte fill;
                    public byte endian;
                    public byte[] value;
                    public Comm.FrameProc proc;
                }

                public int length;
                public byte fill;
                public uint max_size;
                public LinkedList<Part> parts = new LinkedList<Part>();
            }

            public string name;
            public uint type_id;
            public byte endian;
            public Frame send_frame;
            public Frame receive_frame;
        }

        internal class Function
        {
            internal class Decl
            {
                internal class FuncPara
                {
                    public string name;
                    public int length;
                    public byte fill;
                    public byte endian;
                    public Comm.Proc proc;
                }

                public LinkedList<FuncPara> paras = new LinkedList<FuncPara>();
                public Comm.Proc pre_event;
                public Comm.Proc post_event;
            }

            public int func_code;
            public string func_name;
            public Decl send_para = new Decl();
            public Decl receive_para = new Decl();
        }

        public string XML_file;
        public Device device = new Device();
        public Dictionary<int, Function> functions = new Dictionary<int, Function>();

        Dictionary<uint, Comm.FrameProc> option_procs = new Dictionary<uint, Comm.FrameProc>();
        Dictionary<uint, Comm.Proc> procs = new Dictionary<uint, Comm.Proc>();
        Dictionary<uint, Comm.Proc> events = new Dictionary<uint, Comm.Proc>();
        Dictionary<string, int> func_names = new Dictionary<string, int>();

        /// <summary>
        /// The system frame procs by the number a .prot file names them with: 1 fixed value,
        /// 2 checksum, 3 length, 4 function code, 5 data field (encoding); 6 check value,
        /// 7 length, 8 function code, 9 data field, 10 checksum, 11 state, 12 fixed 1525-byte
        /// data field (decoding).
        /// </summary>
        public Protocol()
        {
            reg_option_proc(1, SysProc.option_proc_1);
            reg_option_proc(2, SysProc.option_proc_checksum);
            reg_option_proc(3, SysProc.option_proc_3);
            reg_option_proc(4, SysProc.option_proc_4);
            reg_option_proc(5, SysProc.option_proc_5);
            reg_option_proc(6, SysProc.option_proc_6);
            reg_option_proc(7, SysProc.option_proc_7);
            reg_option_proc(8, SysProc.option_proc_8);
            reg_option_proc(9, SysProc.option_proc_9);
            reg_option_proc(10, SysProc.option_proc_10);
            reg_option_proc(11, SysProc.option_proc_11);
            reg_option_proc(12, SysProc.option_proc_12);
        }

        public void reg_option_proc(uint id, Comm.FrameProc proc) { option_procs[id] = proc; }
        public void reg_proc(uint id, Comm.Proc proc) { procs[id] = proc; }
        public void reg_event(uint id, Comm.Proc evt) { events[id] = evt; }

        public bool bind_proc(ref Device.Frame.Part part, uint id)
        {
            part.proc = null;
            return id == 0 || option_procs.TryGetValue(id, out part.proc);
        }

        public bool bind_proc(ref Function.Decl.FuncPara para, uint id)
        {
            para.proc = null;
            return id == 0 || procs.TryGetValue(id, out para.proc);
        }

        public bool bind_event(ref Function.Decl decl, bool is_pre, uint id)
        {
            Comm.Proc evt = null;
            if (id != 0 && !events.TryGetValue(id, out evt))
            {
                return false;
            }
            if (is_pre)
            {
                decl.pre_event = evt;
            }
            else
            {
                decl.post_event = evt;
            }
            return true;
        }

        public void reg_func_name(int code, string name)
        {
            if (name != null)
            {
                func_names[name] = code;
            }
        }

        public Function get_function(string name)
        {
            int code;
            if (name == null || !func_names.TryGetValue(name, out code))
            {
                throw new Exception("未知功能: " + name);
            }
            return functions[code];
        }

        public Function get_function(uint code)
        {
            Function function;
            if (!functions.TryGetValue((int)code, out function))
            {
                throw new Exception("未知功能码: 0x" + code.ToString("X"));
            }
            return function;
        }
    }
}
