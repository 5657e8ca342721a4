/*
 * A test double for IDebugProcess that keeps memory as a sparse byte map and registers as arrays
 * keyed by number. It appends one formatted line to Calls for every logged call, so a test can
 * assert on the exact sequence. Memory and register writes change state only when Result is 0, yet
 * still return Result. Setting Result nonzero therefore reports a failure while leaving the state
 * untouched. Attach must run before the code under test looks up the process.
 */
using System;
using System.Collections.Generic;
using WeldeLia;

namespace UserInterface.Tests
{
    /// <summary>
    /// The target behind IDebugProcess, as the tests' double: a memory of bytes and a register file,
    /// recording each call the controls make. Result is what every write or fill returns.
    /// </summary>
    class FakeProcess : IDebugProcess
    {
        /// <summary>
        /// Sparse map: an address never written reads back as 0 through ReadMemory, and only
        /// written addresses have keys.
        /// </summary>
        public Dictionary<uint, byte> Memory = new Dictionary<uint, byte>();
        public Dictionary<int, byte[]> Registers = new Dictionary<int, byte[]>();
        /// <summary>
        /// Addresses are logged in hex without a prefix and buffers as dashed hex; for example,
        /// WriteMemory(0x10, {1, 2}) logs "WriteMemory 10 01-02".
        /// </summary>
        public List<string> Calls = new List<string>();
        public Metadata LastMetadata;
        public int Result;

        public int ReadMemory(uint address, int size, out Dictionary<uint, byte[]> buffer)
        {
            Calls.Add(string.Format("ReadMemory {0:X} {1}", address, size));
            byte[] data = new byte[size];
            for (int i = 0; i < size; i++)
            {
                byte b;
                // Each missing byte becomes 0; with only Memory[0x21] = 7, ReadMemory(0x20, 3)
                // yields {0, 7, 0}.
                data[i] = Memory.TryGetValue(address + (uint)i, out b) ? b : (byte)0;
            }
            // The whole block comes back as one entry keyed by the requested start address, not
            // one entry per byte.
            buffer = new Dictionary<uint, byte[]> { { address, data } };
            return Result;
        }

        public int WriteMemory(uint address, byte[] buffer)
        {
            Calls.Add(string.Format("WriteMemory {0:X} {1}", address, BitConverter.ToString(buffer)));
            // A failing Result still records the call, so tests can check that the write was
            // attempted but nothing was stored.
            if (Result == 0)
            {
                for (int i = 0; i < buffer.Length; i++)
                    Memory[address + (uint)i] = buffer[i];
            }
            return Result;
        }

        public int FillMemory(int address, int size, byte value)
        {
            // The size is logged in decimal and the value as exactly two hex digits, e.g.
            // "FillMemory 20 3 A5".
            Calls.Add(string.Format("FillMemory {0:X} {1} {2:X2}", address, size, value));
            if (Result == 0)
            {
                for (int i = 0; i < size; i++)
                    Memory[(uint)(address + i)] = value;
            }
            return Result;
        }

        public int WriteRegister(int address, byte[] value)
        {
            Calls.Add(string.Format("WriteRegister {0:X} {1}", address, BitConverter.ToString(value)));
            if (Result == 0)
                Registers[address] = value;
            return Result;
        }

        public int SetMetadata(Metadata metadata)
        {
            Calls.Add("SetMetadata");
            LastMetadata = metadata;
            return Result;
        }

        public int GetMessageInfo(int iMessageID, out string iMessageInfo)
        {
            // This always succeeds, so message text can be predicted as "error " followed by the
            // id.
            iMessageInfo = "error " + iMessageID;
            return 0;
        }

        /// <summary>
        /// Members the tests do not reach throw, so an unexpected call fails the test instead of
        /// returning a made-up result.
        /// </summary>
        public int Initialize(Metadata metadata, OnDebugCallback callback) { throw new NotImplementedException(); }
        public int GetStackInfo(out FrameInfo[] iFrameInfo) { throw new NotImplementedException(); }
        public int SetStackInfo(FrameInfo iFrameInfo) { throw new NotImplementedException(); }
        public int SetBreakpoint(BreakpointInfo iBreakpointInfo) { throw new NotImplementedException(); }
        public int RemoveBreakpoint(BreakpointInfo iBreakpointInfo) { throw new NotImplementedException(); }
        public int GetDisassemblyStream(int address, int size, out DisassemblyInfo[] iDisassemblyInfo) { throw new NotImplementedException(); }
        public int GetLineInfo(int address, out LineInfo iLineInfo) { throw new NotImplementedException(); }
        public int GetLineInfo(string FileName, int LineNo, out LineInfo iLineInfo) { throw new NotImplementedException(); }
        public int GetLineInfo(string FunctionName, out LineInfo iLineInfo) { throw new NotImplementedException(); }
        public int GetSymbolInfo(string SymbolName, out SymbolInfo iSymbolInfo) { throw new NotImplementedException(); }
        public int SetSymbolInfo(string SymbolName, string value, int radix) { throw new NotImplementedException(); }
        public int GetLocalSymbols(out List<SymbolInfo> symbols) { throw new NotImplementedException(); }
        public int GetGlobalSymbols(out List<SymbolInfo> symbols) { throw new NotImplementedException(); }
        public int GetGlobalStaticSymbols(out List<SymbolInfo> symbols) { throw new NotImplementedException(); }
        public int Execute() { throw new NotImplementedException(); }
        public int CauseBreak() { throw new NotImplementedException(); }
        public int Step(StepType type) { throw new NotImplementedException(); }
        public int Terminate() { throw new NotImplementedException(); }
        public int Reset() { throw new NotImplementedException(); }
        public int GotoCursor(string file, int line) { throw new NotImplementedException(); }
        public int ReadRegisters(int address, out byte[] value) { throw new NotImplementedException(); }
        public int CommandString(string command, out string result) { throw new NotImplementedException(); }
        public int SetVarFormat(VarFormat format) { throw new NotImplementedException(); }

        /// <summary>Puts a new double behind Utils.Instance.IDebugProcess, where the controls look for it.</summary>
        public static FakeProcess Attach()
        {
            FakeProcess process = new FakeProcess();
            // This overwrites any previously installed process, so each test that calls Attach
            // starts with empty memory, registers and call log.
            draleLia.iDebugEngine.Utils.Instance.IDebugProcess = process;
            return process;
        }
    }
}
