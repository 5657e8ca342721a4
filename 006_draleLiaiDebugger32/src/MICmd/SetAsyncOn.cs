/*
 * Builds the GDB command that turns asynchronous target mode on. Check keeps the reply, wraps it
 * in MIInfo and returns whether that reports completion.
 */
using draleLia.iDebugger32.MI;


namespace draleLia.iDebugger32.MICmd
{
    class SetAsyncOn : Command
    {
        public SetAsyncOn(CmdPara cmd_para)
        {
            my_cmd_para = cmd_para;
        }

        public override string Generate()
        {
            return Generate(my_cmd_para);
        }

        public override string Generate(CmdPara cmd_para)
        {
            string results = "";

            // The parameter is ignored and results starts empty, so the text is always this
            // command with a trailing space.
            results = "set target-async on " +  results;
            return results;
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfo(output);

            return my_mi_info.IsDone();
        }
    }
}
