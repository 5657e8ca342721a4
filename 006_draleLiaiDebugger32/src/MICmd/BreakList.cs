/*
 * Builds the MI -break-list command without arguments and judges its reply with a generic MIInfo.
 * Any CmdPara passed in is ignored.
 */
using WeldeLia;

using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    internal class BreakList : Command
    {
        public BreakList(CmdPara cmd_para)
        {
            my_cmd_para = cmd_para;
        }

        override public string Generate()
        {
            return Generate(my_cmd_para);
        }

        override public string Generate(CmdPara cmd_para)
        {
            string para = "";
           
            // para stays empty, so the command text is always "-break-list " with a trailing
            // space.
            return "-break-list " + para ;
        }

        override public bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfo(output);

            return my_mi_info.IsDone();
        }
    }
}
