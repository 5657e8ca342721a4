/*
 * Turns a memory-read reply into a map from start address to bytes. GetMemorys parses on its first
 * call. Parse finds each result named memory and accepts either a single tuple or a list of
 * tuples. ParseData reads begin, end and offset as hex and contents as a hex-digit string into
 * MemoryInfo entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace draleLia.iDebugger32.MI
{
    internal class MIMemoryBytes : MIInfo
    {
        /// <summary>
        /// null until the first GetMemorys call; once the list exists, Parse is not run again, even
        /// if it found nothing.
        /// </summary>
        private List<MemoryInfo> memory_list = null;
        public MIMemoryBytes(MIOutput output)
        {
            miOutput = output;
        }

        /// <summary>
        /// The caller's dictionary is replaced, not filled: it becomes a new dictionary when any
        /// block was read, or null when none was.
        /// </summary>
        public void GetMemorys(ref Dictionary<uint, byte[]>  buffer)
        {
            if (memory_list == null)
            {
                memory_list = new List<MemoryInfo>();
                Parse();
            }

            if (memory_list.Count > 0)
            {
                buffer=new Dictionary<uint, byte[]>();
                foreach (var item in memory_list)
                {
                    // Blocks with the same begin address overwrite each other, keeping the later
                    // one; a begin above uint.MaxValue makes Convert.ToUInt32 throw.
                    buffer[Convert.ToUInt32(item.begin)] = item.memory.ToArray();
                }
            }
            else
            {
                buffer = null;
            }
        }

        private void Parse()
        {
            if(IsDone())
            {
                MIOutput output=GetMIOutput();
                var record=output.GetMIResultRecord();
                if(record!=null)
                {
                    var result=record.GetMIResults();
                    for (int i = 0; i < result.Length; i++)
                    {
                        string var=result[i].GetVariable();
                        if(var.StartsWith("memory"))
                        {
                            var val=result[i].GetMIValue();
                           
                            // A value of any other type is skipped.
                            if(val.GetType().Name=="MITuple")
                            {
                                ParseData((MITuple)val);
                            }
                            if (val.GetType().Name == "MIList")
                            {
                                ParseData((MIList )val);
                            }
                        }
                    }
                }
            }
        }

        private void ParseData(MIList val)
        {
            var items = val.GetMIValues();
            foreach (var item in items)
            {
                if (item.GetType().Name == "MITuple")
                {
                    ParseData((MITuple)item);
                }
            }
        }

        /// <summary>
        /// Missing fields stay 0, and each tuple adds one MemoryInfo even if it held no contents.
        /// </summary>
        private void ParseData(MITuple val)
        {
            MemoryInfo mi = new MemoryInfo();

            var results=val.GetMIResults();
            for (int i = 0; i < results.Length; i++)
            {
                string var=results[i].GetVariable();
                if(var.StartsWith("begin"))
                {
                    var cconst=results[i].GetMIValue();
                    if(cconst.GetType().Name=="MIConst")
                    {
                       var cstr=((MIConst)cconst).GetCString();
                       mi.begin = Convert.ToInt64(cstr,16);
                    }
                }
                else if (var.StartsWith("end"))
                {
                    var cconst=results[i].GetMIValue();
                    if(cconst.GetType().Name=="MIConst")
                    {
                       var cstr=((MIConst)cconst).GetCString();
                       mi.end = Convert.ToInt64(cstr,16);
                    }
                }
                else if (var.StartsWith("offset"))
                {
                    var cconst=results[i].GetMIValue();
                    if(cconst.GetType().Name=="MIConst")
                    {
                       var cstr=((MIConst)cconst).GetCString();
                       mi.offset = Convert.ToInt64(cstr,16);
                    }
                }
                else if (var.StartsWith("contents"))
                {
                    var cconst = results[i].GetMIValue();
                    if (cconst.GetType().Name == "MIConst")
                    {
                        var cstr = ((MIConst) cconst).GetCString();
                        // Two hex digits make one byte, e.g. 0a1b gives 0x0A then 0x1B; an odd
                        // last digit is dropped.
                        for (int j = 0; j < cstr.Length / 2; j++)
                        {
                            mi.memory.Add(Convert.ToByte(cstr.Substring(j*2, 2), 16));
                        }
                    }
                }
            }

            memory_list.Add(mi);
        }
        private class MemoryInfo
        {
            public long 	begin = 0;
            public long	    end = 0;
            public long 	offset= 0;
            public List<byte> memory = new List<byte>();
        }
    }
}
