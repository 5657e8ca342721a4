/*
 * Maps debugger register ids to names and back for one target core at a time. Each Init method
 * builds a fresh pair of static dictionaries and replaces whatever an earlier Init left, so every
 * lookup follows the last core chosen. GetRegName and GetRegId read those tables. IsStartWithReg
 * uses GetRegId to tell whether a command line opens with a register name. One of the Init methods
 * must run before any lookup, because both tables start out null.
 */
using System;
using System.Collections.Generic;

namespace draleLia.iDebugger32
{
    class CoreRegInfo
    {
        /// <summary>
        /// Shared by every caller in the process. id_to_name holds one display name per id, while
        /// name_to_id may hold several names for the same id.
        /// </summary>
        private static Dictionary<int, string> id_to_name = null;
        private static Dictionary<string, int> name_to_id = null;

        /// <summary>
        /// Returns an empty string for an id the current table lacks. For example, ids 16 to 31 are
        /// missing after InitRV32EReg, which jumps from 15 straight to pc at 32.
        /// </summary>
        internal static String GetRegName(int id)
        {
            if (id_to_name.ContainsKey(id) == true)
                return id_to_name[id];
            return "";
        }

        /// <summary>
        /// Lookup is exact and case-sensitive. Under InitCortexM0Reg, "msp" and "MSP" both give 17
        /// only because both spellings are entered, while "Msp" gives -1.
        /// </summary>
        internal static int GetRegId(string name)
        {
            if (name_to_id.ContainsKey(name) == true)
                return name_to_id[name];
            return -1;
        }

        /// <summary>
        /// Returns the id of the first space-separated word, or -1 when that word is not a register
        /// or there is no space at all. For example, "sp 0x100" gives 2 after either RV32 Init and
        /// 13 after InitCortexM0Reg, while a bare "sp" gives -1 because IndexOf finds no space.
        /// </summary>
        internal static int IsStartWithReg(string str)
        {
            // Trimming first keeps a leading blank from putting the first space at index 0, which
            // would make the first word empty.
            str = str.Trim();
            int i = str.IndexOf(' ');
            if (i == -1) return -1;
            str = str.Substring(0, i);
            return GetRegId(str);
        }

        /// <summary>
        /// Only ids 0 to 15 exist here, plus pc at 32, so pc has the same id under both RV32
        /// tables.
        /// </summary>
        internal static void InitRV32EReg()
        {
            id_to_name = new Dictionary<int, string>();
            id_to_name[0] = "r0";
            id_to_name[1] = "ra";
            id_to_name[2] = "sp";
            id_to_name[3] = "gp";
            id_to_name[4] = "tp";
            id_to_name[5] = "t0";
            id_to_name[6] = "t1";
            id_to_name[7] = "t2";
            id_to_name[8] = "fp";
            id_to_name[9] = "s1";
            id_to_name[10] = "a0";
            id_to_name[11] = "a1";
            id_to_name[12] = "a2";
            id_to_name[13] = "a3";
            id_to_name[14] = "a4";
            id_to_name[15] = "a5";
            id_to_name[32] = "pc";

            name_to_id = new Dictionary<string, int>();
            name_to_id["r0"] = 0;
            name_to_id["ra"] = 1;
            name_to_id["sp"] = 2;
            name_to_id["gp"] = 3;
            name_to_id["tp"] = 4;
            name_to_id["t0"] = 5;
            name_to_id["t1"] = 6;
            name_to_id["t2"] = 7;
            name_to_id["fp"] = 8;
            // s0 is an extra name for id 8. Since id_to_name[8] is "fp", GetRegId("s0") followed
            // by GetRegName gives back "fp", not "s0".
            name_to_id["s0"] = 8;
            name_to_id["s1"] = 9;
            name_to_id["a0"] = 10;
            name_to_id["a1"] = 11;
            name_to_id["a2"] = 12;
            name_to_id["a3"] = 13;
            name_to_id["a4"] = 14;
            name_to_id["a5"] = 15;
            name_to_id["pc"] = 32;
        }

