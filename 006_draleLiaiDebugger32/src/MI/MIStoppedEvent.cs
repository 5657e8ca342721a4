/*
 * Wraps a stop notification taken from either an async exec record or a result record, keeping its
 * token and source record and extracting the stopped location. Parse looks for a frame result
 * holding an MITuple. When several exist the last one wins, and when none exists GetFrame returns
 * null unless SetFrame has supplied a frame.
 */
using System;

namespace draleLia.iDebugger32.MI
{
    class MIStoppedEvent
    {
        private int id;
        private MIFrame frame;
        private MIExecAsyncOutput exec;
        private MIResultRecord rr;

        public MIStoppedEvent(MIExecAsyncOutput record)
        {
            id = record.GetToken();
            exec = record;
            Parse();
        }

        public MIStoppedEvent(MIResultRecord record)
        {
            id = record.GetToken();
            rr = record;
            Parse();
        }

        public MIFrame GetFrame()
        {
            return frame;
        }

        public void SetFrame(MIFrame f)
        {
            frame = f;
        }

        public MIExecAsyncOutput GetMIExecAsyncOutput()
        {
            return exec;
        }

        public MIResultRecord GetMIResultRecord()
        {
            return rr;
        }

        private void Parse()
        {
            MIResult[] results = null;
            // Each constructor sets only one source record, and the exec record is checked first.
            if (exec != null)
                results = exec.GetMIResults();
            else if (rr != null)
                results = rr.GetMIResults();

            if (results != null)
            {
                for (int i = 0; i < results.Length; i++)
                {
                    String var = results[i].GetVariable();
                    MIValue val = results[i].GetMIValue();
                    if (var.StartsWith("frame") && val.GetType().Name == "MITuple")
                    {
                        frame = new MIFrame((MITuple)val);

                    }
                }
            }
        }
    }
}
