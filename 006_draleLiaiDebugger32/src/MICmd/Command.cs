/*
 * Base for GDB/MI commands. Generate builds the text to send, Check judges the parsed reply, and
 * the fields hold the reply and the command parameters.
 */
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
	public abstract class Command
	{
        protected Command() { }
        public abstract string Generate();
        public abstract string Generate(CmdPara cmd_para);

        public abstract bool Check(MIOutput output);

        public MIOutput my_mi_output;

        public MIInfo my_mi_info;

        protected CmdPara my_cmd_para = null;
	}
}
