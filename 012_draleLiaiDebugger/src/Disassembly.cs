using System;
using System.Collections.Generic;
using System.IO;
using WeldeLia;

namespace draleLia.iDebugger
{
    /// <summary>
    /// One operand field of an Instruction. DisassemblyTemplates reads it as bit positions counted
    /// from the left, beg inclusive and end exclusive, and turns them into positions counted from
    /// the right, so the field's value is (instruction &gt;&gt; beg) masked to end - beg bits.
    /// </summary>
    public class Operand
    {
        public byte beg;
        public byte end;
    }

    /// <summary>
    /// Disassembles the program image (the hex file) with the chip's instruction template
    /// (hdasmInstSet_*.ini, read by DisassemblyTemplates). A PC addresses one 16-bit word, stored
    /// low byte first at byte 2 * PC of the image; a 32-bit instruction takes two words.
    /// </summary>
    public class Disassembly
    {
        private DebugProcessControl my_debugger_manager;
        private List<uint> opcode_masks = new List<uint>();
        private Dictionary<ushort, Instruction> opcode_instructions = new Dictionary<ushort, Instruction>();
        private byte[] image;
        private uint code_start;
        private uint code_offset;
        private uint code_words;
        private bool initialized;
        private const int ImageLimit = 98304;   // Utils.LoadHex places no byte at or past this address

        /// <summary>
        /// High byte of the RETIA opcode, which stores each ROM constant beside it; -1
        /// (Debug_Constant.ARCH_INCORRECT_RETIA) when the template has no RETIA.
        /// </summary>
        public int RETIA = Debug_Constant.ARCH_INCORRECT_RETIA;

        public void SetDebugger(DebugProcessControl debugger)
        {
            my_debugger_manager = debugger;
        }

        /// <summary>
        /// Reads the template and the hex file into an image of (at least) image_size bytes. The
        /// code runs from PC code_start, whose word is at byte code_offset of the image, for
        /// code_size bytes. A missing or unreadable template or hex file leaves nothing to
        /// disassemble, and
        /// GetDisassemblys then fails; the debug session goes on without it.
        /// </summary>
        public int Initialize(string template_file, string hex_file, uint image_size, uint code_start, uint code_offset, uint code_size)
        {
            initialized = false;
            opcode_masks.Clear();
            opcode_instructions.Clear();
            RETIA = Debug_Constant.ARCH_INCORRECT_RETIA;
            try
            {
                DisassemblyTemplates templates = new DisassemblyTemplates(template_file);
                templates.ParseTemplate(ref opcode_masks, ref opcode_instructions);
                RETIA = templates.RETIA;

                // The hex file also holds the EEPROM data, past the ROM: the image spans all that
                // LoadHex can place, and its -1 for data it cannot place leaves the rest loaded.
                image = new byte[Math.Max(image_size, ImageLimit)];
                Utils.LoadHex(File.ReadAllText(hex_file), ref image);
            }
            catch (Exception e)
            {
                if (DebugProcessControl.Instance.Logger != null)
                {
                    DebugProcessControl.Instance.Logger.LogException(e);
                }
                return Debug_Constant.S_Fail;
            }

            this.code_start = code_start;
            this.code_offset = code_offset;
            this.code_words = code_size / 2;
            initialized = true;
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// Disassembles count instructions from PC address on, stopping at the end of the code.
        /// Words that match no template show as "DW".
        /// </summary>
        public int GetDisassemblys(int address, int count, out DisassemblyInfo[] infos)
        {
            infos = null;
            if (!initialized || address < code_start || address >= code_start + code_words)
            {
                return Debug_Constant.S_Fail;
            }

            List<DisassemblyInfo> list = new List<DisassemblyInfo>();
            int pc = address;
            while (list.Count < count && pc < code_start + code_words)
            {
                DisassemblyInfo info = Disassemble(pc);
                list.Add(info);
                pc += info.OpcodeByte.Length / 2;
            }
            infos = list.ToArray();
            return Debug_Constant.S_OK;
        }

        private ushort ReadWord(int pc)
        {
            int at = (int)code_offset + 2 * (pc - (int)code_start);
            return (ushort)(image[at] | (image[at + 1] << 8));
        }

        /// <summary>The template whose mask and opcode match the word, preferring the longest mask.</summary>
        private Instruction Match(ushort word)
        {
            Instruction best = null;
            int best_bits = -1;
            foreach (uint mask in opcode_masks)
            {
                Instruction ins;
                ushort key = (ushort)(word & (mask >> 16));
                if (opcode_instructions.TryGetValue(key, out ins) && ins.OpCodeMask == mask)
                {
                    int bits = CountBits(mask);
                    if (bits > best_bits)
                    {
                        best = ins;
                        best_bits = bits;
                    }
                }
            }
            return best;
        }

        private static int CountBits(uint value)
        {
            int n = 0;
            for (; value != 0; value &= value - 1) n++;
            return n;
        }

        private DisassemblyInfo Disassemble(int pc)
        {
            DisassemblyInfo info = new DisassemblyInfo();
            info.Address = pc;

            ushort word = ReadWord(pc);
            Instruction ins = Match(word);
            bool two_words = ins != null && ins.Length == 32 && pc + 1 < code_start + code_words;
            uint value = two_words ? ((uint)word << 16) | ReadWord(pc + 1) : word;

            info.OpcodeByte = two_words
                ? new byte[] { (byte)word, (byte)(word >> 8), (byte)value, (byte)(value >> 8) }
                : new byte[] { (byte)word, (byte)(word >> 8) };

            if (ins == null)
            {
                info.Opcode = "DW";
                info.Operands = "0x" + word.ToString("X4");
                info.Symbol = info.Operands;
            }
            else
            {
                info.Opcode = ins.OpCodeName;
                List<string> operands = new List<string>();
                List<string> symbols = new List<string>();
                for (int i = 0; i < ins.OperandNum; i++)
                {
                    Operand op = ins.Operand[i];
                    int width = op.end - op.beg;
                    uint field = (value >> op.beg) & (width >= 32 ? 0xFFFFFFFF : ((1u << width) - 1));
                    string text = "0x" + field.ToString("X");
                    operands.Add(text);
                    // A jump or call target shows as the function or section it enters.
                    Section target;
                    if ((ins.flag_jmp || ins.flag_call)
                        && my_debugger_manager.GetSectionByPC((int)field, out target) == Debug_Constant.S_OK)
                    {
                        string name = target.Bucket != null && !string.IsNullOrEmpty(target.Bucket.Function)
                            ? target.Bucket.Function : target.Name.TrimEnd('#');
                        symbols.Add(field == target.Address ? name : name + "+" + (field - target.Address));
                    }
                    else
                    {
                        symbols.Add(text);
                    }
                }
                info.Operands = string.Join(", ", operands);
                info.Symbol = string.Join(", ", symbols);
            }

            Section section;
            info.AddressOffset = my_debugger_manager.GetSectionByPC(pc, out section) == Debug_Constant.S_OK
                ? pc - section.Address : 0;

            LineNumber line;
            if (my_debugger_manager.GetLineNumberByteAddress(pc, out line) == Debug_Constant.S_OK)
            {
                info.FileName = line.Filename;
                info.LineNo = line.Line;
                info.ByteOffset = 2 * (pc - line.StartAddress);
                info.HasSource = true;
            }
            else
            {
                info.FileName = "";
                info.HasSource = false;
            }
            return info;
        }
    }
}