        /// <summary>
        /// Fills ids 0 to 31 with one name each and adds pc at 32; the first sixteen names match
        /// InitRV32EReg.
        /// </summary>
        internal static void InitRV32IReg()
        {
            id_to_name = new Dictionary<int, string>();
            id_to_name[0] = "r0";
            id_to_name[1] = "ra";
            id_to_name[2] = "sp";
            id_to_name[3] = "gp";
            id_to_name[4] = "tp";
            id_to_name[5] = "t0";
            id_to_name[6] = "t1";
            id_to_name[7] = "t2";
            id_to_name[8] = "fp";
            id_to_name[9] = "s1";
            id_to_name[10] = "a0";
            id_to_name[11] = "a1";
            id_to_name[12] = "a2";
            id_to_name[13] = "a3";
            id_to_name[14] = "a4";
            id_to_name[15] = "a5";
            id_to_name[16] = "a6";
            id_to_name[17] = "a7";
            id_to_name[18] = "s2";
            id_to_name[19] = "s3";
            id_to_name[20] = "s4";
            id_to_name[21] = "s5";
            id_to_name[22] = "s6";
            id_to_name[23] = "s7";
            id_to_name[24] = "s8";
            id_to_name[25] = "s9";
            id_to_name[26] = "s10";
            id_to_name[27] = "s11";
            id_to_name[28] = "t3";
            id_to_name[29] = "t4";
            id_to_name[30] = "t5";
            id_to_name[31] = "t6";
            id_to_name[32] = "pc";

            name_to_id = new Dictionary<string, int>();
            name_to_id["r0"] = 0;
            name_to_id["ra"] = 1;
            name_to_id["sp"] = 2;
            name_to_id["gp"] = 3;
            name_to_id["tp"] = 4;
            name_to_id["t0"] = 5;
            name_to_id["t1"] = 6;
            name_to_id["t2"] = 7;
            name_to_id["fp"] = 8;
            name_to_id["s0"] = 8;
            name_to_id["s1"] = 9;
            name_to_id["a0"] = 10;
            name_to_id["a1"] = 11;
            name_to_id["a2"] = 12;
            name_to_id["a3"] = 13;
            name_to_id["a4"] = 14;
            name_to_id["a5"] = 15;
            name_to_id["a6"] = 16;
            name_to_id["a7"] = 17;
            name_to_id["s2"] = 18;
            name_to_id["s3"] = 19;
            name_to_id["s4"] = 20;
            name_to_id["s5"] = 21;
            name_to_id["s6"] = 22;
            name_to_id["s7"] = 23;
            name_to_id["s8"] = 24;
            name_to_id["s9"] = 25;
            name_to_id["s10"] = 26;
            name_to_id["s11"] = 27;
            name_to_id["t3"] = 28;
            name_to_id["t4"] = 29;
            name_to_id["t5"] = 30;
            name_to_id["t6"] = 31;
            name_to_id["pc"] = 32;
        }

        /// <summary>
        /// Here pc is id 15, not 32 as in the RV32 tables, and ids stop at 20. A pc id obtained
        /// under one core therefore names a different register, or none, after switching cores.
        /// </summary>
        internal static void InitCortexM0Reg()
        {
            id_to_name = new Dictionary<int, string>();
            id_to_name[0] = "r0";
            id_to_name[1] = "r1";
            id_to_name[2] = "r2";
            id_to_name[3] = "r3";
            id_to_name[4] = "r4";
            id_to_name[5] = "r5";
            id_to_name[6] = "r6";
            id_to_name[7] = "r7";
            id_to_name[8] = "r8";
            id_to_name[9] = "r9";
            id_to_name[10] = "r10";
            id_to_name[11] = "r11";
            id_to_name[12] = "r12";
            id_to_name[13] = "sp";
            id_to_name[14] = "lr";
            id_to_name[15] = "pc";
            id_to_name[16] = "xpsr";
            id_to_name[17] = "MSP";
            id_to_name[18] = "PSP";
            id_to_name[19] = "PRIMASK";
            id_to_name[20] = "CONTROL";

            name_to_id = new Dictionary<string, int>();
            name_to_id["r0"] = 0;
            name_to_id["r1"] = 1;
            name_to_id["r2"] = 2;
            name_to_id["r3"] = 3;
            name_to_id["r4"] = 4;
            name_to_id["r5"] = 5;
            name_to_id["r6"] = 6;
            name_to_id["r7"] = 7;
            name_to_id["r8"] = 8;
            name_to_id["r9"] = 9;
            name_to_id["r10"] = 10;
            name_to_id["r11"] = 11;
            name_to_id["r12"] = 12;
			name_to_id["sp"] = 13;
            name_to_id["lr"] = 14;
            name_to_id["pc"] = 15;
            name_to_id["xpsr"] = 16;
			// cpsr and the lowercase spellings below are input-only aliases; id_to_name still
			// returns xpsr and the uppercase MSP, PSP, PRIMASK and CONTROL.
			name_to_id["cpsr"] = 16;
            name_to_id["MSP"] = 17;
			name_to_id["msp"] = 17;
            name_to_id["PSP"] = 18;
			name_to_id["psp"] = 18;
            name_to_id["PRIMASK"] = 19;
			name_to_id["primask"] = 19;
            name_to_id["CONTROL"] = 20;
			name_to_id["control"] = 20;
        }
    }
}
