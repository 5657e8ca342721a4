/*
 * Turns a breakpoint number from the parameter set into a "-break-delete" command line, and judges
 * the debugger's reply by whether MIInfo reports it done.
 */
using System;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class BreakDelete : Command
    {
        public BreakDelete(CmdPara cmd_para)
        {
            my_cmd_para = cmd_para;
        }

        public override string Generate()
        {
            return Generate(my_cmd_para);
        }

        public override string Generate(CmdPara cmd_para)
        {
            string strCmd = "";
            // K_BreakNumber must hold a boxed int, or the cast below throws; number 3 yields
            // "-break-delete 3".
            object obj = cmd_para.GetVal(CmdPara.K_BreakNumber);
            if (obj != null)
            {
                strCmd += Convert.ToString((int)obj);
            }
            else
            {
                throw new Exception("-break-delete: location is invalid");
            }
            return ("-break-delete " + strCmd);
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
