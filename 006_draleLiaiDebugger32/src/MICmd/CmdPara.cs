/*
 * A keyed bag of command parameters. Callers fill it with Add using the K_ constants, and each
 * command reads the values it needs with GetVal and casts them itself.
 */
using System.Collections.Generic;

namespace draleLia.iDebugger32.MICmd
{
    /// <summary>
    /// 这个类收集cmd需要的参数，然后传递到cmd中
    /// </summary>
    public class CmdPara
    {
        /// <summary>
        /// The keys are int constants, but as non-negative constant expressions they convert
        /// implicitly to the uint that Add and GetVal take.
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

        public const int K_BreakInsertHardBP = 13;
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

        /// <summary>
        /// Values are untyped, so a wrong type surfaces only at the command's cast.
        /// </summary>
        private Dictionary<uint, object> para;

        public CmdPara()
        {
            para = new Dictionary<uint, object>();
        }

        /// <summary>
        /// Adding an existing key replaces its value. Returning this allows chained calls such as
        /// new CmdPara().Add(CmdPara.K_VarFullName, "v").Add(...).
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
        /// 如果没有对应的参数，请返回null
        /// </summary>
        public object GetVal(uint id)
        {
            if (para.ContainsKey(id))
                return para[id];

            return null;
        }
    }
}
