/*
 * Turns the result record of a breakpoint or watchpoint insert into MIBreakpoint objects. Parsing
 * runs lazily on the first GetMIBreakpoints call and always stores an array. The array is empty
 * when the reply is not done or has no result record, so parsing happens only once. Each result
 * whose name starts with wpt, bkpt, hw-awpt or hw-rwpt and whose value is an MITuple becomes one
 * entry, flagged with the matching watchpoint kind and marked enabled; other results are skipped.
 */
using System;
using System.Collections.Generic;

namespace draleLia.iDebugger32.MI
{
    public class MIBreakInsertInfo:MIInfo
    {
        private MIBreakpoint[] breakpoints;
        private void Parse()
        {
            List<MIBreakpoint> aList = new List<MIBreakpoint>();

            if (IsDone())
            {
                MIOutput output = GetMIOutput();
                MIResultRecord rr = output.GetMIResultRecord();
                if (rr != null)
                {
                    MIResult[] results = rr.GetMIResults();

                    for (int i = 0; i < results.Length; i++)
                    {
                        String var = results[i].GetVariable();
                        MIValue val = results[i].GetMIValue();

                        MIBreakpoint b = null;
                        if (var.StartsWith("wpt"))//写监视点
                        {
                            // Compares the runtime class name, so only a value whose class is
                            // named exactly MITuple is accepted.
                            if (val.GetType().Name == "MITuple")
                            {
                                b = new MIBreakpoint((MITuple)val);
                                // Enabled is forced true after construction, replacing whatever
                                // the tuple's enabled field set.
                                b.SetEnabled(true);
                                b.SetWriteWatchpoint(true);
                            }
                        }
                        else if (var.StartsWith("bkpt"))//断点
                        {
                            if (val.GetType().Name == "MITuple")
                            {
                                b = new MIBreakpoint((MITuple)val);
                                b.SetEnabled(true);
                            }
                        }
                        else if (var.StartsWith("hw-awpt"))//访问监视点
                        {
                            if (val.GetType().Name == "MITuple")
                            {
                                b = new MIBreakpoint((MITuple)val);
                                b.SetAccessWatchpoint(true);
                                b.SetEnabled(true);
                            }
                        }
                        else if (var.StartsWith("hw-rwpt"))//读监视点
                        {
                            if (val.GetType().Name == "MITuple")
                            {
                                b = new MIBreakpoint((MITuple)val);
                                b.SetReadWatchpoint(true);
                                b.SetEnabled(true);
                            }
                        }

                        if (b != null)
                        {
                            aList.Add(b);
                        }
                    }

                }
            }

            //转变存储形式
            breakpoints = aList.ToArray();
        }

        public MIBreakInsertInfo(MIOutput record)
        {
            miOutput = record;
        }

        /// <summary>
        /// Later calls return the cached array, which is never null after the first call.
        /// </summary>
        public MIBreakpoint[] GetMIBreakpoints()
        {
            if (breakpoints == null)
                Parse();
            return breakpoints;
        }
    }
}
