/*
 * Sends raw command text from parameter 20, padded with spaces: "info reg" becomes " info reg  ",
 * and with no parameter the command is a single space. The reply counts as success when it is
 * done.
 */
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    internal class Other : Command
    {
        public Other(CmdPara cmd_para)
        {
            my_cmd_para = cmd_para;
        }

        public override string Generate()
        {
            return Generate(my_cmd_para);
        }

        public override string Generate(CmdPara cmd_para)
        {
            string option = "";
            string txt = "";
             object val = cmd_para.GetVal(20u);
             if (val != null)
             {
                 option = option + ' ' + (string)val + ' ';
             }

             return option + ' ' + txt;
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
