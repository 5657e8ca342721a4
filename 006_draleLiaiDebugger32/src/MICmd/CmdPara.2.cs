/*
 * Holds a command's arguments as a map from numeric keys to boxed values, filled by chained Add
 * calls and read by each command's Generate.
 */
using System.Collections.Generic;

namespace draleLia.iDebugger32.MICmd
{
    //控制命令的参数,通过Add给它添加需要的参数
    public class CmdPara
    {
        public CmdPara()
        {
            para = new Dictionary<uint, object>();
        }

        /// <summary>
        /// Adding an existing key replaces its value; returning this allows chains such as new
        /// CmdPara().Add(CmdPara.K_BreakNumber, 3).
        /// </summary>
        public CmdPara Add(uint id, object val)
        {
            para[id] = val;
            return this;
        }

        public void Clear()
        {
            para.Clear();
        }

        /// <summary>
        /// A missing key yields null, which the commands treat as an absent argument.
        /// </summary>
        public object GetVal(uint id)
        {
            if (para.ContainsKey(id))
            {
                return para[id];
            }
            else
                return null;
        }



        /// <summary>
        /// These int constants are non-negative, so they convert implicitly to the uint keys; each
        /// command reads only the keys it needs and casts the value to the type it expects, string
        /// or int.
        /// </summary>
        public const int K_BreakInsertLoc = 0;
        public const int K_ProcMemoryStart = 1;
        public const int k_ProcMemorySize = 2;
        public const int K_VarName = 3;
        public const int K_VarObjName = 4;
        public const int K_VarFullName = 5;
        public const int K_ListMode = 6;
        public const int K_DasmStart = 7;
        public const int K_DasmEnd = 8;
        public const int K_LineInfoAddress = 9;
        public const int K_LineInfoFunction = 10;
        public const int K_FileName = 11;
        public const int K_LineNum = 12;
        public const int K_BreakInsertHardBP = 13;//硬件断点
        public const int K_BreakNumber = 14;
        public const int K_VarExpr = 15;
        public const int K_Port = 16;
        public const int K_ProcMemoryData = 17;
        public const int K_RegValue = 18;
        public const int K_TargetCmd = 19;
        public const int K_CmdLn = 20;
        public const int K_RegNames = 21;
        public const int K_CSRMap = 22;
        public const int K_GetVariableType = 23;
        public const int K_VarFormat = 24;
        public const int K_BreakInsertSoftBP = 25;//软件断点

        Dictionary<uint, object> para = null;
    };
}
