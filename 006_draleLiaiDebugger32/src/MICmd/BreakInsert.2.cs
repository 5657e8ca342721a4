/*
 * Builds a "-break-insert" line from optional breakpoint-kind text and a required location, then
 * picks a plain or a hardware ("-h") breakpoint from the address. A location without "0x" is sent
 * as given. A location with "0x" is read as hex from that point, and an address below 0x20000000
 * gets "-h". The reply is parsed by MIBreakInsertInfo.
 */
using System;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    public class BreakInsert : Command
    {
        public BreakInsert(CmdPara cmd_para)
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
            object hardBP = cmd_para.GetVal(CmdPara.K_BreakInsertHardBP);
            object obj = cmd_para.GetVal(CmdPara.K_BreakInsertSoftBP);

            // When both kind texts are set, the hard one wins; either is placed before the
            // location with a space after it.
            if (hardBP != null)
            {
                strCmd += ((string)hardBP) + " ";
            }
            else if (obj != null)
            {
                strCmd += ((string)obj) + " ";
            }

			// An address location contains "0x"; the text from there on is parsed as the address.
			obj = cmd_para.GetVal(CmdPara.K_BreakInsertLoc);

			if (obj != null)
            {
                strCmd += ((string)obj);
            }
            else
            {
                throw new Exception("-break-insert: location is invalid");
            }

            int addr;
            // With no "0x", the location is passed on as given.
            int n = obj.ToString().IndexOf("0x");
            if (n < 0)
            {
                return ("-break-insert " + strCmd);
            }
            // Convert with base 16 accepts the "0x" prefix but throws on any text after the
            // digits. Example: "*0x08000100" gives 0x08000100, which is below 0x20000000, so the
            // result is "-break-insert -h *0x08000100"; "*0x20001000" stays "-break-insert
            // *0x20001000".
            addr = Convert.ToInt32(obj.ToString().Substring(n), 16);

            //切换软件断点
            if ((uint)addr < 0x20000000)
            {
                return ("-break-insert -h " + strCmd);
            }
            else if ((uint)addr >= 0x20000000)
            {
                return ("-break-insert " + strCmd);
            }
            else return ("-break-insert");
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIBreakInsertInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
