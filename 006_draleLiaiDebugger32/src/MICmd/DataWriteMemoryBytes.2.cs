/*
 * Builds a "-data-write-memory-bytes" line from a start address and a data string, both required,
 * and judges the reply by MIInfo.IsDone.
 */
using System;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class DataWriteMemoryBytes : Command
    {
        public DataWriteMemoryBytes(CmdPara cmd_para)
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
            //获取开始地址
            object obj = cmd_para.GetVal(CmdPara.K_ProcMemoryStart);
            if (obj != null)
            {
                // The start address text is used as given.
                strCmd += ((string)obj) + " ";
            }
            else
            {
                throw new Exception("-data-write-memory-bytes: start address is invalid");
            }
            //获取要写入的数据
            obj = cmd_para.GetVal(CmdPara.K_ProcMemoryData);
            if (obj != null)
            {
                // The data is wrapped in double quotes without escaping; start 0x20000000 with
                // data 0a0b gives -data-write-memory-bytes 0x20000000 "0a0b" plus a trailing
                // space.
                strCmd +="\"" + (string)obj + "\" ";
            }
            else
            {
                throw new Exception("-data-write-memory-bytes: count is invalid");
            }
            return ("-data-write-memory-bytes " + strCmd);
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
