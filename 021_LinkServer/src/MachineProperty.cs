namespace LinkServer
{
    /// <summary>
    /// What a GDB server tells the GDB client about the machine. Both GDB servers use this one
    /// class: LinkServer (021) and JLinkServer (020, which compiles this file as a linked item).
    /// The qSupported handler records what the client said it supports. The qXfer handler sends
    /// TargetDescription as the reply to "qXfer:features:read:target.xml".
    /// </summary>
    internal class MachineProperty
    {
        /// <summary>The client sent "multiprocess+" in qSupported.</summary>
        public bool MultiProcess;

        /// <summary>The client sent "qRelocInsn+" in qSupported.</summary>
        public bool GDBSupportsqRelocInsn;

        /// <summary>
        /// GDB target description of the Cortex-M register set. It matches the 92-byte 'g' reply
        /// that both servers send: r0-r12, sp, lr, pc, then xpsr, msp, psp, primask, basepri,
        /// faultmask and control, each 32 bits. GDB orders the 'g' packet by these register
        /// numbers, and the numbers also carry the 'p'/'P' convention of both servers, where
        /// registers above 15 sit 9 numbers higher than their place in the 'g' packet
        /// (xpsr = 25 = 0x19, msp = 0x1A, psp = 0x1B, primask = 0x1C, control = 0x1F).
        /// </summary>
        public char[] TargetDescription = TargetXml.ToCharArray();

        public const string TargetXml =
            "<?xml version=\"1.0\"?>" +
            "<!DOCTYPE target SYSTEM \"gdb-target.dtd\">" +
            "<target version=\"1.0\">" +
            "<architecture>arm</architecture>" +
            "<feature name=\"org.gnu.gdb.arm.m-profile\">" +
            "<reg name=\"r0\" bitsize=\"32\" regnum=\"0\" type=\"uint32\" group=\"general\"/>" +
            "<reg name=\"r1\" bitsize=\"32\" regnum=\"1\" type=\"uint32\" group=\"general\"/>" +
            "<reg name=\"r2\" bitsize=\"32\" regnum=\"2\" type=\"uint32\" group=\"general\"/>" +
            "<reg name=\"r3\" bitsize=\"32\" regnum=\"3\" type=\"uint32\" group=\"general\"/>" +
            "<reg name=\"r4\" bitsize=\"32\" regnum=\"4\" type=\"uint32\" group=\"general\"/>" +
            "<reg name=\"r5\" bitsize=\"32\" regnum=\"5\" type=\"uint32\" group=\"general\"/>" +
            "<reg name=\"r6\" bitsize=\"32\" regnum=\"6\" type=\"uint32\" group=\"general\"/>" +
            "<reg name=\"r7\" bitsize=\"32\" regnum=\"7\" type=\"uint32\" group=\"general\"/>" +
            "<reg name=\"r8\" bitsize=\"32\" regnum=\"8\" type=\"uint32\" group=\"general\"/>" +
            "<reg name=\"r9\" bitsize=\"32\" regnum=\"9\" type=\"uint32\" group=\"general\"/>" +
            "<reg name=\"r10\" bitsize=\"32\" regnum=\"10\" type=\"uint32\" group=\"general\"/>" +
            "<reg name=\"r11\" bitsize=\"32\" regnum=\"11\" type=\"uint32\" group=\"general\"/>" +
            "<reg name=\"r12\" bitsize=\"32\" regnum=\"12\" type=\"uint32\" group=\"general\"/>" +
            "<reg name=\"sp\" bitsize=\"32\" regnum=\"13\" type=\"data_ptr\" group=\"general\"/>" +
            "<reg name=\"lr\" bitsize=\"32\" regnum=\"14\" type=\"uint32\" group=\"general\"/>" +
            "<reg name=\"pc\" bitsize=\"32\" regnum=\"15\" type=\"code_ptr\" group=\"general\"/>" +
            "<reg name=\"xpsr\" bitsize=\"32\" regnum=\"25\" type=\"uint32\" group=\"general\"/>" +
            "</feature>" +
            "<feature name=\"org.gnu.gdb.arm.m-system\">" +
            "<reg name=\"msp\" bitsize=\"32\" regnum=\"26\" type=\"data_ptr\" group=\"system\"/>" +
            "<reg name=\"psp\" bitsize=\"32\" regnum=\"27\" type=\"data_ptr\" group=\"system\"/>" +
            "<reg name=\"primask\" bitsize=\"32\" regnum=\"28\" type=\"uint32\" group=\"system\"/>" +
            "<reg name=\"basepri\" bitsize=\"32\" regnum=\"29\" type=\"uint32\" group=\"system\"/>" +
            "<reg name=\"faultmask\" bitsize=\"32\" regnum=\"30\" type=\"uint32\" group=\"system\"/>" +
            "<reg name=\"control\" bitsize=\"32\" regnum=\"31\" type=\"uint32\" group=\"system\"/>" +
            "</feature>" +
            "</target>";
    }
}
