/*
 * Turns the result of a stack frame listing into MIFrame objects. Parsing runs lazily on the first
 * GetMIFrames call and always stores an array, which is empty when the reply is not done or has no
 * result record, so parsing runs only once. A stack result may hold its frames as an MIList or an
 * MITuple. Both ParseStack overloads add one MIFrame for each frame result whose value is an
 * MITuple, in the order the results appear.
 */
using System;
using System.Collections.Generic;

namespace draleLia.iDebugger32.MI
{
    public class MIStackListFramesInfo:MIInfo
    {
        private MIFrame[] frames;

        public MIStackListFramesInfo(MIOutput output)
        {
            miOutput = output;
        }

        /// <summary>
        /// Every call after the first returns the same array instance.
        /// </summary>
        public MIFrame[] GetMIFrames()
        {
            if (frames == null)
                Parse();
            return frames;
        }

        private void Parse()
        {
            List<MIFrame> aList = new List<MIFrame>();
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
                        if (var.StartsWith("stack"))
                        {
                            MIValue val = results[i].GetMIValue();
                            // A stack value that is neither a list nor a tuple by class name adds
                            // nothing.
                            if (val.GetType().Name == "MIList")
                            {
                                ParseStack((MIList)val, ref aList);
                            }
                            else if (val.GetType().Name == "MITuple")
                            {
                                ParseStack((MITuple)val, ref aList);
                            }
                        }
                    }
                }
            }
            // Frames from more than one stack result end up together in this one array, in reply
            // order.
            frames = aList.ToArray();
        }

        private void ParseStack(MIList miList, ref  List<MIFrame> aList)
        {
            MIResult[] results = miList.GetMIResults();

            for (int i = 0; i < results.Length; i++)
            {
                String var = results[i].GetVariable();
                if (var.StartsWith("frame"))
                {
                    MIValue val = results[i].GetMIValue();
                    if (val.GetType().Name == "MITuple")
                    {
                        aList.Add(new MIFrame((MITuple)val));
                    }
                }
            }
        }

        private void ParseStack(MITuple tuple, ref List<MIFrame> aList)
        {
            MIResult[] results = tuple.GetMIResults();

            for (int i = 0; i < results.Length; i++)
            {
                String var = results[i].GetVariable();
                if (var.StartsWith("frame"))
                {
                    MIValue val = results[i].GetMIValue();
                    if (val.GetType().Name == "MITuple")
                    {
                        aList.Add(new MIFrame((MITuple)val));
                    }
                }
            }
        }
    }
}
