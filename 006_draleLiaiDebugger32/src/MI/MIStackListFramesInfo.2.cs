/*
 * Collects the stack frames from the result record of a frame listing. Parsing is lazy: the
 * constructor only stores the reply, and the first GetMIFrames call parses and caches the array. A
 * result named stack may hold a list or a tuple. In either case, each frame result whose value is
 * a tuple becomes one MIFrame, in reply order.
 */
using System;
using System.Collections.Generic;

namespace draleLia.iDebugger32.MI
{
    public class MIStackListFramesInfo : MIInfo
    {
        private MIFrame[] frames;

        public MIStackListFramesInfo(MIOutput output)
        {
            miOutput = output;
        }

        /// <summary>
        /// frames is null only before the first call. Parse always leaves an array, which is empty
        /// if the reply is not done or has no frames, so parsing happens at most once.
        /// </summary>
        public MIFrame[] GetMIFrames()
        {
            if (frames == null)
            {
                Parse();
            }
            return frames;
        }

        private void Parse()
        {
            List<MIFrame> frame_list = new List<MIFrame>();
            if (IsDone() == true)
            {
                MIOutput output = GetMIOutput();
                MIResultRecord record = output.GetMIResultRecord();
                if (record != null)
                {
                    MIResult[] result = record.GetMIResults();
                    for (int i = 0; i < result.Length; i++)
                    {
                        string var = result[i].GetVariable();
                        if (var.StartsWith("stack"))
                        {
                            MIValue val = result[i].GetMIValue();
                            // The value's kind is chosen by its exact runtime class name, so a
                            // subclass of MIList or MITuple would be skipped.
                            if (val.GetType().Name == "MIList")
                            {
                                ParseStack((MIList)val, ref frame_list);
                            }
                            else if (val.GetType().Name == "MITuple")
                            {
                                ParseStack((MITuple)val, ref frame_list);
                            }
                        }
                    }
                }
            }
            frames = frame_list.ToArray();
        }

        /// <summary>
        /// Reads only the list's named results, not its bare values, and skips any frame whose
        /// value is not a tuple.
        /// </summary>
        private void ParseStack(MIList miList, ref List<MIFrame> aList)
        {
            MIResult[] results = miList.GetMIResults();
            for (int i = 0; i < results.Length; i++)
            {
                string var = results[i].GetVariable();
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
                string var = results[i].GetVariable();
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
