/*
 * Builds the MI download command, which takes no options, and judges its reply only by the generic
 * MIInfo done state.
 */
using System;

namespace draleLia.iDebugger32.MICmd
{
    class TargetDownload : Command
    {
        public TargetDownload(CmdPara cmd_para)
        {
            my_cmd_para = cmd_para;
        }

        public override String Generate()
        {
            return Generate(my_cmd_para);
        }

        public override String Generate(CmdPara cmd_para)
        {

            string opt = "";
            String cmd = "" + "-target-download " + opt;

            return cmd;
        }

        /// <summary>
        /// Uses the base MIInfo, so nothing specific to this command is read from the reply.
        /// </summary>
        public override Boolean Check(MI.MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MI.MIInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
