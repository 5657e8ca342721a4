/*
 * Accumulates elapsed wall-clock time per tag between paired Start and End calls, using
 * DateTime.Now ticks. GetResult reports each tag's total in milliseconds and the number of End
 * calls.
 */
namespace draleLia.iDebugger32
{
	using System;
	using System.Runtime.Serialization.Formatters.Binary;
	using System.Collections.Generic;

    /// <summary>
    /// 按标签统计耗时.
    /// </summary>    
    public class TimeManage
    {
        private Dictionary<string, TimeInfo> status = new Dictionary<string, TimeInfo>();        
		private class TimeInfo
		{
			internal long last;
			internal long sum;
            internal long count;

			internal TimeInfo(long curr)
			{
				last = curr;
				sum = 0;
			}

			internal void Start(long curr)
			{
                last = curr;
			}

			internal void End(long curr)
			{
				// Each End also moves last forward, so a second End without a new Start adds the
				// time since the previous End.
				sum += curr - last;
				last = curr;
                count++;
			}
		}

		public void Start(string tag)
		{
			if(!status.ContainsKey(tag))
			{
				status[tag] = new TimeInfo(System.DateTime.Now.Ticks);
			}
			else
			{
				status[tag].Start(System.DateTime.Now.Ticks);
			}
		}

		public void End(string tag)
		{
			// An End for a tag never started is ignored.
			if(status.ContainsKey(tag))
			{
				status[tag].End(System.DateTime.Now.Ticks);				
			}
		}

		public string GetResult()
		{
            string result = "";
            foreach (var s in status.Keys)
            {
                // Ticks are 100 ns, so dividing by 10000 gives whole milliseconds, e.g. 25,000,000
                // ticks prints as "tag:2500(n)".
                result += s + ":" + Convert.ToString(status[s].sum / 10000) + "(" + status[s].count.ToString() + ")\n";
            }
            return result;
		}
	}
}
