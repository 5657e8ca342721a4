/*
 * Builds the register-listing console command and wraps its reply in MIInfoReg.
 */
using System;

namespace draleLia.iDebugger32.MICmd
{
    class InfoReg : Command
    {
        public InfoReg(CmdPara cmd_para)
        {
            my_cmd_para = cmd_para;
        }

        public override String Generate()
        {
            return Generate(my_cmd_para);
        }

        /// <summary>
        /// The parameters are ignored and the option is empty, so the text is always info reg
        /// followed by a space.
        /// </summary>
        public override String Generate(CmdPara cmd_para)
        {

            string opt = "";
            String cmd = "" + "info reg " + opt;

            return cmd;
        }

        public override Boolean Check(MI.MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MI.MIInfoReg(output);
            return my_mi_info.IsDone();
        }
    }
}
