/*
 * Captures the frame carried by a stop notification, built from either an asynchronous exec record
 * or a result record. Each constructor keeps the record's token and the record itself. Parse then
 * reads whichever record is set and turns its frame tuple into an MIFrame.
 */
using System;

namespace draleLia.iDebugger32.MI
{
    class MIStoppedEvent
    {
        int id;
        MIFrame frame;
        MIExecAsyncOutput exec;
        MIResultRecord rr;

        //==========================================================
        public MIStoppedEvent(MIExecAsyncOutput record)
        {
            id = record.GetToken();
            exec = record;
            Parse();
        }

        //==========================================================
        public MIStoppedEvent(MIResultRecord record)
        {
            id = record.GetToken();
            rr = record;
            Parse();
        }

        //==========================================================
        public MIFrame GetFrame()
        {
            return frame;
        }

        public void SetFrame(MIFrame f)
        {
            frame = f;
        }

        //==========================================================
        public MIExecAsyncOutput GetMIExecAsyncOutput()
        {
            return exec;
        }

        //==========================================================
        public MIResultRecord GetMIResultRecord()
        {
            return rr;
        }

        //==========================================================
        private void Parse()
        {
            // Each constructor sets only one of exec and rr, so this order simply picks the one
            // that is present.
            MIResult[] results = null;

            if (exec != null)
            {
                results = exec.GetMIResults();
            }
            else if (rr != null)
            {
                results = rr.GetMIResults();
            }

            if (results != null)
            {
                for (int i = 0; i < results.Length; i++)
                {
                    string variable = results[i].GetVariable();
                    MIValue val = results[i].GetMIValue();
                    // The last frame result with a tuple value wins. frame stays null when there
                    // is none, and SetFrame can replace it later.
                    if (variable.StartsWith("frame"))
                    {
                        if (val.GetType().Name == "MITuple")
                        {
                            frame = new MIFrame((MITuple)val);
                        }
                    }
                }
            }
        }

    }
}
