/*
 * Builds -stack-list-variables with the text of parameter slot 23 as its argument, and parses the
 * reply into MIStackListVariablesInfo.
 */
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    internal class StackListVariables: Command
    {
        public StackListVariables(CmdPara cmd_para)
        {
            my_cmd_para = cmd_para;
        }

        override public string Generate()
        {
            return Generate(my_cmd_para);
        }

        override public string Generate(CmdPara cmd_para)
        {
            object oval = cmd_para.GetVal(23);
            // Slot 23 must be set, because a null value makes ToString throw a
            // NullReferenceException rather than a descriptive error.
            string para = oval.ToString();

            return "-stack-list-variables " + para;
        }

        override public bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIStackListVariablesInfo(output);

            return my_mi_info.IsDone();
        }
    }
}
