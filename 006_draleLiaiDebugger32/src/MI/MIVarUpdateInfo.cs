/*
 * Derives two flags from a completed var-update reply by searching its raw text rather than the
 * parsed results.
 */
using System;

namespace draleLia.iDebugger32.MI
{
    class MIVarUpdateInfo : MIInfo
    {
        // 如果 var_create 创建的变量绑定到一个可变类型（如 "int *"）的一个表达式，
        // var_updata 返回 type_changed = true
        private bool type_changed;

        // 如果变量在域中，返回 1；
        // 如果超出了域或返回 invalid，则返回 -1 。
        // 如果没有返回 in_scope，则为 0。
        private int in_scope;

        public MIVarUpdateInfo(MIOutput record)
        {
            miOutput = record;
            // These defaults remain when the reply is not done, since Parse then sets nothing.
            type_changed = false;
            in_scope = 0;
            Parse();
        }

        public bool GetTypeChanged()
        {
            return type_changed;
        }

        /// <summary>
        /// return like above
        /// </summary>
        /// <returns></returns>
        public int GetInScope()
        {
            return in_scope;
        }


        /// <summary>
        /// Any occurrence anywhere in the text counts, so with several variables in one reply, a
        /// single match sets the flag. The false/invalid test runs after the true test, so -1 wins
        /// when both appear.
        /// </summary>
        private void Parse()
        {
            if (IsDone())
            {
                MIOutput ori_output = GetMIOutput();
                string res = ori_output.GetOriTxt();

                if (res.IndexOf("type_changed=\"true\"") != -1)
                {
                    type_changed = true;
                }

                if (res.IndexOf("in_scope=\"true\"") != -1)
                {
                    in_scope = 1;
                }

                if (res.IndexOf("in_scope=\"false\"") != -1 || res.IndexOf("in_scope=\"invalid\"") != -1)
                {
                    in_scope = -1;
                }
            }
        }
    }
}
