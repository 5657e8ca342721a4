/*
 * Builds an "info line" console command for one location, chosen in this order of precedence: file
 * and line, then function name, then address. The reply is parsed by MIInfoLine, and success is
 * read from IsDone.
 */
using System;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class InfoLine : Command
    {
        public InfoLine(CmdPara cmd_para)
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
            object obj;

            obj = cmd_para.GetVal(CmdPara.K_FileName);

            // A file name needs a line number; without one this throws even if a function or
            // address is also set. Example: "main.c" and 42 give "info line   main.c:42".
            if (obj != null)
            {
                strCmd += " " + (string)obj + ":";
                obj = cmd_para.GetVal(CmdPara.K_LineNum);
                if (obj == null)
                    throw new Exception("info line : line number is invalid");
                strCmd += Convert.ToString((int)obj);
                return ("info line  " + strCmd);
            }
            else
            {
                obj = cmd_para.GetVal(CmdPara.K_LineInfoFunction);
                if (obj != null)
                {
                    strCmd += " " + (string)obj;
                    return ("info line  " + strCmd);
                }
                else
                {
                    obj = cmd_para.GetVal(CmdPara.K_LineInfoAddress);
                    if (obj != null)
                    {
                        // The address is an int printed in hex after "*", so 0x8000100 gives "info
                        // line   *0x8000100".
                        strCmd += " *0x" + Convert.ToString((int)obj, 16);
                        return ("info line  " + strCmd);
                    }
                    else throw new Exception("info line : location is invalid");
                }
            }
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfoLine(output);
            return my_mi_info.IsDone();
        }
    }
}
