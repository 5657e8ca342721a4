/*
 * Builds a disassembly lookup table from a text template file in which each line describes one
 * instruction as whitespace-separated fields. DisassemblyTemplates opens the file in its
 * constructor. ParseTemplate then reads the file line by line and hands each line to ParseLine,
 * which walks a fixed field order through the Get helpers into a fresh Instruction. ParseTemplate
 * closes the file when done, so it can run only once per object. Results go into caller-owned
 * collections, a list of distinct opcode masks and a map from opcode to Instruction, plus the
 * RETIA field. A progress-dialog interface and a progress callback delegate are also declared.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Resources;
using System.Drawing.Imaging;
using System.IO;

using CommunicationDLL;

namespace draleLia.iDebugger
{
    /// <summary>
    /// Describes one instruction form read from a template line: the fixed opcode bits, the mask
    /// that selects them, a name, up to three operand bit ranges, and jump, call and var flags.
    /// </summary>
    public class Instruction
    {
        public ushort OpCode;
        public uint OpCodeMask;
        public string OpCodeName;

        public byte OperandNum;
        public Operand[] Operand;

        public bool flag_jmp;
        public bool flag_call;
        public bool flag_var;

        /// <summary>
        /// Instruction width in bits; it stays 16 unless ParseLine finds an operand ending above
        /// bit 16, which makes it 32.
        /// </summary>
        public byte Length;

        public Instruction()
        {
            OpCode = 0;
            OpCodeMask = 0x0;
            OpCodeName = null;

            OperandNum = 0;
            flag_jmp = false;
            flag_call = false;
            flag_var = false;
            Length = 16;
            // Holds three operands whatever OperandNum is; entries stay null until ParseLine fills
            // the ones it reads.
            Operand = new Operand[3];
        }
    };

    internal class DisassemblyTemplates
    {
        System.IO.FileStream FileHandler;
        System.IO.StreamReader FileReader;

        /// <summary>
        /// Field order of a template line. ParseLine advances through these values by adding one,
        /// so the declaration order is the column order, with jmp before var before call.
        /// </summary>
        enum parse_status
        {
            opmask,
            opcode,
            opname,
            operandnum,
            flag_jmp,
            flag_var,
            flag_call,
            operand1,
            operand2,
            operand3,
            invalid
        };


        /// <summary>
        /// Upper byte of the opcode of the instruction named RETIA, or -1 if the template has none.
        /// </summary>
        internal int RETIA = -1;
        public DisassemblyTemplates(string template_file)
        {
            // The stream stays open until ParseTemplate closes it.
            this.FileHandler = new System.IO.FileStream(template_file, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            this.FileReader = new System.IO.StreamReader(FileHandler);
        }

        /// <summary>
        /// Skips spaces and tabs from index, then appends characters to token until the next space
        /// or tab, leaving index just past the token. Callers pass token as empty or null, and
        /// appending to null yields just the characters. Example: on "  1100 ADD" with index 0,
        /// token becomes "1100" and index ends at 6.
        /// </summary>
        private void GetToken(ref string token, string FileLine, ref sbyte index)
        {
            while (index < FileLine.Length)
            {
                if (FileLine[index] != '\t' && FileLine[index] != ' ')
                    break;
                ++index;
            }

            // The end of the line, or a CR or LF, means there is no further token.
            if (index >= FileLine.Length || FileLine[index] == '\r' || FileLine[index] == '\n')
            {
                token = null;
            }
            else
            {
                while (index < FileLine.Length && FileLine[index] != ' ' && FileLine[index] != '\t')
                {
                    token += FileLine[index];
                    ++index;
                }
            }
        }

        /// <summary>
        /// Left-pads the bit string to 16 characters and sets bit 31 - i for each '1' at position
        /// i. A string of 16 characters or fewer therefore lands in the upper half of the mask.
        /// Example: "11" becomes "0000000000000011", setting bits 17 and 16, which gives
        /// 0x00030000.
        /// </summary>
        private void GetMask(ref uint mask, string str_mask)
        {
            int i = 0;
            mask = 0;
            str_mask = str_mask.PadLeft(16, '0');
            for (; i < str_mask.Length; i++)
            {
                if (str_mask[i] == '1')
                    mask = mask | (((uint)1) << (32 - i - 1));
            }
            return;
        }

        /// <summary>
        /// Left-pads to 16 characters and ORs each digit into bit 15 - index, so "101" gives
        /// 0x0005. It ORs into the existing value, which works because a new Instruction starts at
        /// zero.
        /// </summary>
        private void GetOpCode(ref ushort opcode, string str_opcode)
        {
            byte index = 0;
            str_opcode = str_opcode.PadLeft(16, '0');
            while (index < str_opcode.Length)
            {
                opcode = (ushort)(opcode | (((ushort)(str_opcode[index] - '0')) << (16 - index - 1)));
                ++index;
            }
        }

        private void GetOpName(ref string opname, string name)
        {
            opname = name;
        }

        /// <summary>
        /// Reads only the first character, as a single decimal digit.
        /// </summary>
        private void GetOperandNum(ref byte num, string str_operand)
        {
            num = (byte)(str_operand[0] - '0');
        }

        /// <summary>
        /// Any first character other than '0' counts as set; GetIsCall and GetIsVar follow the same
        /// rule.
        /// </summary>
        private void GetIsJmp(ref bool jmp, string str_jmp)
        {
            if (str_jmp[0] == '0')
                jmp = false;
            else
                jmp = true;
        }
        private void GetIsCall(ref bool call, string str_call)
        {
            if (str_call[0] == '0')
                call = false;
            else
                call = true;
        }

        private void GetIsVar(ref bool var,string str_var)
        {
            if (str_var[0] == '0')
                var = false;
            else
                var = true;
        }

        /// <summary>
        /// Parses both bounds as decimal numbers and truncates them to a byte. A missing end token
        /// (null) gives an end of 0. Example: "4" and "7" give beg 4 and end 7.
        /// </summary>
        private void GetOperand(ref Operand operand, string str_beg, string str_end)
        {
            sbyte i = 0;
            int tmp = 0;
            operand = new Operand();
            while (i < str_beg.Length)
            {
                tmp *= 10;
                tmp += (str_beg[i] - '0');
                ++i;
            }
            operand.beg = (byte)tmp;

            i = 0;
            tmp = 0;
            while (str_end != null && i < str_end.Length)
            {
                tmp *= 10;
                tmp += (str_end[i] - '0');
                ++i;
            }
            operand.end = (byte)tmp;
        }

        /// <summary>
        /// Reads fields in parse_status order into a new Instruction, stopping early when the line
        /// runs out of tokens or after the operand count given in the fourth field. It then fixes
        /// the instruction width, mirrors the operand bit positions and records the instruction.
        /// </summary>
        private void ParseLine(string FileLine,
            ref List<uint> OpCodeMask, ref Dictionary<ushort, Instruction> opcode_instruction)
        {
            sbyte index = 0;
            string token = null;
            parse_status pstatus = parse_status.opmask;
            Instruction instruction = new Instruction();
            while (pstatus != parse_status.invalid)
            {
                token = "";
                GetToken(ref token, FileLine, ref index);
                // A missing field ends parsing, and the fields already read are kept.
                if (token == null) break;
                switch (pstatus)
                {
                    case parse_status.opmask:
                        GetMask(ref instruction.OpCodeMask, token);
                        break;
                    case parse_status.opcode:
                        GetOpCode(ref instruction.OpCode, token);
                        break;
                    case parse_status.opname:
                        GetOpName(ref instruction.OpCodeName, token);
                        break;
                    case parse_status.operandnum:
                        GetOperandNum(ref instruction.OperandNum, token);
                        break;
                    case parse_status.flag_jmp:
                        GetIsJmp(ref instruction.flag_jmp, token);
                        break;
                    case parse_status.flag_var:
                        GetIsVar(ref instruction.flag_var, token);
                        break;
                    case parse_status.flag_call:
                        GetIsCall(ref instruction.flag_call, token);
                        break;
                    case parse_status.operand1:
                        {
                            string end = null;
                            // Each operand takes two tokens, its begin and end position. The
                            // second token is read here so that the outer loop next sees the
                            // following operand.
                            GetToken(ref end, FileLine, ref index);
                            GetOperand(ref instruction.Operand[0], token, end);
                        }
                        break;
                    case parse_status.operand2:
                        {
                            string end = null;
                            GetToken(ref end, FileLine, ref index);
                            GetOperand(ref instruction.Operand[1], token, end);
                        }
                        break;
                    case parse_status.operand3:
                        {
                            string end = null;
                            GetToken(ref end, FileLine, ref index);
                            GetOperand(ref instruction.Operand[2], token, end);
                        }
                        break;
                    case parse_status.invalid:
                        break;
                    default:
                        break;
                }
                pstatus += 1;
                // Operand states are cut off once the declared count has been read. With a count
                // above 3, the loop still ends after operand3, because the next value is invalid.
                if (instruction.OperandNum == 0 && pstatus == parse_status.operand1)
                {
                    pstatus = parse_status.invalid;
                }
                else if (instruction.OperandNum == 1 && pstatus == parse_status.operand2)
                {
                    pstatus = parse_status.invalid;
                }
                else if (instruction.OperandNum == 2 && pstatus == parse_status.operand3)
                {
                    pstatus = parse_status.invalid;
                }
            }
            // A line without fields, such as an empty one, holds no instruction.
            if (pstatus == parse_status.opmask) return;
            // Any operand ending past bit 16 makes the instruction 32 bits wide.
            for (byte i = 0; i < instruction.OperandNum; i += 1){
                if (instruction.Operand[i].end > 16)
                {
                    instruction.Length = 32;
                    break;
                }
            }

            byte i2 = 0;
            while (i2 < instruction.OperandNum){
       
                // Mirrors each range against Length and swaps the bounds so beg stays below end.
                // Example: with Length 16, beg 4 and end 7 become beg 9 and end 12.
                byte beg = (byte)(instruction.Length - instruction.Operand[i2].beg);
                byte end = (byte)(instruction.Length - instruction.Operand[i2].end);
                instruction.Operand[i2].beg = end;
                instruction.Operand[i2].end = beg;

                ++i2;
            }

            // Each mask is stored once, even when several instructions share it.
            if (OpCodeMask.Contains(instruction.OpCodeMask) == false)
            {
                OpCodeMask.Add(instruction.OpCodeMask);
            }
            // Dictionary.Add throws ArgumentException when two lines give the same opcode.
            opcode_instruction.Add(instruction.OpCode, instruction);

            if (instruction.OpCodeName == "RETIA")
            { 
                // Keeps only the upper byte of the RETIA opcode.
                RETIA = instruction.OpCode >> 8;
            }

        }

        /// <summary>
        /// Parses every line of the file, then closes the reader and the stream, so a second call
        /// on the same object fails on the closed reader. It always returns 0. The results land in
        /// the two collections, which the caller must create beforehand.
        /// </summary>
        public int ParseTemplate(ref List<uint> OpCodeMask, ref Dictionary<ushort, Instruction> opcode_instruction)
        {
            string FileLine = null;
            FileLine = FileReader.ReadLine();
            while (FileLine != null)
            {
                this.ParseLine(FileLine, ref OpCodeMask, ref opcode_instruction);
                FileLine = FileReader.ReadLine();
            }
            this.FileReader.Close();
            this.FileHandler.Close();
            return 0;
        }
    }

    /***********************************************************************************/
    // This interface is UI interface for the disassemble subsystem 
    //
    internal interface IProgress
    {
        DialogResult ShowDialog();
        void UpdateState(int state, int value);
        int FinalResult { get; set; }
    };

    /// <summary>
    /// Callback shape for reporting progress as a message plus an integer value.
    /// </summary>
    public delegate void OnProgressCallback(string message, int value);
}
