/*
 * Produces the fixed "-break-list " line, ignoring any parameters, and counts the command
 * successful when MIInfo reports the reply done.
 */
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class BreakList : Command
    {
        public BreakList(CmdPara cmd_para)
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
            // The empty strCmd leaves a trailing space after the command name.
            return ("-break-list " + strCmd);            
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
