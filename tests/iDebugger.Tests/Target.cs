/*
 * Writes every input a debug session reads into a fresh temporary folder and builds the metadata
 * that points at them. The constructor writes a source stub, the program hex through WriteProgram,
 * the IDB through WriteDebugFile, the processor INI, the instruction template, and the timing and
 * firmware files; HexText formats both hex outputs. The address constants are shared with the
 * facts, so the ROM words, the IDB lines and symbols, and the facts' expected PCs must change
 * together. Dispose removes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using draleLia.iDebugger;
using WeldeLia;

namespace iDebugger.Tests
{
    /// <summary>
    /// The files a debug session of an 8-bit HR project reads, written to a temporary folder: the
    /// program (main.c's hex), its IDB debug file, the processor INI naming the instruction
    /// template, the template, the timing and firmware files; and the metadata 011 would pass.
    ///
    /// ROM (0x40 words, 2 bytes each): _STARTUP 0x00-0x0F; main 0x10-0x2F with lines 10@0x10,
    /// 11@0x12 (CALL add), 12@0x15, 13@0x18 (a 2-word LJMP), 14@0x1C, 15@0x24; add 0x30-0x3F with
    /// lines 4@0x30, 5@0x32, 6@0x35 and RETIA 'H','i',0 at 0x38. RAM: int g_counter@0x20,
    /// static unsigned char g_flags@0x22, struct point {char x; int y;} g_point@0x24,
    /// char g_buf[4]@0x28, const char *msg@0x2C (= 0x38), sbit g_bit@0x2E.3, main's char i@0x30;
    /// the assembler symbol TMP0@0x31. EEPROM: 16 bytes at 0x4000.
    /// </summary>
    public sealed class Target : IDisposable
    {
        /// <summary>
        /// Size in bytes; Rom holds RomSize / 2 = 0x40 words, and all PC and line constants are
        /// word indexes into it.
        /// </summary>
        public const int RomSize = 0x80;
        public const int MainAddress = 0x10, AddAddress = 0x30;
        /// <summary>
        /// Line start words; each must match the main_lines table in WriteDebugFile.
        /// </summary>
        public const int Line11 = 0x12, Line12 = 0x15, Line13 = 0x18, Line14 = 0x1C, Line15 = 0x24;
        /// <summary>
        /// RAM byte addresses; GBitByte is the byte that holds g_bit's bit 3.
        /// </summary>
        public const int GCounter = 0x20, GPoint = 0x24, GBuf = 0x28, Msg = 0x2C, GBitByte = 0x2E, LocalI = 0x30;

        /// <summary>
        /// A new GUID in the 32-digit N format keeps each Target's folder apart from the others.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "idebugger-" + Guid.NewGuid().ToString("N"));
        public readonly string Source, Hex, IdbFile, ProcessorIni, Template, Timing, Firmware;
        public readonly ushort[] Rom = new ushort[RomSize / 2];
        /// <summary>
        /// The EEPROM bytes are 0xE0 to 0xEF.
        /// </summary>
        public readonly byte[] Eeprom = Enumerable.Range(0, 16).Select(i => (byte)(0xE0 + i)).ToArray();

        /// <summary>
        /// file_type is written as the IDB's FileType.
        /// </summary>
        public Target(int file_type = 1)
        {
            Directory.CreateDirectory(Folder);
            Source = Path.Combine(Folder, "main.c");
            Hex = Path.Combine(Folder, "main.hex");
            IdbFile = Path.Combine(Folder, "main.idb");
            ProcessorIni = Path.Combine(Folder, "HR7P169.ini");
            Template = Path.Combine(Folder, "hdasmInstSet_test.ini");
            Timing = Path.Combine(Folder, "timing.hex");
            Firmware = Path.Combine(Folder, "update.hex");

            File.WriteAllText(Source, "/* main.c */\n");
            WriteProgram();
            WriteDebugFile(file_type);
            // The section name matches ChipName and Processor in Metadata, and the value must
            // match the Template file name.
            File.WriteAllText(ProcessorIni, "[HR7P169]\nHdasmInstSet=hdasmInstSet_test.ini\n");
            // mask, opcode, name, operand count, jump, variable, call, then each operand's bits
            // (from the left, end exclusive).
            File.WriteAllText(Template, string.Join("\n",
                "1111111111111111 0000000000000000 NOP 0 0 0 0",
                "1111111111111111 0000000000001000 RET 0 0 0 0",
                "1111111100000000 0001000000000000 MOVI 1 0 0 0 8 16",
                "1111111100000000 0010000000000000 MOVA 1 0 1 0 8 16",
                "1111000000000000 0011000000000000 JMP 1 1 0 0 4 16",
                "1111000000000000 0100000000000000 CALL 1 0 0 1 4 16",
                "1111111100000000 0101000000000000 RETIA 1 0 0 0 8 16",
                "1111111111111111 0110000000000000 LJMP 1 1 0 0 16 32") + "\n");
            // 0x40 timing bytes, i * 3 (at most 189), at address 0: the range TimingAddress gives
            // as 0 to 0x3F.
            File.WriteAllText(Timing, HexText(0, Enumerable.Range(0, 0x40).Select(i => (byte)(i * 3)).ToArray()));
            // The firmware file holds only an end-of-file record.
            File.WriteAllText(Firmware, ":00000001FF\n");
        }

        /// <summary>
        /// Fills the ROM image word by word, then writes it and the EEPROM as one Intel HEX file.
        /// </summary>
        void WriteProgram()
        {
            Rom[0x0F] = 0x3010;                 // JMP main
            Rom[0x10] = 0x1005;                 // MOVI 5
            Rom[0x11] = 0x2020;                 // MOVA g_counter
            Rom[0x12] = 0x4030;                 // CALL add
            Rom[0x15] = 0x1007;
            Rom[0x16] = 0x2022;
            // The second word is LJMP's operand, bits 16 to 32 in the template.
            Rom[0x18] = 0x6000; Rom[0x19] = 0x001C; // LJMP 0x1C
            // The operand, 0x024, is this instruction's own address.
            Rom[0x24] = 0x3024;                 // JMP $
            Rom[0x30] = 0x1001;
            Rom[0x35] = 0x0008;                 // RET
            Rom[0x38] = 0x5048; Rom[0x39] = 0x5069; Rom[0x3A] = 0x5000; // RETIA 'H', 'i', 0
            Rom[0x3B] = 0xFFFF;                 // no instruction
            // Low byte first, so 0x1005 becomes 05 10.
            byte[] bytes = Rom.SelectMany(w => new[] { (byte)w, (byte)(w >> 8) }).ToArray();
            // The program covers the whole ROM; the EEPROM record comes last.
            File.WriteAllText(Hex, HexText(0, bytes, false) + HexText(0x4000, Eeprom));
        }

        /// <summary>Intel HEX of data at address, in 16-byte records.</summary>
        public static string HexText(int address, byte[] data, bool end = true)
        {
            // Each record is the length, address high, address low, type 0, up to 16 data bytes,
            // and a checksum that makes the record's bytes sum to 0 mod 256.
            StringBuilder text = new StringBuilder();
            // Empty data writes no records, only the end record when end is set.
            for (int at = 0; at < data.Length; at += 16)
            {
                int a = address + at;
                // Only the low 16 bits of the address are written; no extended address records are
                // made.
                byte[] record = new byte[] { (byte)Math.Min(16, data.Length - at), (byte)(a >> 8), (byte)a, 0 }
                    .Concat(data.Skip(at).Take(16)).ToArray();
                // For the EEPROM record: 0x10 + 0x40 + 0 + 0 + (0xE0 through 0xEF = 3704) is 3784,
                // whose low byte is 200, so the checksum is 56, 0x38.
                byte sum = (byte)(-record.Sum(b => b));
                text.Append(':').Append(string.Concat(record.Select(b => b.ToString("X2")))).Append(sum.ToString("X2")).Append('\n');
            }
            // Leaving out the end record lets a caller append more records, as WriteProgram does
            // before the EEPROM.
            if (end)
            {
                text.Append(":00000001FF\n");
            }
            return text.ToString();
        }

        /// <summary>
        /// Builds the IDB model from types, sections with their symbols and lines, and the bucket
        /// tree that scopes them, all cross-linked by Ptr values.
        /// </summary>
        void WriteDebugFile(int file_type)
        {
            // MainBucket names main's bucket, 0x5003.
            Idb idb = new Idb { FileType = file_type, MainBucket = 0x5003 };
            // Types: the base type in the low 4 bits (Debug_Constant.ST_*), arrays ST_Array.
            idb.Types.Add(new Idb.Type { Ptr = 0x1001, Name = "int", Kind = Debug_Constant.ST_Int, Size = 2 });
            idb.Types.Add(new Idb.Type { Ptr = 0x1002, Name = "unsigned char", Kind = Debug_Constant.ST_UChar, Size = 1 });
            idb.Types.Add(new Idb.Type { Ptr = 0x1003, Name = "char", Kind = Debug_Constant.ST_Char, Size = 1 });
            // point's Child is its first member, x; x's Sibling is y; each member's Child is its
            // type, so Size 3 is char 1 plus int 2, with y at Offset 1.
            idb.Types.Add(new Idb.Type { Ptr = 0x1004, Name = "point", Kind = Debug_Constant.ST_Struct, Size = 3, Child = 0x1005 });
            idb.Types.Add(new Idb.Type { Ptr = 0x1005, Name = "x", Offset = 0, Sibling = 0x1006, Child = 0x1003 });
            idb.Types.Add(new Idb.Type { Ptr = 0x1006, Name = "y", Offset = 1, Child = 0x1001 });
            // Four one-byte chars, Size 4.
            idb.Types.Add(new Idb.Type { Ptr = 0x1007, Kind = Debug_Constant.ST_Array | Debug_Constant.ST_Char, Size = 4, Dim = 4, Child = 0x1003 });
            // msg's pointer type points through 0x1009 to char.
            idb.Types.Add(new Idb.Type { Ptr = 0x1008, Kind = Debug_Constant.ST_Pointer2, Size = 2, Child = 0x1009 });
            idb.Types.Add(new Idb.Type { Ptr = 0x1009, Child = 0x1003 });
            idb.Types.Add(new Idb.Type { Ptr = 0x100A, Name = "sbit", Kind = Debug_Constant.ST_SBit, Size = 1 });

            // Section Size is in bytes and Address in words: 0x20 bytes cover words 0x00 to 0x0F,
            // and main's 0x40 bytes cover words 0x10 to 0x2F.
            Idb.Section startup = new Idb.Section { Ptr = 0x2001, Name = "_STARTUP", Address = 0x00, Size = 0x20 };
            Idb.Section main = new Idb.Section { Ptr = 0x2002, Name = "MAIN", Address = MainAddress, Size = 0x40, Bucket = 0x5003 };
            Idb.Section add = new Idb.Section { Ptr = 0x2003, Name = "ADD", Address = AddAddress, Size = 0x20, Bucket = 0x5004 };
            main.Symbols.Add(new Idb.Symbol { Ptr = 0x3001, Name = "g_counter", Value = GCounter, TypePtr = 0x1001, Bucket = 0x5001 });
            main.Symbols.Add(new Idb.Symbol { Ptr = 0x3002, Name = "g_flags", Value = 0x22, TypePtr = 0x1002, Bucket = 0x5002 });
            main.Symbols.Add(new Idb.Symbol { Ptr = 0x3003, Name = "g_point", Value = GPoint, TypePtr = 0x1004, Bucket = 0x5001 });
            main.Symbols.Add(new Idb.Symbol { Ptr = 0x3004, Name = "g_buf", Value = GBuf, TypePtr = 0x1007, Bucket = 0x5001 });
            main.Symbols.Add(new Idb.Symbol { Ptr = 0x3005, Name = "msg", Value = Msg, TypePtr = 0x1008, Bucket = 0x5001 });
            // The local is stored as main$i_1 and shown as i.
            main.Symbols.Add(new Idb.Symbol { Ptr = 0x3006, Name = "main$i_1", Value = LocalI, TypePtr = 0x1003, Bucket = 0x5003 });
            // Bit address 0x2E * 8 + 3 = 371.
            main.Symbols.Add(new Idb.Symbol { Ptr = 0x3007, Name = "g_bit", Value = GBitByte * 8 + 3, TypePtr = 0x100A, Bucket = 0x5001 });
            // Bucket 0 is none of the buckets added below.
            main.Symbols.Add(new Idb.Symbol { Ptr = 0x3008, Name = "TMP0", Value = 0x31, TypePtr = 0x1002, Bucket = 0 });
            int[][] main_lines = { new[] { 10, 0x10 }, new[] { 11, Line11 }, new[] { 12, Line12 }, new[] { 13, Line13 }, new[] { 14, Line14 }, new[] { 15, Line15 } };
            int[][] add_lines = { new[] { 4, AddAddress }, new[] { 5, 0x32 }, new[] { 6, 0x35 } };
            // Line Ptrs are handed out in order, 0x4001 to 0x4006 for main and 0x4007 to 0x4009
            // for add, and the bucket Lines lists repeat them.
            uint ptr = 0x4001;
            foreach (int[] l in main_lines) main.Lines.Add(new Idb.Line { Ptr = ptr++, Number = l[0], Address = l[1], File = Source });
            foreach (int[] l in add_lines) add.Lines.Add(new Idb.Line { Ptr = ptr++, Number = l[0], Address = l[1], File = Source });
            idb.Sections.AddRange(new[] { startup, main, add });

            // Buckets nest as module 0x5001, then file 0x5002, then main 0x5003 and add 0x5004;
            // Start and End are source line ranges, 9 to 16 for main.
            idb.Buckets.Add(new Idb.Bucket { Ptr = 0x5001, Id = Debug_Constant.BUCKET_TYPE_MODULE, Start = 0, End = 100000, File = Source,
                Children = { 0x5002 }, Symbols = { 0x3001, 0x3003, 0x3004, 0x3005, 0x3007 } });
            idb.Buckets.Add(new Idb.Bucket { Ptr = 0x5002, Id = Debug_Constant.BUCKET_TYPE_FILE, Start = 1, End = 100, File = Source, Parent = 0x5001,
                Children = { 0x5003, 0x5004 }, Symbols = { 0x3002 } });
            idb.Buckets.Add(new Idb.Bucket { Ptr = 0x5003, Id = 1, Start = 9, End = 16, File = Source, Function = "main", Section = 0x2002, Parent = 0x5002,
                Symbols = { 0x3006 }, Lines = { 0x4001, 0x4002, 0x4003, 0x4004, 0x4005, 0x4006 } });
            idb.Buckets.Add(new Idb.Bucket { Ptr = 0x5004, Id = 2, Start = 3, End = 7, File = Source, Function = "add", Section = 0x2003, Parent = 0x5002,
                Lines = { 0x4007, 0x4008, 0x4009 } });
            idb.Write(IdbFile);
        }

        /// <summary>The metadata 011 (EVMERIAProjectConfig) passes for the ICD debugger, boxed as it boxes them.</summary>
        public Metadata Metadata(int device_type, OnProgressCallback progress)
        {
            Metadata md = new Metadata();
            md.SetMetadata("ChipName", "HR7P169");
            md.SetMetadata("DebuggerType", 8);
            md.SetMetadata("RomSize", RomSize);
            md.SetMetadata("RamSize", (uint)0x100);
            // Per-device entries are keyed by device_type, so each dictionary holds one entry, for
            // that type.
            md.SetMetadata("ChipInfo", new Dictionary<int, string> { { device_type, "5A5A010203040506" } });
            md.SetMetadata("TimingFile", new Dictionary<int, string> { { device_type, Timing } });
            // The range 0 to 0x3F covers the 0x40 bytes of the timing file.
            md.SetMetadata("TimingAddress", new Dictionary<int, Tuple<int, int>> { { device_type, Tuple.Create(0, 0x3F) } });
            md.SetMetadata("FirmwareFile", Firmware);
            md.SetMetadata("FirmVersion", new Dictionary<int, int> { { device_type, 0x0105 } });
            // Matches the EEPROM record written at 0x4000 with 16 bytes.
            md.SetMetadata("EEPRomAddr", 0x4000);
            md.SetMetadata("EEPRomType", 2);
            md.SetMetadata("EEPRomSize", Eeprom.Length);
            md.SetMetadata("HexFile", Hex);
            // Config word 1 (bytes 2-3, high byte first) = 0x3FF7: bit 3, the debug bit, is clear.
            md.SetMetadata("ConfigWord", "FFFF3FF7");
            // Word 1, bit 3: the bit the config word above leaves clear.
            md.SetMetadata("DebugBit", "1;3");
            md.SetMetadata("ConditionBreakpoint", "");
            md.SetMetadata("DebugInterrupt", false);
            md.SetMetadata("VerifyAfterDownload", true);
            // The pool size that the breakpoint pool fact fills.
            md.SetMetadata("BreakpointCount", 4);
            md.SetMetadata("SFRRange", new List<Tuple<int, int>> { Tuple.Create(0x00, 0x10) });
            md.SetMetadata("OperationSetting", (byte)0);
            md.SetMetadata("InstBits", "16");
            md.SetMetadata("SkipDownloadHex", 0);
            // Without a callback, no ProgressCallback key is set at all.
            if (progress != null)
            {
                md.SetMetadata("ProgressCallback", progress);
            }
            md.SetMetadata("IDBFile", IdbFile);
            md.SetMetadata("PtrLength", 2);
            md.SetMetadata("Processor", "HR7P169");
            md.SetMetadata("ProcessFile", ProcessorIni);
            return md;
        }

        public void Dispose()
        {
            // Only IOException is swallowed; any other failure from the delete propagates.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
