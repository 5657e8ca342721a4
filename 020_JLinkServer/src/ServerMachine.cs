/*
 * Holds the register order and regular expressions used to parse GDB remote-protocol packets: P
 * register writes, m and M memory reads and writes, and Z and z point insertions and removals.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace JLinkServer
{
    public partial class ServerMachine
    {
        #region Register Constants

        static uint CONTROL;
        /// <summary>
        /// Array position gives the J-Link register id, so R0 to R12 sit at 0 to 12, but R13 is
        /// absent, so position 13 is R14 and 15 is XPSR.
        /// </summary>
        uint[] RegIndex = new uint[] {
            (uint)JLINKARM.ARM_REG.R0,(uint)JLINKARM.ARM_REG.R1,(uint)JLINKARM.ARM_REG.R2,(uint)JLINKARM.ARM_REG.R3,(uint)JLINKARM.ARM_REG.R4,(uint)JLINKARM.ARM_REG.R5,
            (uint)JLINKARM.ARM_REG.R6,(uint)JLINKARM.ARM_REG.R7,(uint)JLINKARM.ARM_REG.R8,(uint)JLINKARM.ARM_REG.R9,(uint)JLINKARM.ARM_REG.R10,(uint)JLINKARM.ARM_REG.R11,
            (uint)JLINKARM.ARM_REG.R12,(uint)JLINKARM.ARM_REG.R14,(uint)JLINKARM.ARM_REG.R15,(uint)JLINKARM.ARM_REG.XPSR,(uint)JLINKARM.ARM_REG.MSP,
            (uint)JLINKARM.ARM_REG.PSP,(uint)JLINKARM.ARM_REG.PRIMASK,(uint)JLINKARM.ARM_REG.CONTROL
        };

        /// <summary>
        /// Register number and value accept only lowercase hex, unlike the memory patterns.
        /// </summary>
        Regex Pregex = new Regex(@"P(?<reg>[0-9a-f]+)=(?<value>[0-9a-f]+)");

        #endregion

        #region Memory Constants

        Regex mRegex = new Regex(@"m(?<address>([0-9a-fA-F]+)),(?<length>[0-9a-fA-F]+)");

        /// <summary>
        /// Data may be empty, since it uses an asterisk.
        /// </summary>
        Regex MRegex = new Regex(@"M(?<address>[0-9a-fA-F]+),(?<length>[0-9a-fA-F]+):(?<data>[0-9a-fA-F]*)");

        #endregion

        #region Breakpoints and Watchpoints

        // Keyed by type << 32 | address: gdb may put a Z0 where a Z1 already is.
        Dictionary<ulong, int> PointsHandle = new Dictionary<ulong, int>();

        /// <summary>
        /// The point type is decimal digits, while address and length are hex.
        /// </summary>
        Regex Zregex = new Regex(@"Z(?<type>[0-9]+),(?<address>[0-9a-fA-F]+),(?<length>[0-9a-fA-F]+)");

        public uint[] BP_TYPE = new uint[]{ 2, 2 };

        /// <summary>
        /// Same fields as the insertion pattern, for the lowercase removal packet.
        /// </summary>
        Regex zRegex = new Regex(@"z(?<type>[0-9]+),(?<address>[0-9a-fA-F]+),(?<length>[0-9a-fA-F]+)");

        #endregion
    }
}
