/*
 * Builds a GDB monitor command from parameter 19; "reset" gives "monitor  reset", and with no
 * parameter only "monitor " is sent. The reply counts as success when it reports done.
 */
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    internal class Monitor : Command
    {
        public Monitor(CmdPara cmd_para)
        {
            my_cmd_para = cmd_para;
        }

        public override string Generate()
        {
            return Generate(my_cmd_para);
        }

        public override string Generate(CmdPara cmd_para)
        {
            string txt = "";
            object val = cmd_para.GetVal(19u);
            if (val != null)
            {
                txt = txt + ' ' + (string)val;
            }
            return "monitor " + txt;
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
