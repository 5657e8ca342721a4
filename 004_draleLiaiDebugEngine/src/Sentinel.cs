/*
 * Checks whether successive frames passed to Match equal the stored sequence, in order. Frames
 * queued by Push arm the check; a complete match returns the first queued frame, clears the queue
 * and restarts.
 */
using WeldeLia;
using System.Linq;

namespace draleLia.iDebugEngine
{
    public class Sentinel
    {
		readonly FrameInfo[] StackInfo;

        public Sentinel(FrameInfo[] iStackInfo) { StackInfo = iStackInfo; pos = 0; }

		FrameInfo[] doc_stacks;
		int pos;
        public bool SetCompleted = false;

        public bool Match(FrameInfo current_stackinfo, out FrameInfo doc_stackinfo)
        {
			doc_stackinfo = null;
			// With nothing queued, or an empty sequence, the position never advances and false is
			// returned.
			if (pos < StackInfo.Count() && doc_stacks != null)
			{
				if (StackInfo[pos].Equals(current_stackinfo))
				{
					pos++;
                    if (pos == StackInfo.Count())
                    {
                        doc_stackinfo = doc_stacks[0];
                        doc_stacks = null;
                        pos = 0;
                        return true;
                    }
				}
                else
				{
					// After a mismatch the current frame can still begin a new run, so it is
					// tested against the first expected frame.
					pos = 0;
					if (StackInfo[pos].Equals(current_stackinfo))
						pos++;
				}
			}
            return false;
        }

        public void Push(FrameInfo iStackInfo) {
            if (doc_stacks == null)
				doc_stacks = new[] { iStackInfo };
			else
				doc_stacks = doc_stacks.Concat(new[] { iStackInfo }).ToArray(); 
        }
    }
}
