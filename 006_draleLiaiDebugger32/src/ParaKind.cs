/*
 * Gives seven CmdPara key constants P_ names; each is a const copy of the key it is assigned, so
 * either spelling selects the same CmdPara parameter.
 */
using draleLia.iDebugger32.MICmd;

namespace draleLia.iDebugger32.ME
{
    /// <summary>
    /// The CmdPara keys under the names DeviceController uses.
    /// </summary>
    internal static class ParaKind
    {
        public const uint P_command = CmdPara.K_CmdLn;
        public const uint P_parameter = CmdPara.K_Port;
        public const uint P_address = CmdPara.K_ProcMemoryStart;
        public const uint P_size = CmdPara.k_ProcMemorySize;
        public const uint P_mode = CmdPara.K_ProcMemoryData;
        public const uint P_csr_list = CmdPara.K_RegNames;
        public const uint P_csr_map = CmdPara.K_CSRMap;
    }
}
