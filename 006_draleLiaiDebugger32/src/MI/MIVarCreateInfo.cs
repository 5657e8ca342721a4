/*
 * Reads a variable-creation reply, shaped as in the template comment below, into a name, a child
 * count and a type, and hands these out as an MIVar. Parse runs once, in the constructor, and only
 * when the reply is done. A missing result record or an unparsable numchild leaves the defaults:
 * empty strings and 0.
 */
using System;

namespace draleLia.iDebugger32.MI
{
    internal class MIVarCreateInfo : MIInfo
    {
        public MIVarCreateInfo(MIOutput record)
        {
            this.miOutput = record;
            in_scope = 0;
            Parse();
        }
        /// <summary>
        /// The MIVar is built on first request and cached, so later calls return the same object
        /// even if they come after other changes.
        /// </summary>
        public MIVar GetMIVar()
        {
            if (child == null)
                child = new MIVar(name, num_child, type);
            return child;
        }
        public string GetName()
        {
            return name;
        }
        /// <summary>
        /// A status of 0 only reads the current value; any other value replaces it.
        /// ChangeInScope(2) stores and returns 2, and a later ChangeInScope(0) still returns 2.
        /// </summary>
        public int ChangeInScope(int status)
        {
            if(0 != status)
                in_scope = status;
            return in_scope; //default 0 
        }

        //template
        //^done,name="var8",numchild="0",value="0x20001946 <__rt_heap+4550> \"?*?{\001\027 \"",type="unsigned char *",thread-id="0"
        private void Parse()
        {
            if(IsDone())
            {
                MIOutput out_put = GetMIOutput();
                MIResultRecord out_record = out_put.GetMIResultRecord();
                if(out_record != null)
                {//should always be a tuple list
                    MIResult[] results = out_record.GetMIResults();
                    for (int i = 0; i < results.Length; i++)
                    {
                        string var = results[i].GetVariable();
                        MIValue val = results[i].GetMIValue();
                        string val_str = "";
                        if (val.GetType().Name == "MIConst")
                            val_str = ((MIConst)val).GetString();
                        // Results other than name, numchild and type, such as value and thread-id
                        // in the template, are ignored.
                        if(var.StartsWith("name"))
                        {
                            name = val_str;
                        }
                        else if(var.StartsWith("numchild"))
                        {
                            try
                            {
                                num_child = Convert.ToInt32(val_str.Trim());
                            }
                            catch(Exception)
                            {
                            }
                        }
                        else if(var.StartsWith("type"))
                        {
                            type = val_str;
                        }
                    }
                }
            }
        }

        private int num_child = 0;
        private string name = "";
        private string type = "";
        private MIVar child = null;
        private int in_scope;
    }
}
