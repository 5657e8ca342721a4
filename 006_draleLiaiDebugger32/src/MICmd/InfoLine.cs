/*
 * Builds a gdb "info line" command from a location held in CmdPara, and checks the reply by
 * parsing it into MIInfoLine.
 */
using System;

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
        /// <summary>
        /// Takes the first location present, in priority order: file with line (keys 11 and 12),
        /// then function (10), then address (9). If none is present it throws.
        /// </summary>
        public override string Generate(CmdPara cmd_para)
        {
            string line_param = "";
            object file_name = cmd_para.GetVal(11);
            if (file_name != null)
            {
                line_param += " " + ((string)file_name) + ":";
                object line_number = cmd_para.GetVal(12);
                if (line_number == null)
                    throw new Exception("info line : line number is invalid");
                // Line and address values must be boxed ints, because unboxing any other type
                // throws InvalidCastException.
                line_param += Convert.ToString((int)line_number);
                return "info line  " + line_param;
            }
            object function_name = cmd_para.GetVal(10);
            if (function_name != null)
            {
                line_param += " " + ((string)function_name);
                return "info line  " + line_param;
            }
            object address = cmd_para.GetVal(9);
            if (address != null)
            {

                // Converts to base-16 text, so 4096 becomes " *0x1000"; a negative int prints its
                // two's-complement digits, so -1 gives ffffffff.
                line_param += " *0x" + Convert.ToString((int)address, 16);
                return "info line  " + line_param;
            }
            throw new Exception("info line : location is invalid");
        }
        public override bool Check(MI.MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MI.MIInfoLine(output);
            return my_mi_info.IsDone();
        }
    }
}
