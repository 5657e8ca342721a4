/*
 * Builds the MI -break-delete command from parameter slot 14 of a CmdPara, and counts the reply as
 * done when a generic MIInfo over it reports completion.
 */
using System;
using WeldeLia;
using draleLia.iDebugger32.MI;
namespace draleLia.iDebugger32.MICmd
{
    internal class BreakDelete : Command
    {
        public BreakDelete(CmdPara cmd_para)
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
            object oval = cmd_para.GetVal(14);

			// breakpoint number
			if (oval != null)
			{
			    // The slot must hold a boxed int, because the cast throws for any other type. For
			    // example, 3 yields "-break-delete 3".
			    para += System.Convert.ToString((int)oval);
			}
			else
			{
			    throw new Exception("-break-delete: location is invalid");
			}

            return "-break-delete " + para ;
        }

        override public bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfo(output);

            return my_mi_info.IsDone();
        }
    }
}
