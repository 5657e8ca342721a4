/*
 * Wraps the reply to a format change on variable objects. It parses nothing from the text and
 * exposes only what MIInfo itself offers.
 */
namespace draleLia.iDebugger32.MI
{
    class MIVarSetGFormatInfo : MIInfo
    {
        public MIVarSetGFormatInfo(MIOutput record)
        {
            miOutput = record;
            Parse();
        }

        private void Parse()
        {
            if (IsDone() == true)
            {
                MIOutput output = GetMIOutput();
                string ori_txt = output.GetOriTxt();
            }
        }
    }
}
