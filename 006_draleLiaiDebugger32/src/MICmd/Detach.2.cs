/*
 * Builds the console command "detach", which has no leading dash, ignores all parameters so both
 * Generate overloads give the same line, and counts the command successful when MIInfo reports the
 * reply done.
 */
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class Detach : Command
    {
        public Detach(CmdPara cmd_para)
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
            return ("detach " + strCmd);
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
